/*
 * Builds the installer window and runs each job synchronously from its button's click handler.
 * Every click first resets the progress bar and the Installer's ErrorCode, sizes the bar from the
 * installed and queued tool counts, runs the job, and then prints any ErrorCode the job left.
 * Install and UnInstall are static sequences over an Installer, so they can run without a window.
 * Installer must be set before any button is clicked, since every handler reads it.
 */
using System;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using ZendaTix.InstallerData;

namespace ZendaTix.UI
{
    /// <summary>
    /// The main window: a button for each job, the update check box, a message list and a
    /// progress bar. Install and both uninstalls refuse while Tekla Structures 2021.0 runs.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Message texts are looked up by key in this assembly's ZendaTix.UI.Strings resources;
        /// WriteMessage falls back to the key itself when the lookup gives null.
        /// </summary>
        private static readonly ResourceManager Strings = new ResourceManager("ZendaTix.UI.Strings", typeof(MainForm).Assembly);
        private readonly ListBox messages = new ListBox {Dock = DockStyle.Fill};
        private readonly ProgressBar progressBar = new ProgressBar {Dock = DockStyle.Bottom};
        private readonly CheckBox updateCheckBox = new CheckBox {Text = "Update from server", Checked = true, AutoSize = true};

        public MainForm()
        {
            Text = "ZendaTix Installer";
            ClientSize = new Size(640, 400);
            var buttons = new FlowLayoutPanel {Dock = DockStyle.Top, AutoSize = true};
            buttons.Controls.Add(updateCheckBox);
            AddButton(buttons, "Install", () => Install(Installer, updateCheckBox.Checked), true);
            AddButton(buttons, "Uninstall", () => UnInstall(Installer, false), true);
            AddButton(buttons, "Uninstall all", () => UnInstall(Installer, true), true);
            // This button passes false, so it skips the Tekla check; it only writes one message
            // per online package.
            AddButton(buttons, "Online tools", () => Installer.GetOnlineToolsData()
                .ForEach(tool => WriteMessage(Constants.EMessageType.Info, tool.ToString(), "")), false);
            Controls.Add(messages);
            Controls.Add(progressBar);
            Controls.Add(buttons);
        }

        internal Installer Installer { get; set; }

        /// <summary>
        /// The steps run in this order: fetch the ignore list, uninstall ignored tools, download
        /// newer tools, then install environments and then tools. The update flag reaches only the
        /// two server steps.
        /// </summary>
        internal static void Install(Installer installer, bool update)
        {
            installer.DownloadListOfIgnoredTools(update);
            installer.UnInstallIgnoredTools();
            installer.DownloadNewOnlineTools(update);
            installer.InstallEnvironments();
            installer.InstallTools();
        }

        /// <summary>
        /// hardCore reaches only UnInstallTools; environments are uninstalled afterwards in both
        /// cases.
        /// </summary>
        internal static void UnInstall(Installer installer, bool hardCore)
        {
            installer.UnInstallTools(hardCore);
            installer.UnInstallEnvironments();
        }

        /// <summary>
        /// Shows the text for the key, or the key itself when it is no key, then the detail.
        /// </summary>
        public void WriteMessage(Constants.EMessageType type, string key, string detail)
        {
            // An unknown key, such as "[Beam Tool] [1.0]", is shown as given. Trim drops the
            // trailing space that an empty detail leaves, e.g. "key " becomes "key".
            var text = string.Format("{0} {1}", Strings.GetString(key) ?? key, detail).Trim();
            messages.Items.Add(type == Constants.EMessageType.Error ? "Error: " + text : text);
            // Scrolls so that the newest line is visible.
            messages.TopIndex = messages.Items.Count - 1;
        }

        /// <summary>
        /// Steps the progress bar by one package.
        /// </summary>
        public void ReportProgress(bool packageDone)
        {
            if (!packageDone) return;
            // When a job reports more packages than the bar was sized for, Maximum grows first so
            // that Value never exceeds it. For example, with Maximum 1 and Value 1, a second
            // package makes both 2.
            if (progressBar.Value == progressBar.Maximum) progressBar.Maximum++;
            progressBar.Value++;
        }

        private void AddButton(Control panel, string text, Action job, bool refuseWhileTeklaRuns)
        {
            var button = new Button {Text = text, AutoSize = true};
            button.Click += (sender, e) => {
                if (refuseWhileTeklaRuns && Installer.TeklaIsRunning()) {
                    WriteMessage(Constants.EMessageType.Error, "albl_Tekla_is_running", "");
                    return;
                }
                progressBar.Value = 0;
                // Clearing ErrorCode here means that only an error raised by this job is printed
                // below.
                Installer.ErrorCode = null;
                // Max keeps Maximum at least 1 when nothing is installed or queued, e.g. 0 + 0
                // gives 1.
                progressBar.Maximum = Math.Max(1, Installer.InstalledTools.Count + Installer.ToolsToInstall.Count);
                job();
                if (Installer.ErrorCode != null)
                    WriteMessage(Constants.EMessageType.Error, Installer.ErrorCode.Message, string.Format("({0})", Installer.ErrorCode.Number));
            };
            panel.Controls.Add(button);
        }
    }
}
