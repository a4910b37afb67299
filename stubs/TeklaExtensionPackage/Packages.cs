// Stand-in for the package handling of the extension package library that ships with the Tekla
// Structures CAD program. A package (.tsep) is an OPC package whose part /manifest.xml holds
// <Product Name="..." Version="..." Manufacturer="..."/>; its other parts are the files that it
// installs into the installation's data folder. Each installed product leaves a record file of
// lines (name, version, manufacturer, descriptive name, then the installed files).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;

namespace Tekla.Structures.TeklaExtensionPackage.Objects
{
    public class TepProduct
    {
        public string Name { get; internal set; }
        public Version Version { get; internal set; }
        public string Manufacturer { get; internal set; }
    }

    public class TepInstallationDefinition
    {
        internal static readonly Uri ManifestUri = new Uri("/manifest.xml", UriKind.Relative);

        public TepProduct Product { get; private set; }

        public bool IsValidForInstalling
        {
            get { return Product != null && !string.IsNullOrEmpty(Product.Name) && Product.Version != null; }
        }

        public static TepInstallationDefinition CreateDefinitionFromPackageManifest(Package package,
            TeklaVersion teklaVersion, string installationDirectory, object options)
        {
            var definition = new TepInstallationDefinition();
            if (!package.PartExists(ManifestUri)) return definition;
            using (var stream = package.GetPart(ManifestUri).GetStream(FileMode.Open, FileAccess.Read)) {
                var manifest = XDocument.Load(stream).Root;
                Version version;
                Version.TryParse((string)manifest.Attribute("Version"), out version);
                definition.Product = new TepProduct {
                    Name = (string)manifest.Attribute("Name"),
                    Version = version,
                    Manufacturer = (string)manifest.Attribute("Manufacturer")
                };
            }
            return definition;
        }
    }

    public class TepInstalledPackageRecord
    {
        public string ProductName { get; internal set; }
        public Version ProductVersion { get; internal set; }
        public string Manufacturer { get; internal set; }
        public string DescriptiveName { get; internal set; }
        internal string RecordFile { get; set; }
        internal List<string> Files { get; set; }

        internal static TepInstalledPackageRecord Read(string recordFile)
        {
            var lines = File.ReadAllLines(recordFile);
            return new TepInstalledPackageRecord {
                ProductName = lines[0], ProductVersion = new Version(lines[1]), Manufacturer = lines[2],
                DescriptiveName = lines[3], Files = lines.Skip(4).ToList(), RecordFile = recordFile
            };
        }

        internal void Write()
        {
            File.WriteAllLines(RecordFile,
                new[] {ProductName, ProductVersion.ToString(), Manufacturer, DescriptiveName}.Concat(Files));
        }
    }

    public class TepInstalledPackagesTracker
    {
        public TepInstalledPackagesTracker() { UpdatePackageRecordsForAllTeklaVersions(); }

        public List<TepInstalledPackageRecord> PackageRecords { get; private set; }

        public void UpdatePackageRecordsForAllTeklaVersions()
        {
            PackageRecords = TepObjectUtilities.GetInstalledTeklaVersionsCompatibleWithTep()
                .Where(installation => Directory.Exists(installation.RecordsDirectory))
                .SelectMany(installation => Directory.GetFiles(installation.RecordsDirectory, "*.record"))
                .Select(TepInstalledPackageRecord.Read).ToList();
        }
    }

    public class TepInstaller
    {
        private readonly TeklaVersion teklaVersion;
        private readonly string dataDirectory;
        private string packageFile;

        public TepInstaller(TeklaVersion teklaVersion, string dataDirectory, string binDirectory,
            EnvironmentsTracker environmentsTracker)
        {
            this.teklaVersion = teklaVersion;
            this.dataDirectory = dataDirectory;
        }

        /// <summary>Notes the package that OpenPackageAndInstallFiles installs.</summary>
        public bool PackageFileExists(string packageFile)
        {
            this.packageFile = packageFile;
            return File.Exists(packageFile);
        }

        public bool OpenPackageAndInstallFiles(bool deletePackageAfterInstall)
        {
            try {
                using (var package = Package.Open(packageFile, FileMode.Open, FileAccess.Read)) {
                    var definition = TepInstallationDefinition.CreateDefinitionFromPackageManifest(package,
                        teklaVersion, dataDirectory, null);
                    if (!definition.IsValidForInstalling) return false;
                    var product = definition.Product;
                    var record = new TepInstalledPackageRecord {
                        ProductName = product.Name, ProductVersion = product.Version,
                        Manufacturer = product.Manufacturer ?? string.Empty,
                        DescriptiveName = string.Format("{0} {1} ({2})", product.Name, product.Version, teklaVersion),
                        Files = new List<string>(),
                        RecordFile = Path.Combine(dataDirectory, "InstalledPackages", product.Name + ".record")
                    };
                    foreach (var part in package.GetParts().Where(part =>
                        part.Uri != TepInstallationDefinition.ManifestUri && !PackUriHelper.IsRelationshipPartUri(part.Uri))) {
                        var file = Path.Combine(dataDirectory, Uri.UnescapeDataString(part.Uri.OriginalString.TrimStart('/')));
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        using (var source = part.GetStream(FileMode.Open, FileAccess.Read))
                        using (var target = File.Create(file))
                            source.CopyTo(target);
                        record.Files.Add(file);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(record.RecordFile));
                    record.Write();
                }
            }
            catch (Exception) {
                return false;
            }
            if (deletePackageAfterInstall) File.Delete(packageFile);
            return true;
        }
    }

    public class TepUninstaller
    {
        public bool UninstallProduct(TepInstalledPackageRecord record)
        {
            if (!File.Exists(record.RecordFile)) return false;
            try {
                record.Files.ForEach(File.Delete);
                File.Delete(record.RecordFile);
                return true;
            }
            catch (IOException) {
                return false;
            }
        }
    }
}
