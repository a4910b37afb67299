/*
 * Builds a throwaway Tekla folder layout under a unique temp root, points the TEKLA_INSTALLATIONS
 * and XDG_DATA_HOME environment variables into it, and writes small .tsep packages for tests. The
 * variables are process-wide, so the assembly turns off test parallelization, and Dispose clears
 * them and deletes the root.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Text;
using Tekla.Structures.TeklaExtensionPackage.Objects;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZendaTix.Tests
{
    /// <summary>
    /// A stand-in 2021.0 installation and an installer folder of the test's own, under one
    /// temporary folder.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens, so each instance gets its own folder
        /// name.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "zendatix-" + Guid.NewGuid().ToString("N"));

        public Sandbox(string version = "2021.0")
        {
            Directory.CreateDirectory(Path.Combine(Root, "tekla", version, "bin"));
            Directory.CreateDirectory(Path.Combine(Root, "tekla", version, "data"));
            // Both variables steer the code under test towards Root.
            Environment.SetEnvironmentVariable("TEKLA_INSTALLATIONS", Path.Combine(Root, "tekla"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "appdata"));
        }

        public string DataDirectory { get { return Path.Combine(Root, "tekla", "2021.0", "data"); } }

        /// <summary>A package of the stand-in's form, in the installer folder.</summary>
        public string MakePackage(string fileName, string productName, string version, string manufacturer = "Rentalin")
        {
            var path = Path.Combine(Constants.InstallerFolder, fileName);
            using (var package = Package.Open(path, FileMode.Create)) {
                // Values go in unescaped, so for ("Beam_Tool", "1.0") this gives <Product
                // Name="Beam_Tool" Version="1.0" Manufacturer="Rentalin" />.
                var manifest = string.Format("<Product Name=\"{0}\" Version=\"{1}\" Manufacturer=\"{2}\" />", productName, version, manufacturer);
                Write(package, "/manifest.xml", manifest);
                Write(package, "/" + productName + "/readme.txt", productName + " " + version);
            }
            // The package is disposed before the path is returned, so the file is closed and can
            // be reopened.
            return path;
        }

        /// <summary>Installs a package straight into the installation, as another installer would.</summary>
        public void InstallElsewhere(string fileName, string productName, string version, string manufacturer = "Rentalin")
        {
            var installer = new TepInstaller(new TeklaVersion("2021.0"), DataDirectory, null, null);
            // The package is written first and passed here before installing; the return value is
            // not checked.
            installer.PackageFileExists(MakePackage(fileName, productName, version, manufacturer));
            Assert.True(installer.OpenPackageAndInstallFiles(true));
        }

        private static void Write(Package package, string uri, string text)
        {
            // CreatePart throws if the URI is already a part, so each URI is written once per
            // package.
            var part = package.CreatePart(new Uri(uri, UriKind.Relative), "text/plain");
            var bytes = Encoding.UTF8.GetBytes(text);
            using (var stream = part.GetStream())
                stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TEKLA_INSTALLATIONS", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            // The recursive delete removes the installation, the app data and everything else
            // under Root.
            Directory.Delete(Root, true);
        }
    }
}
