using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace task.Tests
{
    /// <summary>
    /// Runs stubs/update_server.py on a fresh folder at the port of the tests' UpdateListUrl
    /// setting, so the program's classes reach it as they would reach the update server.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly Process _process;

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public StandIn()
        {
            Directory.CreateDirectory(this.Folder);
            int port = new Uri(ConfigurationManager.AppSettings["UpdateListUrl"]).Port;
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update_server.py");
            _process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" \"{this.Folder}\" {port}")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            _process.BeginErrorReadLine();
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(this.Folder, true);
        }
    }
}
