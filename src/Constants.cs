using System;
using System.IO;

namespace ZendaTix
{
    public static class Constants
    {
        public enum EMessageType { Info, Error }

        /// <summary>
        /// The installer's folder in the user's local application data, made when missing.
        /// </summary>
        public static string InstallerFolder
        {
            get {
                return Directory.CreateDirectory(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZendaTix", "Installer")).FullName;
            }
        }
    }
}
