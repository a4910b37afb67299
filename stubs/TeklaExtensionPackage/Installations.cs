// Stand-in for the installation lookup of the extension package library that ships with the
// Tekla Structures CAD program: each folder under the folder named by TEKLA_INSTALLATIONS is an
// installation whose folder name is its version, with its bin and data folders inside.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tekla.Structures.TeklaExtensionPackage.Objects
{
    public class TeklaVersion
    {
        private readonly string version;

        public TeklaVersion(string version) { this.version = version; }

        public override string ToString() { return version; }

        public static implicit operator string(TeklaVersion teklaVersion) { return teklaVersion.version; }
    }

    public class InstalledTeklaVersionRecord
    {
        public TeklaVersion TeklaVersion { get; internal set; }
        public string DataDirectory { get; internal set; }
        public string BinDirectory { get; internal set; }

        /// <summary>The folder that holds one record file per installed product.</summary>
        internal string RecordsDirectory { get { return Path.Combine(DataDirectory, "InstalledPackages"); } }
    }

    public static class TepObjectUtilities
    {
        public static IEnumerable<InstalledTeklaVersionRecord> GetInstalledTeklaVersionsCompatibleWithTep()
        {
            var root = Environment.GetEnvironmentVariable("TEKLA_INSTALLATIONS");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return Enumerable.Empty<InstalledTeklaVersionRecord>();
            return new DirectoryInfo(root).GetDirectories().Select(folder => new InstalledTeklaVersionRecord {
                TeklaVersion = new TeklaVersion(folder.Name),
                BinDirectory = Path.Combine(folder.FullName, "bin"),
                DataDirectory = Path.Combine(folder.FullName, "data")
            }).ToList();
        }
    }

    /// <summary>Holds the data folder of one installation; the stand-in tracks nothing more.</summary>
    public class EnvironmentsTracker
    {
        public EnvironmentsTracker(string dataDirectory) { }
    }
}
