/*
 * Tests the update flow from served package files to an applied update. Each server-backed test
 * writes packages into server.Folder. The fetcher then lists them, the size formatter labels byte
 * counts, the selection dialog shows them and returns a choice, and the Task window downloads a
 * package and unpacks it into a target folder. Dialog and window results arrive through the
 * WinForms message queue, so those tests call PumpUntil before asserting. Tests without a server
 * object expect an empty list or a "nothing found" status.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace task.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Builds a new archive holding one text entry. ZipArchiveMode.Create opens the file as a
        /// new file, so the path must not already exist.
        /// </summary>
        private static void WriteZip(string path, string entryName, string text)
        {
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
            {
                writer.Write(text);
            }
        }

        /// <summary>
        /// Results come back through the WinForms message queue of the thread that made the form
        /// (BeginInvoke, and await under the context the form installs), so the test pumps it.
        /// </summary>
        private static void PumpUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            // The ten-second cap ends the loop even if the condition never becomes true, so the
            // assertions that follow report the failure instead of the test hanging.
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Serves a zip with a same-named .txt companion, an exe with no companion, and a pdf. The
        /// fetch test expects only the zip and the exe to be listed, with the companion text as the
        /// zip's remarks.
        /// </summary>
        private static void ServeTwoPackages(StandIn server)
        {
            WriteZip(Path.Combine(server.Folder, "app-2.1.zip"), "lib/app.txt", "version 2.1");
            File.WriteAllText(Path.Combine(server.Folder, "app-2.1.zip.txt"), "Fixes the sensor driver.");
            // 2048 zero bytes give the exe a known size for the size assertion.
            File.WriteAllBytes(Path.Combine(server.Folder, "setup-2.1.exe"), new byte[2048]);
            File.WriteAllText(Path.Combine(server.Folder, "notes.pdf"), "not a package");
        }

        [Fact]
        public void FetchFiles_ListsTheServedPackagesWithTheirFields()
        {
            using (var server = new StandIn())
            {
                ServeTwoPackages(server);

                var files = VpsFileFetcher.FetchFiles();

                // The expected order matters: later assertions use index 0 for the zip and index 1
                // for the exe.
                Assert.Equal(new[] { "app-2.1.zip", "setup-2.1.exe" }, files.Select(f => f.Name));
                Assert.Equal(new[] { "zip", "exe" }, files.Select(f => f.Type));
                Assert.Equal(new FileInfo(Path.Combine(server.Folder, "app-2.1.zip")).Length, files[0].Size);
                Assert.Equal(2048, files[1].Size);
                Assert.Equal("Fixes the sensor driver.", files[0].Remarks);
                Assert.Equal("", files[1].Remarks);
                // The URL is the loopback address and port, then /files/, then the file name.
                Assert.Equal("http://127.0.0.1:8790/files/setup-2.1.exe", files[1].Url);
            }
        }

        [Fact]
        public void FetchFiles_WithNoServer_ReturnsAnEmptyList()
        {
            // With no server object present, the test expects an empty list rather than an
            // exception.
            Assert.Empty(VpsFileFetcher.FetchFiles());
        }

        /// <summary>
        /// Each pair checks one unit edge: 1023 stays in bytes and 1024 becomes 1 KB. 2048 GB shows
        /// that GB is the largest unit, since it does not roll over.
        /// </summary>
        [Theory]
        [InlineData(0, "0 B")]
        [InlineData(1023, "1023 B")]
        [InlineData(1024, "1 KB")]
        [InlineData(1024 * 1024, "1 MB")]
        [InlineData(1024L * 1024 * 1024, "1 GB")]
        [InlineData(2048L * 1024 * 1024 * 1024, "2048 GB")]
        public void FormattedSize_PicksTheUnitAtEachBoundary(long size, string expected)
        {
            Assert.Equal(expected, new VpsFileInfo { Size = size }.FormattedSize);
        }

        [Fact]
        public void Dialog_FillsTheListShowsRemarksAndReturnsTheChosenPackage()
        {
            using (var server = new StandIn())
            {
                ServeTwoPackages(server);
                var dialog = new VpsFileSelectionDialog();
                var list = dialog.Controls.OfType<ListBox>().Single();
                var remarks = dialog.Controls.OfType<TextBox>().Single();
                dialog.Show();
                // Showing the dialog lets its load run; the pump waits until items reach the list.
                PumpUntil(() => list.Items.Count > 0);

                Assert.Equal(2, list.Items.Count);
                // After loading, the first item is selected and its remarks are shown.
                Assert.Equal(0, list.SelectedIndex);
                Assert.Equal("Fixes the sensor driver.", remarks.Text);

                list.SelectedIndex = 1;
                // A package with empty remarks shows this fixed text instead.
                Assert.Equal("No remarks provided for this update package.", remarks.Text);

                var chosen = list.Items[1];
                dialog.Controls.OfType<Button>().Single(b => b.Text == "Update Selected").PerformClick();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                // Assert.Same requires the very item object from the list, not an equal copy.
                Assert.Same(chosen, dialog.SelectedFile);
            }
        }

        [Fact]
        public void Dialog_WithNoServer_SaysNoPackagesWereFound()
        {
            var dialog = new VpsFileSelectionDialog();
            // The last label is read as the status line; the dialog is never shown, yet the status
            // text is expected to arrive through pumping.
            var status = dialog.Controls.OfType<Label>().Last();

            PumpUntil(() => status.Text == "No update packages found.");

            Assert.Equal("No update packages found.", status.Text);
            Assert.False(dialog.Controls.OfType<Button>().Single(b => b.Text == "Update Selected").Enabled);
        }

        [Fact]
        public void DownloadAndApply_UnpacksAZipReplacingTheOlderFile()
        {
            using (var server = new StandIn())
            {
                ServeTwoPackages(server);
                string target = Path.Combine(server.Folder, "installed");
                Directory.CreateDirectory(Path.Combine(target, "lib"));
                // The older content lets the final assertion prove the file was overwritten.
                File.WriteAllText(Path.Combine(target, "lib", "app.txt"), "version 2.0");

                var run = new Task().DownloadAndApplyAsync(VpsFileFetcher.FetchFiles()[0], target);
                PumpUntil(() => run.IsCompleted);

                Assert.Equal("version 2.1", File.ReadAllText(Path.Combine(target, "lib", "app.txt")));
            }
        }

        [Fact]
        public void DownloadAndApply_ReportsAFailedDownloadAndAppliesNothing()
        {
            using (var server = new StandIn())
            {
                ServeTwoPackages(server);
                var package = VpsFileFetcher.FetchFiles()[0];
                // Deleting the zip after listing keeps its entry while making its download fail
                // with 404.
                File.Delete(Path.Combine(server.Folder, package.Name));
                string target = Path.Combine(server.Folder, "installed");
                Directory.CreateDirectory(target);
                var window = new Task();

                var run = window.DownloadAndApplyAsync(package, target);
                PumpUntil(() => run.IsCompleted);

                var status = window.Controls.OfType<Label>().Last();
                Assert.Contains("404", status.Text);
                Assert.Equal(System.Drawing.Color.FromArgb(231, 76, 60), status.ForeColor);
                // An empty target proves nothing was extracted after the failed download.
                Assert.Empty(Directory.GetFileSystemEntries(target));
                // The window's only button must be enabled again after the failure.
                Assert.True(window.Controls.OfType<Button>().Single().Enabled);
            }
        }
    }
}
