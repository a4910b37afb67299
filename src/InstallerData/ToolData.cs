using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Tekla.Structures.TeklaExtensionPackage.Objects;

namespace ZendaTix.InstallerData {
    /// <summary>
    /// Names are normalized the same way from an installed record and from a package file name, so
    /// the two can be matched by Name.
    /// </summary>
    public class ToolData:IComparable<ToolData>
    {
        public ToolData(TepInstalledPackageRecord tool) {
            Name = Regex.Replace(tool.ProductName.Replace("_", " ").Replace("(", string.Empty).Replace(")", string.Empty),
                " net ", " ",RegexOptions.IgnoreCase);
            Version = tool.ProductVersion;
            UinstallRecord = tool;
            // A last word that contains a digit is put in brackets.
            var lastWord = Name.Split(' ').Last();
            if (lastWord.Any(char.IsDigit))
                Name = Name.Substring(0, Name.Length - lastWord.Length) + string.Format("({0})", lastWord);

        }
        public ToolData(){}

        /// <summary>
        /// Writes the embedded resource to disk first, then refreshes the FileInfo so Exists
        /// reflects the new file.
        /// </summary>
        public ToolData(string resource, string pathOnDrive) : this(pathOnDrive) {
            Extensions.SaveResourceToDisk(resource,pathOnDrive);
            TSEPPath.Refresh();
           

        }

        public ToolData(string pathOnDrive) : this() {
            TSEPPath = new FileInfo(pathOnDrive);
            var nameWithOutExtension = Path.GetFileNameWithoutExtension(TSEPPath.FullName);
            // The text after the last underscore is the version. With "Tool_Name_1-2-3", the
            // dashes stand for the version's dots, giving Version 1.2.3 and Name "Tool Name".
            var version = nameWithOutExtension.Split('_').Last();
            Name = Regex.Replace(nameWithOutExtension.Replace("_"+version, string.Empty)
                .Replace("_", " ")
                .Replace("(", string.Empty).
                Replace(")", string.Empty),
                " net ", " ",RegexOptions.IgnoreCase);
            // The Version constructor throws when the suffix, with its dashes read as dots, is not
            // a valid version string.
            Version = new Version(version.Replace("-", "."));
            var lastWord = Name.Split(' ').Last();
            if (lastWord.Any(char.IsDigit))
                Name = Name.Substring(0, Name.Length - lastWord.Length) + string.Format("({0})", lastWord);
            
            UinstallRecord = null;
        }

        public bool IsEnvironment
        {
            get { return Name.Replace(" ", "_").Contains("SysaRa_Environment"); }
        }
        public string Name { get; set; }
        public FileInfo TSEPPath { get; set; }

        /// <summary>
        /// Not saved to JSON; after loading, UpDateRecords supplies it again from the installed
        /// records.
        /// </summary>
        [JsonIgnore]
        public TepInstalledPackageRecord UinstallRecord { get; set; }

        public Version Version { get; set; }

        public static TepProduct GetPackage(string tsepName) {
            using (var package = Package.Open(tsepName, FileMode.Open, FileAccess.Read)) {
                var product = TepInstallationDefinition.CreateDefinitionFromPackageManifest(package,new TeklaVersion("5.0"),@"l:\teklastructures\teptest",null);
                if (product != null && product.IsValidForInstalling && product.Product!=null)
                    return product.Product;

            }
            return null;
        }

        /// <summary>
        /// Equal names sort newest version first; for different names environments sort ahead of
        /// everything else, otherwise (two environments, or two other tools) names sort in order.
        /// </summary>
        public int CompareTo(ToolData other) {
            var result = Name.CompareTo(other.Name);
            if (result == 0) result = other.Version.CompareTo(Version);
            else{
                if (IsEnvironment && !other.IsEnvironment) return -1;
                if (other.IsEnvironment && !IsEnvironment) return 1;
            }
            return result;
        }

        public void DeleteTSEP() {
            try {
                TSEPPath.Refresh();
                if (TSEPPath.Exists)
                    TSEPPath.Delete();
            }
            catch { }
        }

        public override string ToString() {
            return string.Format("[{0}] [{1}]", Name, Version);
    }
    }
}
