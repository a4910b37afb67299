/*
 * Runs the installer's jobs through MainForm's static Install and UnInstall inside a Sandbox. The
 * tests check the Installer's InstalledTools, ToolsToInstall and ToolsToUnInstall lists, the saved
 * InstalledTools.json, the log and the files on disk. Each test builds its Sandbox in a using
 * block and creates the Installer inside it, because what the constructor finds depends on what
 * the sandbox holds. Packages that a test wants found at start are installed through the sandbox
 * before the Installer is built.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Tekla.Structures.TeklaExtensionPackage.Objects;
using Xunit;
using ZendaTix.InstallerData;
using ZendaTix.UI;

namespace ZendaTix.Tests
{
    /// <summary>
    /// The jobs as the window runs them, on a stand-in installation.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// Reads the JSON list that the Installer saves. The assertions search its raw text and
        /// expect a space after each colon.
        /// </summary>
        private static string SavedList { get { return File.ReadAllText(Path.Combine(Constants.InstallerFolder, "InstalledTools.json")); } }

        private static string[] Names(System.Collections.Generic.IEnumerable<ToolData> tools)
        {
            // Turns tools into their "[Name] [Version]" strings, so that whole lists can be
            // compared in order with Assert.Equal.
            return tools.Select(tool => tool.ToString()).ToArray();
        }

        /// <summary>Installs an environment and a tool as bundled packages, with no update.</summary>
        private static Installer InstallOffline(Sandbox sandbox)
        {
            var installer = new Installer(new LogWriter());
            // The tool is queued before the environment, yet the test below expects the
            // environment first in InstalledTools, since Install installs environments before
            // tools.
            installer.ToolsToInstall.Add(new ToolData(sandbox.MakePackage("Beam_Tool_1-0.tsep", "Beam_Tool", "1.0")));
            installer.ToolsToInstall.Add(new ToolData(sandbox.MakePackage("SysaRa_Environment_1-0.tsep", "SysaRa_Environment", "1.0")));
            MainForm.Install(installer, false);
            return installer;
        }

        [Fact]
        public void StartMatchesTheSavedListWithTheInstalledPackagesAndLogsThem()
        {
            using (var sandbox = new Sandbox()) {
                // Both packages are installed before the Installer exists: one with the vendor's
                // default details and one with another manufacturer. The saved list names Beam
                // Tool and a Gone Tool that is not installed.
                sandbox.InstallElsewhere("Beam_Tool_1-0.tsep", "Beam_Tool", "1.0");
                sandbox.InstallElsewhere("Foreign_Tool_1-0.tsep", "Foreign_Tool", "1.0", "Somebody");
                File.WriteAllText(Path.Combine(Constants.InstallerFolder, "InstalledTools.json"),
                    "[{\"Name\":\"Beam Tool\",\"Version\":\"1.0\"},{\"Name\":\"Gone Tool\",\"Version\":\"1.0\"}]");

                var installer = new Installer(new LogWriter());

                // Only Beam Tool is expected: Gone Tool is not on disk, and Foreign Tool has
                // another manufacturer.
                Assert.Equal(new[] {"[Beam Tool] [1.0]"}, Names(installer.InstalledTools));
                // Beam Tool, being both saved and installed, is expected as the single tool to
                // uninstall, with a non-null UinstallRecord.
                Assert.NotNull(Assert.Single(installer.ToolsToUnInstall).UinstallRecord);
                var log = File.ReadAllText(Path.Combine(Constants.InstallerFolder, "Installer.log"));
                // The log must name the installation's data folder and list the installed tools
                // under an "Installed tools:" line.
                Assert.Contains(sandbox.DataDirectory, log);
                Assert.Contains("Installed tools:" + Environment.NewLine + "[Beam Tool] [1.0]", log);
            }
        }

        [Fact]
        public void StartWithout2021Fails()
        {
            // With only a 2020.0 installation, the constructor is expected to throw because 2021
            // is missing.
            using (new Sandbox("2020.0")) {
                var error = Assert.ThrowsAny<Exception>(() => new Installer(new LogWriter()));
                Assert.Equal("InstanceNotFoundException", error.GetType().Name);
                Assert.Equal("Tekla version: 2021 isn't installed.", error.Message);
            }
        }

        [Fact]
        public void InstallOfflineInstallsTheBundledPackages()
        {
            using (var sandbox = new Sandbox()) {
                var installer = InstallOffline(sandbox);

                Assert.Null(installer.ErrorCode);
                Assert.Empty(installer.ToolsToInstall);
                Assert.Equal(new[] {"[SysaRa Environment] [1.0]", "[Beam Tool] [1.0]"}, Names(installer.InstalledTools));
                Assert.True(File.Exists(Path.Combine(sandbox.DataDirectory, "Beam_Tool", "readme.txt")));
                Assert.Contains("\"Name\": \"Beam Tool\"", SavedList);
            }
        }

        [Fact]
        public void UnInstallRemovesOnlyWhatThisInstallerInstalled()
        {
            using (var sandbox = new Sandbox()) {
                InstallOffline(sandbox);
                // Other Tool is installed after the first Installer has saved its list. The later
                // Installer is expected to count it as installed, but to leave it out of the two
                // tools to uninstall.
                sandbox.InstallElsewhere("Other_Tool_1-0.tsep", "Other_Tool", "1.0");

                var later = new Installer(new LogWriter());
                Assert.Equal(2, later.ToolsToUnInstall.Count);
                MainForm.UnInstall(later, false);

                Assert.Equal(new[] {"[Other Tool] [1.0]"}, Names(later.InstalledTools));
                Assert.Empty(later.ToolsToUnInstall);
                // Once its tools are removed, the saved list is expected to be an empty JSON
                // array.
                Assert.Equal("[]", SavedList);
                Assert.False(File.Exists(Path.Combine(sandbox.DataDirectory, "Beam_Tool", "readme.txt")));
            }
        }

        [Fact]
        public void UnInstallAllRemovesEveryPackageOfTheVendor()
        {
            using (var sandbox = new Sandbox()) {
                // One package is installed without a manufacturer argument and one with another
                // manufacturer. The hardCore uninstall is expected to remove the first, even
                // though no saved list names it, and to keep the second.
                sandbox.InstallElsewhere("Other_Tool_1-0.tsep", "Other_Tool", "1.0");
                sandbox.InstallElsewhere("Foreign_Tool_1-0.tsep", "Foreign_Tool", "1.0", "Somebody");
                var installer = new Installer(new LogWriter());

                MainForm.UnInstall(installer, true);

                Assert.Empty(installer.InstalledTools);
                // A new tracker rereads the record files, so this checks what is left on disk, not
                // the Installer's lists.
                Assert.Equal("Foreign_Tool", new TepInstalledPackagesTracker().PackageRecords.Single().ProductName);
            }
        }

        [Fact]
        public void TeklaIsRunningOnlyWhenItsProcessRunsFromThe2021BinFolder()
        {
            using (var sandbox = new Sandbox()) {
                var installer = new Installer(new LogWriter());
                Assert.False(installer.TeklaIsRunning());
                // A TeklaStructures process started from the 2020.0 bin folder must not count; one
                // started from CurrentTekla's bin folder must.
                Assert.False(WhileTeklaRunsFrom(Path.Combine(sandbox.Root, "tekla", "2020.0", "bin"), installer.TeklaIsRunning));
                Assert.True(WhileTeklaRunsFrom(installer.CurrentTekla.BinDirectory, installer.TeklaIsRunning));
            }
        }

        [Fact]
        public void AFailedInstallMarksTheRunWithTheToolInstallError()
        {
            using (new Sandbox()) {
                var installer = new Installer(new LogWriter());
                var notAPackage = Path.Combine(Constants.InstallerFolder, "Bad_Tool_1-0.tsep");
                // Neither file is a package: one holds plain text and the other does not exist.
                // Both installs are expected to fail, the run is expected to carry ToolInstall
                // with number 2, and both tools are expected to stay queued.
                File.WriteAllText(notAPackage, "not a package");
                installer.ToolsToInstall.Add(new ToolData(notAPackage));
                installer.ToolsToInstall.Add(new ToolData(Path.Combine(Constants.InstallerFolder, "Missing_Tool_1-0.tsep")));

                MainForm.Install(installer, false);

                Assert.Same(ErrorCode.ToolInstall, installer.ErrorCode);
                Assert.Equal(2, installer.ErrorCode.Number);
                Assert.Equal(2, installer.ToolsToInstall.Count);
            }
        }

        /// <summary>Asks while a process named TeklaStructures runs from the given folder.</summary>
        private static bool WhileTeklaRunsFrom(string binDirectory, Func<bool> ask)
        {
            // Copying sleep under the name TeklaStructures gives a process of that name whose
            // program lies in the chosen folder. Its argument of 30 seconds keeps it alive through
            // the check.
            Directory.CreateDirectory(binDirectory);
            var program = Path.Combine(binDirectory, "TeklaStructures");
            File.Copy("/bin/sleep", program, true);
            using (var process = Process.Start(program, "30")) {
                try {
                    // Waits up to 50 × 100 ms, that is 5 seconds, for the process list to show the
                    // new process. ask runs even if the process never appears.
                    for (var ii = 0; ii < 50 && Process.GetProcessesByName("TeklaStructures").All(x => x.Id != process.Id); ii++)
                        System.Threading.Thread.Sleep(100);
                    return ask();
                }
                finally {
                    // The process is killed and awaited, so that it no longer runs when a later
                    // test looks for TeklaStructures processes.
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }
    }
}
