using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows.Forms;

namespace task
{
    /// <summary>
    /// Main window: shows the installed version and lets the user pick an update package in
    /// VpsFileSelectionDialog, then downloads and applies it.
    /// </summary>
    public class Task : Form
    {
        private Button _btnCheck;
        private ProgressBar _progress;
        private Label _lblStatus;

        public Task()
        {
            this.Text = "Equipsupdate";
            this.ClientSize = new Size(420, 230);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.BackColor = System.Drawing.Color.FromArgb(12, 18, 35);
            this.StartPosition = FormStartPosition.CenterScreen;
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            this.Controls.Add(new Label
            {
                Location = new Point(24, 20),
                Size = new Size(372, 26),
                Font = new System.Drawing.Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(77, 195, 197),
                Text = "SOFTWARE UPDATE"
            });

            this.Controls.Add(new Label
            {
                Location = new Point(24, 50),
                Size = new Size(372, 20),
                Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = System.Drawing.Color.FromArgb(140, 170, 195),
                Text = "Installed version: " + VersionInfo.Version
            });

            _btnCheck = new Button
            {
                Text = "Check for Updates",
                Size = new Size(170, 38),
                Location = new Point(24, 84),
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = System.Drawing.Color.White,
                BackColor = System.Drawing.Color.FromArgb(77, 195, 197),
                Cursor = Cursors.Hand
            };
            _btnCheck.FlatAppearance.BorderSize = 0;
            _btnCheck.Click += BtnCheck_Click;
            this.Controls.Add(_btnCheck);

            _progress = new ProgressBar
            {
                Location = new Point(24, 138),
                Size = new Size(372, 16)
            };
            this.Controls.Add(_progress);

            _lblStatus = new Label
            {
                Location = new Point(24, 164),
                Size = new Size(372, 50),
                Font = new System.Drawing.Font("Segoe UI", 8.5F, FontStyle.Italic),
                ForeColor = System.Drawing.Color.FromArgb(77, 195, 197),
                Text = "Press Check for Updates to see the packages on the update server."
            };
            this.Controls.Add(_lblStatus);
        }

        private async void BtnCheck_Click(object sender, EventArgs e)
        {
            VpsFileInfo file;
            using (var dialog = new VpsFileSelectionDialog())
            {
                // Cancel and ✕ leave SelectedFile null and everything as it was.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                file = dialog.SelectedFile;
            }

            await this.DownloadAndApplyAsync(file, Application.StartupPath);
        }

        /// <summary>
        /// Downloads the package to the temp folder, then unpacks a ZIP into targetFolder or
        /// starts an EXE installer. Every outcome, failures included, ends in the status label,
        /// so the window stays usable; the button stays disabled until then.
        /// </summary>
        public async System.Threading.Tasks.Task DownloadAndApplyAsync(VpsFileInfo file, string targetFolder)
        {
            _btnCheck.Enabled = false;
            _progress.Value = 0;
            _lblStatus.ForeColor = System.Drawing.Color.FromArgb(77, 195, 197);
            _lblStatus.Text = $"Downloading {file.Name}…";
            try
            {
                string path = Path.Combine(Path.GetTempPath(), file.Name);
                using (var client = new WebClient())
                {
                    client.DownloadProgressChanged += (s, e) => _progress.Value = e.ProgressPercentage;
                    await client.DownloadFileTaskAsync(file.Url, path);
                }

                // The same test as the dialog's ZIP tag: anything but zip is an installer.
                if (file.Type != null && file.Type.Equals("zip", StringComparison.OrdinalIgnoreCase))
                {
                    ExtractReplacing(path, targetFolder);
                    _lblStatus.Text = $"Update {file.Name} applied to {targetFolder}.";
                }
                else
                {
                    Process.Start(path);
                    _lblStatus.Text = $"Installer {file.Name} started.";
                }

                _progress.Value = 100;
                _lblStatus.ForeColor = System.Drawing.Color.FromArgb(46, 204, 113);
            }
            catch (Exception ex)
            {
                _lblStatus.ForeColor = System.Drawing.Color.FromArgb(231, 76, 60);
                _lblStatus.Text = $"Update {file.Name} failed: {ex.Message}";
            }
            finally
            {
                _btnCheck.Enabled = true;
            }
        }

        /// <summary>
        /// Entry by entry, because net48's ExtractToDirectory refuses to replace existing files,
        /// and an update must replace the old ones.
        /// </summary>
        private static void ExtractReplacing(string zipPath, string targetFolder)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.Combine(targetFolder, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // An entry with no name is a folder, which exists now.
                    if (entry.Name.Length > 0)
                    {
                        entry.ExtractToFile(target, true);
                    }
                }
            }
        }
    }
}
