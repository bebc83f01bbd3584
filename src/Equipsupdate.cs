/*
 * Shows a borderless dialog that lists update packages fetched from a server, lets the user pick
 * one, and also holds the entry point that sets network options and starts the main form. The
 * constructor builds the controls and then starts LoadFilesAsync. That method resets the UI, calls
 * VpsFileFetcher.FetchFiles on a thread-pool thread and marshals the results back to fill the list
 * and status label. Selecting an item enables the update button and shows its remarks.
 * Double-click or Update stores the item in SelectedFile and closes with OK, while Cancel or the ✕
 * button closes with Cancel.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;

namespace task
{
    /// <summary>
    /// SelectedFile is set only by ConfirmSelection, just before the dialog closes with OK, so
    /// after Cancel or the ✕ button it keeps its default null.
    /// </summary>
    public class VpsFileSelectionDialog : Form
    {
        /// <summary>
        /// Holds VpsFileInfo objects directly; the draw handler, the selection handler and
        /// ConfirmSelection each cast items back with as and ignore anything that is not a
        /// VpsFileInfo.
        /// </summary>
        private ListBox _lstFiles;
        private Label _lblRemarksTitle;
        private TextBox _txtRemarks;
        private Label _lblStatus;
        /// <summary>
        /// Starts disabled and is switched on only while an item is selected, so a click normally
        /// finds a selection; double-click can still reach ConfirmSelection with none, which its
        /// null check covers.
        /// </summary>
        private Button _btnUpdate;
        private Button _btnRefresh;
        private Button _btnCancel;
        private Button _btnClose;

        public VpsFileInfo SelectedFile { get; private set; }

        public VpsFileSelectionDialog()
        {
            // The hard-coded control positions depend on this fixed size: the ✕ button lands at
            // Width-44 = 506, and the 502 px wide controls at x=24 leave a 24 px margin on each
            // side.
            this.Size = new Size(550, 500);
            // With no system frame there is no title bar, so OnPaint draws the title and outline
            // and the ✕ button is the only way to close besides Cancel.
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = System.Drawing.Color.FromArgb(12, 18, 35);
            this.StartPosition = FormStartPosition.CenterParent;
            this.DoubleBuffered = true;
            InitializeComponents();
            // The first fetch starts as soon as the controls exist, so the list fills without user
            // action. Its result is marshalled back with BeginInvoke, which needs the window handle,
            // so the handle is created first in case the fetch returns before the dialog is shown.
            CreateHandle();
            LoadFilesAsync();
        }

        private void InitializeComponents()
        {
            // Its location is computed from this.Width, which is why the constructor sets Size
            // before calling InitializeComponents.
            _btnClose = new Button
            {
                Text = "✕",
                Size = new Size(32, 32),
                Location = new Point(this.Width - 44, 12),
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(180, 200, 220),
                BackColor = System.Drawing.Color.FromArgb(25, 35, 55),
                Cursor = Cursors.Hand
            };
            _btnClose.FlatAppearance.BorderSize = 0;
            // Setting DialogResult before Close makes a modal ShowDialog call return Cancel.
            _btnClose.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            this.Controls.Add(_btnClose);

            // File list box (Owner-Drawn)
            _lstFiles = new ListBox
            {
                Location = new Point(24, 74),
                Size = new Size(502, 180),
                BackColor = System.Drawing.Color.FromArgb(18, 26, 48),
                ForeColor = System.Drawing.Color.FromArgb(230, 242, 250),
                Font = new System.Drawing.Font("Segoe UI", 10F, FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle,
                ItemHeight = 28,
                DrawMode = DrawMode.OwnerDrawFixed,
                SelectionMode = SelectionMode.One
            };
            _lstFiles.DrawItem += LstFiles_DrawItem;
            _lstFiles.SelectedIndexChanged += LstFiles_SelectedIndexChanged;
            _lstFiles.DoubleClick += (s, e) => ConfirmSelection();
            this.Controls.Add(_lstFiles);

            // Remarks Title
            _lblRemarksTitle = new Label
            {
                Location = new Point(24, 264),
                Size = new Size(502, 18),
                Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(140, 175, 205),
                Text = "💬 Package Remarks / Release Notes:"
            };
            this.Controls.Add(_lblRemarksTitle);

            // Remarks Body
            _txtRemarks = new TextBox
            {
                Location = new Point(24, 286),
                Size = new Size(502, 65),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = System.Drawing.Color.FromArgb(14, 20, 38),
                ForeColor = System.Drawing.Color.FromArgb(77, 195, 197),
                Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle
            };
            this.Controls.Add(_txtRemarks);

            // Info Status
            _lblStatus = new Label
            {
                Location = new Point(24, 362),
                Size = new Size(502, 22),
                Font = new System.Drawing.Font("Segoe UI", 8.5F, FontStyle.Italic),
                ForeColor = System.Drawing.Color.FromArgb(77, 195, 197),
                Text = "Connecting to update server to fetch packages…"
            };
            this.Controls.Add(_lblStatus);

            // Refresh Button
            _btnRefresh = new Button
            {
                Text = "↻ Refresh",
                Size = new Size(105, 38),
                Location = new Point(24, 436),
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 9.5F, FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(180, 210, 230),
                BackColor = System.Drawing.Color.FromArgb(25, 35, 55),
                Cursor = Cursors.Hand
            };
            _btnRefresh.FlatAppearance.BorderSize = 0;
            // Refresh repeats the whole load: the button, status, list and remarks are reset
            // before a new fetch is queued.
            _btnRefresh.Click += (s, e) => LoadFilesAsync();
            this.Controls.Add(_btnRefresh);

            // Update Button
            _btnUpdate = new Button
            {
                Text = "Update Selected",
                Size = new Size(150, 38),
                Location = new Point(246, 436),
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = System.Drawing.Color.White,
                BackColor = System.Drawing.Color.FromArgb(77, 195, 197),
                Cursor = Cursors.Hand,
                Enabled = false
            };
            _btnUpdate.FlatAppearance.BorderSize = 0;
            _btnUpdate.Click += (s, e) => ConfirmSelection();
            this.Controls.Add(_btnUpdate);

            // Cancel Button
            _btnCancel = new Button
            {
                Text = "Cancel",
                Size = new Size(115, 38),
                Location = new Point(411, 436),
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 10F, FontStyle.Regular),
                ForeColor = System.Drawing.Color.FromArgb(180, 200, 220),
                BackColor = System.Drawing.Color.FromArgb(25, 35, 55),
                Cursor = Cursors.Hand
            };
            _btnCancel.FlatAppearance.BorderSize = 0;
            _btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            this.Controls.Add(_btnCancel);
        }

        private void LstFiles_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Enabled follows SelectedIndex, while the remarks need the item to be a VpsFileInfo;
            // blank or whitespace remarks show a placeholder sentence instead of an empty box.
            _btnUpdate.Enabled = _lstFiles.SelectedIndex >= 0;
            var f = _lstFiles.SelectedItem as VpsFileInfo;
            if (f != null)
            {
                _txtRemarks.Text = string.IsNullOrWhiteSpace(f.Remarks) ? "No remarks provided for this update package." : f.Remarks;
            }
            else
            {
                _txtRemarks.Text = "";
            }
        }

        private void LstFiles_DrawItem(object sender, DrawItemEventArgs e)
        {
            // WinForms can raise DrawItem with Index -1, for example for an empty list that has
            // focus, so the row is skipped rather than indexing out of range.
            if (e.Index < 0 || e.Index >= _lstFiles.Items.Count) return;
            var f = _lstFiles.Items[e.Index] as VpsFileInfo;
            if (f == null) return;

            // e.State is a flag set that can combine Selected with Focus and others, so Selected
            // is tested by masking rather than by equality.
            bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Color bgColor = isSelected ? System.Drawing.Color.FromArgb(35, 75, 115) : System.Drawing.Color.FromArgb(18, 26, 48);
            Color textColor = isSelected ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(220, 235, 245);

            using (SolidBrush bgBrush = new SolidBrush(bgColor))
            {
                e.Graphics.FillRectangle(bgBrush, e.Bounds);
            }

            // Determine Tag text (ZIP or EXE)
            string tag = (f.Type != null && f.Type.Equals("zip", StringComparison.OrdinalIgnoreCase)) ? "ZIP" : "EXE";
            // Only a Type equal to "zip" ignoring case, such as "Zip", gets the green ZIP badge;
            // null, "exe" or any other value falls through to the blue EXE badge.
            Color tagColor = (tag == "ZIP") ? System.Drawing.Color.FromArgb(46, 204, 113) : System.Drawing.Color.FromArgb(91, 141, 239);
            
            // The badge is 38 px wide and inset 8 px from the left and 4 px from the top and
            // bottom, so on a 28 px row it is 20 px tall and ends at X+46.
            Rectangle tagRect = new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 4, 38, e.Bounds.Height - 8);
            using (SolidBrush tagBrush = new SolidBrush(tagColor))
            {
                e.Graphics.FillRectangle(tagBrush, tagRect);
            }

            using (System.Drawing.Font tagFont = new System.Drawing.Font("Segoe UI", 7.5F, FontStyle.Bold))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                e.Graphics.DrawString(tag, tagFont, Brushes.White, tagRect, sf);
            }

            // Draw file name
            using (System.Drawing.Font nameFont = new System.Drawing.Font("Segoe UI", 9.5F, FontStyle.Bold))
            using (SolidBrush textBrush = new SolidBrush(textColor))
            using (StringFormat sfLeft = new StringFormat { LineAlignment = StringAlignment.Center })
            {
                // The name column starts just past the badge and ends 116 px before the row's
                // right edge, leaving a 6 px gap before the size column; on a 500 px row the name
                // spans 54–384 and the size spans 390–490.
                Rectangle nameRect = new Rectangle(e.Bounds.X + 54, e.Bounds.Y, e.Bounds.Width - 170, e.Bounds.Height);
                e.Graphics.DrawString(f.Name, nameFont, textBrush, nameRect, sfLeft);
            }

            // Draw formatted size
            using (System.Drawing.Font sizeFont = new System.Drawing.Font("Segoe UI", 8.5F, FontStyle.Regular))
            using (SolidBrush sizeBrush = new SolidBrush(isSelected ? System.Drawing.Color.FromArgb(200, 220, 240) : System.Drawing.Color.FromArgb(140, 170, 195)))
            using (StringFormat sfRight = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            {
                Rectangle sizeRect = new Rectangle(e.Bounds.Right - 110, e.Bounds.Y, 100, e.Bounds.Height);
                // FormattedSize is right-aligned in a 100 px box that ends 10 px before the row's
                // right edge.
                e.Graphics.DrawString(f.FormattedSize, sizeFont, sizeBrush, sizeRect, sfRight);
            }

            if (isSelected)
            {
                using (Pen borderPen = new Pen(System.Drawing.Color.FromArgb(77, 195, 197), 1F))
                {
                    // A 1 px DrawRectangle outline covers width+1 pixels, so subtracting 1 keeps
                    // the highlight inside e.Bounds.
                    e.Graphics.DrawRectangle(borderPen, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
                }
            }
        }

        private void LoadFilesAsync()
        {
            // The reset happens on the UI thread before the work is queued, so a stale list can't
            // be confirmed while the new fetch runs.
            _btnUpdate.Enabled = false;
            _lblStatus.ForeColor = System.Drawing.Color.FromArgb(77, 195, 197);
            _lblStatus.Text = "Connecting to update server to fetch packages…";
            _lstFiles.Items.Clear();
            _txtRemarks.Text = "";

            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                // The fetch runs off the UI thread so a slow server doesn't freeze the dialog; its
                // result is only enumerated inside the marshalled delegate.
                var files = VpsFileFetcher.FetchFiles();
                // Controls may only be touched on the thread that created them, hence the marshal
                // back with BeginInvoke. A dialog closed while the fetch ran has no handle left, so
                // the result is dropped instead of ending the process from this pool thread.
                try
                {
                    this.BeginInvoke(new Action(() =>
                    {
                        // Clearing again on the UI thread makes this result replace whatever the
                        // list holds when the delegate runs, instead of appending to it.
                        _lstFiles.Items.Clear();
                        foreach (var f in files)
                        {
                            _lstFiles.Items.Add(f);
                        }

                        if (_lstFiles.Items.Count > 0)
                        {
                            // Selecting index 0 raises SelectedIndexChanged, which fills the
                            // remarks box for the first package and already enables the button.
                            _lstFiles.SelectedIndex = 0;
                            _btnUpdate.Enabled = true;
                            _lblStatus.ForeColor = System.Drawing.Color.FromArgb(46, 204, 113);
                            _lblStatus.Text = $"Found {_lstFiles.Items.Count} update package(s) available.";
                        }
                        else
                        {
                            // An empty result is shown in red, and the update button stays
                            // disabled from the reset in LoadFilesAsync.
                            _lblStatus.ForeColor = System.Drawing.Color.FromArgb(231, 76, 60);
                            _lblStatus.Text = "No update packages found.";
                        }
                    }));
                }
                catch (InvalidOperationException)
                {
                }
            });
        }

        /// <summary>
        /// Shared by the Update button and double-click; with no selection it does nothing and the
        /// dialog stays open.
        /// </summary>
        private void ConfirmSelection()
        {
            var selected = _lstFiles.SelectedItem as VpsFileInfo;
            if (selected != null)
            {
                this.SelectedFile = selected;
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Dialog borders (Sky blue / Cyan accent)
            using (var borderPen = new Pen(System.Drawing.Color.FromArgb(80, 77, 195, 197), 1.5f))
            {
                // Drawing at 1,1 with Width-3 and Height-3 keeps the 1.5 px pen inside the
                // borderless client area; alpha 80 of 255 makes the cyan frame translucent.
                g.DrawRectangle(borderPen, 1, 1, this.Width - 3, this.Height - 3);
            }

            // Title
            using (var titleFont = new System.Drawing.Font("Segoe UI", 12F, FontStyle.Bold))
            using (var titleBrush = new SolidBrush(System.Drawing.Color.FromArgb(77, 195, 197)))
            {
                // The title at y=18, the subtitle at y=44 and the divider at y=66 sit above the
                // list, which starts at y=74, so moving any of them means shifting the controls in
                // InitializeComponents too.
                g.DrawString("SELECT UPDATE PACKAGE", titleFont, titleBrush, 24, 18);
            }
            
            using (var subFont = new System.Drawing.Font("Segoe UI", 8.5F, FontStyle.Regular))
            using (var subBrush = new SolidBrush(System.Drawing.Color.FromArgb(140, 170, 195)))
            {
                g.DrawString("Choose a ZIP or EXE package to apply software update", subFont, subBrush, 24, 44);
            }
            
            // Thin divider line
            using (var divPen = new Pen(System.Drawing.Color.FromArgb(35, 77, 195, 197), 1f))
            {
                // The divider runs from x=24 to Width-24, matching the 24 px side margins of the
                // controls.
                g.DrawLine(divPen, 24, 66, this.Width - 24, 66);
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread. Main sets the network
        /// options before any window opens, so they are already in place for the fetches the
        /// dialogs start.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            try
            {
                // Assigning Tls13 throws NotSupportedException where the runtime can't use it. The
                // fallback then sets TLS 1.0 to 1.2, and if that fails too, the empty inner catch
                // leaves the default protocols in place.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12
                    | SecurityProtocolType.Tls11
                    | SecurityProtocolType.Tls
                    | SecurityProtocolType.Tls13;
            }
            catch (NotSupportedException)
            {
                try
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                        | SecurityProtocolType.Tls11
                        | SecurityProtocolType.Tls12;
                }
                catch { }
            }

            // This callback is process-wide for ServicePointManager-based requests such as
            // HttpWebRequest and WebClient, and it replaces their default certificate decision.
            System.Net.ServicePointManager.ServerCertificateValidationCallback =
                (sender, certificate, chain, sslPolicyErrors) =>
                {
                    if (sslPolicyErrors == SslPolicyErrors.None)
                        return true;

                    // Takes this branch only when chain errors are the sole flag, so a name
                    // mismatch combined with chain errors is rejected. Every status entry must be
                    // RevocationStatusUnknown or OfflineRevocation: [RevocationStatusUnknown,
                    // OfflineRevocation] is accepted, and [RevocationStatusUnknown, UntrustedRoot]
                    // is rejected at the second entry. An entry carrying both flags at once equals
                    // neither and is rejected, while an empty status array is accepted.
                    if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors && chain != null && chain.ChainStatus != null)
                    {
                        foreach (var status in chain.ChainStatus)
                        {
                            if (status.Status == X509ChainStatusFlags.RevocationStatusUnknown
                                || status.Status == X509ChainStatusFlags.OfflineRevocation)
                            {
                                continue;
                            }

                            return false;
                        }

                        return true;
                    }

                    // Do not bypass other TLS errors (name mismatch, invalid SSL, etc.).
                    return false;
                };

            // Both calls must come before the first window is created;
            // SetCompatibleTextRenderingDefault throws once one exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run blocks on the message loop until the form passed to it closes, and Main returns
            // after that.
            Application.Run(new Task());
        }
    }
}
