/*
 * Builds the window and its Installer, shows the window until it closes, and returns the number of
 * the last job's ErrorCode as the exit code. If the Installer throws InstanceNotFoundException,
 * the message is logged and shown in a box, and the run ends with 0 without showing the window.
 */
using System;
using System.Management.Instrumentation;
using System.Windows.Forms;
using ZendaTix.InstallerData;
using ZendaTix.UI;

namespace ZendaTix
{
    internal static class Program
    {
        /// <summary>
        /// Returns the number of the last run's ErrorCode, or 0 when there is none.
        /// </summary>
        [STAThread]
        private static int Main()
        {
            var logWriter = new LogWriter();
            var mainForm = new MainForm();
            try {
                mainForm.Installer = new Installer(logWriter, mainForm);
            }
            catch (InstanceNotFoundException e) {
                logWriter.WriteLineLog(e.Message);
                MessageBox.Show(e.Message, mainForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 0;
            }
            Application.Run(mainForm);
            return mainForm.Installer.ErrorCode?.Number ?? 0;
        }
    }
}
