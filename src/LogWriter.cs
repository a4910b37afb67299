using System;
using System.IO;

namespace ZendaTix
{
    /// <summary>
    /// Appends lines to Installer.log in the installer folder.
    /// </summary>
    public class LogWriter
    {
        private readonly string logFile = Path.Combine(Constants.InstallerFolder, "Installer.log");

        public void WriteLineLog(string line)
        {
            File.AppendAllText(logFile, line + Environment.NewLine);
        }

        public void AddGroupSeparator()
        {
            WriteLineLog(new string('-', 60));
        }
    }
}
