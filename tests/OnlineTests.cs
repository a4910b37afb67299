/*
 * Starts one FTP server for all the OnlineTests through xUnit's class fixture and points
 * FtpClient's static settings at it. The tests then run Install with update and the online listing
 * against the packages in the served folder. The unreachable-server test swaps FtpClient.Server
 * for a port with no listener and restores it in a finally block, because the setting is static
 * and shared with the other tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZendaTix.InstallerData;
using ZendaTix.OnlineClient;
using ZendaTix.UI;

namespace ZendaTix.Tests
{
    /// <summary>
    /// Debian's pyftpdlib serving stubs/ftp on a free loopback port, with the client pointed at it.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// The served folder is found four levels up from the test binaries' folder, so it depends
        /// on the build output layout.
        /// </summary>
        public readonly string Folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/ftp"));
        private readonly Process server;

        public FtpServer()
        {
            var port = FreePort();
            server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                string.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -d \"{1}\" -u zendatix -P secret", port, Folder)) {
                UseShellExecute = false, RedirectStandardError = true
            });
            // Standard error is read asynchronously, so that the redirected pipe never fills and
            // blocks the server.
            server.BeginErrorReadLine();
            // Waits up to 100 × 100 ms, that is 10 seconds, for the port to accept a connection.
            // The client is pointed at the port even if it never does.
            for (var ii = 0; ii < 100 && !Listens(port); ii++) Thread.Sleep(100);
            FtpClient.Server = string.Format("ftp://127.0.0.1:{0}/", port);
            FtpClient.User = "zendatix";
            FtpClient.Password = "secret";
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped at once, so the
            // port is free but not held.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Listens(int port)
        {
            try {
                using (new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException) {
                return false;
            }
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }
    }

    public class OnlineTests : IClassFixture<FtpServer>
    {
        private readonly FtpServer server;

        public OnlineTests(FtpServer server)
        {
            this.server = server;
        }

        [Fact]
        public void InstallFromServerRemovesIgnoredToolsAndReplacesOlderCopies()
        {
            using (new Sandbox()) {
                var installer = new Installer(new LogWriter());
                // Installs Beam Tool 1.0.0 and Other Tool 2.0 before the update run. The expected
                // lists below show Other Tool removed and Beam Tool replaced by 1.1.0.
                foreach (var file in new[] {"Beam_Tool_1-0-0.tsep", "Other_Tool_2-0.tsep"}) {
                    File.Copy(Path.Combine(server.Folder, file), Path.Combine(Constants.InstallerFolder, file));
                    installer.ToolsToInstall.Add(new ToolData(Path.Combine(Constants.InstallerFolder, file)));
                }
                installer.InstallTools();

                MainForm.Install(installer, true);

                Assert.Null(installer.ErrorCode);
                Assert.Equal(new[] {"[SysaRa Environment] [1.0]", "[Beam Tool] [1.1.0]"},
                    installer.InstalledTools.Select(tool => tool.ToString()));
                Assert.Equal(new[] {"SysaRa Environment", "Beam Tool"}, installer.ToolsToUnInstall.Select(tool => tool.Name));
                Assert.Contains("\"Version\": \"1.1.0\"",
                    File.ReadAllText(Path.Combine(Constants.InstallerFolder, "InstalledTools.json")));
            }
        }

        [Fact]
        public void InstallWithTheServerUnreachableMarksTheRunWithTheOnlineError()
        {
            var reachable = FtpClient.Server;
            // A port fresh from FreePort has no listener, so the run is expected to end with
            // ErrorCode.Online.
            FtpClient.Server = string.Format("ftp://127.0.0.1:{0}/", FtpServer.FreePort());
            try {
                using (new Sandbox()) {
                    var installer = new Installer(new LogWriter());
                    MainForm.Install(installer, true);
                    Assert.Same(ErrorCode.Online, installer.ErrorCode);
                }
            }
            finally {
                FtpClient.Server = reachable;
            }
        }

        [Fact]
        public void OnlineToolsListsThePackagesOnTheServer()
        {
            using (new Sandbox()) {
                var tools = new Installer(new LogWriter()).GetOnlineToolsData();
                // Sorting ordinally keeps the check independent of the server's listing order. The
                // listing is expected to hold both Beam Tool versions.
                Assert.Equal(new[] {"[Beam Tool] [1.0.0]", "[Beam Tool] [1.1.0]", "[Other Tool] [2.0]", "[SysaRa Environment] [1.0]"},
                    tools.Select(tool => tool.ToString()).OrderBy(name => name, StringComparer.Ordinal));
            }
        }
    }
}
