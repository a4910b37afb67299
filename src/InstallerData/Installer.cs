/*
 * Manages .tsep tool packages for the installed version whose text is "2021.0". The constructor
 * extracts the embedded packages to disk, loads the JSON list of tools installed earlier, and
 * builds the list of matching installed packages. Three lists carry the shared state:
 * InstalledTools is rebuilt from the package tracker, ToolsToInstall holds packages waiting to go
 * on, and ToolsToUnInstall holds the tracked tools. Install and uninstall methods call the TEP
 * installer or uninstaller for each package, refresh the tracker, rebuild the lists through
 * UpDateRecords and write ToolsToUnInstall back to the JSON file. Failures set ErrorCode and are
 * reported to the optional form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Instrumentation;
using System.Reflection;
using System.Security.Principal;
using ZendaTix.OnlineClient;
using ZendaTix.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Tekla.Structures.TeklaExtensionPackage.Objects;

namespace ZendaTix.InstallerData
{
    internal class Installer:Cancelable
    {
        /// <summary>
        /// Package tracker that is refreshed after every install or uninstall so that UpDateRecords
        /// sees the current packages.
        /// </summary>
        private readonly TepInstalledPackagesTracker allInstaledTseps;
        private readonly List<InstalledTeklaVersionRecord> allInstalledTekla;
        /// <summary>
        /// JSON file holding ToolsToUnInstall. It is read once in the constructor and rewritten
        /// after each batch install or uninstall.
        /// </summary>
        private readonly FileInfo installedFileInfo;
        private readonly JsonSerializerSettings
            jsonSerializerSettings = new JsonSerializerSettings {Formatting = Formatting.Indented};
        private readonly LogWriter logWriter;
        private readonly MainForm parent;
        private readonly TepInstaller tepInstaller;
        private readonly TepUninstaller tepUninstaller;

        /// <summary>
        /// Throws InstanceNotFoundException when no compatible version with the text "2021.0" is
        /// installed. Any later member may rely on CurrentTekla being non-null.
        /// </summary>
        public Installer(LogWriter logWriter, MainForm parent = null):
        base(parent)
        {
            this.logWriter = logWriter;
           

            // These assign the shared static codes, 1 for lost connection and 2 for incomplete
            // setup, which later methods copy into the ErrorCode property on failure.
            ErrorCode.Online = new ErrorCode(1, "albl_Connection_to_the_internet_or_Rentalin_server_was_lost");
            ErrorCode.ToolInstall = new ErrorCode(2, "albl_SetupIsNotComplete");

            // Makes Version values round-trip as strings when ToolsToUnInstall is written back to
            // the file.
            jsonSerializerSettings.Converters.Add(new VersionConverter());
            this.parent = parent;
            installedFileInfo = new FileInfo(Path.Combine(Constants.InstallerFolder, "InstalledTools.json"));
            IgnoredTools = new IgnoredTools();
            ToolsToUnInstall = new List<ToolData>();
            InstalledTools = new List<ToolData>();
            ToolsToInstall = new List<ToolData>();

            tepUninstaller = new TepUninstaller();

            // Entries read here have no UinstallRecord because it is marked JsonIgnore.
            // UpDateRecords at the end of this constructor swaps them for live entries or drops
            // them.
            if (installedFileInfo.Exists)
                ToolsToUnInstall.AddRange(JsonConvert.DeserializeObject<List<ToolData>>(File.ReadAllText(installedFileInfo.FullName),new VersionConverter()));

            // These steps must come before UpDateRecords, which needs both CurrentTekla and the
            // tracker.
            allInstalledTekla = TepObjectUtilities.GetInstalledTeklaVersionsCompatibleWithTep().ToList();
            if (CurrentTekla == null)
                throw new InstanceNotFoundException(string.Format("Tekla version: {0} isn't installed.", "2021"));

            allInstaledTseps = new TepInstalledPackagesTracker();
            UpDateRecords();

            this.logWriter.WriteLineLog(WindowsIdentity.GetCurrent().Name);
            this.logWriter.WriteLineLog("Tekla info");
            this.logWriter.WriteLineLog(CurrentTekla.TeklaVersion.ToString());
            this.logWriter.WriteLineLog(CurrentTekla.DataDirectory);
            this.logWriter.WriteLineLog(CurrentTekla.BinDirectory);
            var environmentDataDrive = new DriveInfo(CurrentTekla.DataDirectory);
            this.logWriter.WriteLineLog(string.Format("Drive {0}", environmentDataDrive.Name));
            this.logWriter.WriteLineLog(string.Format("  Drive type: {0}", environmentDataDrive.DriveType));
            if (environmentDataDrive.IsReady){
                this.logWriter.WriteLineLog(string.Format("  Volume label: {0}", environmentDataDrive.VolumeLabel));
                this.logWriter.WriteLineLog(string.Format("  File system: {0}", environmentDataDrive.DriveFormat));
                this.logWriter.WriteLineLog(string.Format("  Available space to current user:{0, 15} bytes", environmentDataDrive.AvailableFreeSpace));
                this.logWriter.WriteLineLog(string.Format("  Total available space:          {0, 15} bytes", environmentDataDrive.TotalFreeSpace));
                this.logWriter.WriteLineLog(string.Format("  Total size of drive:            {0, 15} bytes", environmentDataDrive.TotalSize));
            }
            this.logWriter.AddGroupSeparator();

            // The installer is bound to the current version's data and bin folders, so every
            // package goes only to that version.
            tepInstaller = new TepInstaller(CurrentTekla.TeklaVersion, CurrentTekla.DataDirectory,
                CurrentTekla.BinDirectory, new EnvironmentsTracker(CurrentTekla.DataDirectory));

            // Each embedded .tsep resource is written to the installer folder when its ToolData is
            // built. Its name and version come from the file name.
            foreach (var resource in Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(resource=>resource.EndsWith(".tsep")))
            {
                // Only the "ZendaTix.Tools." prefix is stripped; the rest of the resource name,
                // extension included, becomes the file name.
                var pathOnDrive = Path.Combine(Constants.InstallerFolder,
                    resource.Replace("ZendaTix.Tools.", string.Empty));
                ToolsToInstall.Add(new ToolData(resource, pathOnDrive));
            }

            // ToolData sorting puts environments first, then names in order, and for equal names
            // the newest version first. InstallTools processes ToolsToInstall in this order.
            InstalledTools.Sort();
            ToolsToUnInstall.Sort();
            ToolsToInstall.Sort();

            if (InstalledTools.Count > 0){
                this.logWriter.AddGroupSeparator();
                this.logWriter.WriteLineLog("Installed tools:");
                InstalledTools.ForEach(tool => { this.logWriter.WriteLineLog(tool.ToString()); });
                this.logWriter.AddGroupSeparator();
            }

            if (ToolsToInstall.Count > 0){
                this.logWriter.AddGroupSeparator();
                this.logWriter.WriteLineLog("Tools to install:");
                ToolsToInstall.ForEach(tool => { this.logWriter.WriteLineLog(tool.ToString()); });
                this.logWriter.AddGroupSeparator();
            }
        }

        /// <summary>
        /// Recomputed on each call by scanning the installed versions. It gives null when none
        /// matches.
        /// </summary>
        public InstalledTeklaVersionRecord CurrentTekla {
        get { return allInstalledTekla.Where(version => version.TeklaVersion.ToString() == "2021.0").FirstOrDefault(); }
    }

        public ErrorCode ErrorCode { get; set; }
        public IgnoredTools IgnoredTools { get; private set; }

        public List<ToolData> InstalledTools { get; }


        public List<ToolData> ToolsToInstall { get; }

        public List<ToolData> ToolsToUnInstall { get; }


        /// <summary>
        /// When update is false nothing happens, and IgnoredTools keeps its current value, which is
        /// the empty set made in the constructor unless it has been replaced since.
        /// </summary>
        public void DownloadListOfIgnoredTools(bool update)
        {
            if (update)
            {
                logWriter.WriteLineLog("Get list of ignored tools");
                try
                {
                    IOnlineClient onlineClient = new FtpClient(parent);
                    IgnoredTools = onlineClient.GetIgnoreTools();
                    // The client can return a list and also report an error. The list is kept, and
                    // the error is only recorded and shown.
                    if (onlineClient.ErrorCode != null)
                    {
                        ErrorCode = onlineClient.ErrorCode;
                        parent?.WriteMessage(Constants.EMessageType.Error, onlineClient.ErrorCode.Message,"");
                    }
                }
                catch (Exception e)
                {
                    logWriter.WriteLineLog("Get list of ignored tools failed");
                    e.ToString();
                    // On an exception the list falls back to an empty set, so later filtering
                    // still has an object to call.
                    IgnoredTools = new IgnoredTools();
                    ErrorCode = ErrorCode.Online;
                }
            }
        }

        /// <summary>
        /// The local embedded packages in ToolsToInstall are replaced by what the client downloads.
        /// The client is given the installed tools and whatever IgnoredTools holds at this moment,
        /// so DownloadListOfIgnoredTools has to run first for a fetched ignore list to apply.
        /// </summary>
        public void DownloadNewOnlineTools(bool update)
        {
            if (update)
            {
                logWriter.WriteLineLog("Download new tools");
                try
                {
                    IOnlineClient onlineClient = new FtpClient(parent);
                    ToolsToInstall.Clear();
                    ToolsToInstall.AddRange(onlineClient.DownloadTools(InstalledTools, IgnoredTools));
                    if (onlineClient.ErrorCode != null)
                    {
                        ErrorCode = onlineClient.ErrorCode;
                        parent?.WriteMessage(Constants.EMessageType.Error, onlineClient.ErrorCode.Message,"");
                    }
                }
                catch (Exception e)
                {
                    logWriter.WriteLineLog("Download new tools failed");
                    logWriter.WriteLineLog(e.ToString());
                    // After a failure nothing is left to install, so a later InstallTools only
                    // reports that there is nothing to do.
                    ToolsToInstall.Clear();
                    ErrorCode = ErrorCode.Online;
                }
            }
        }

        /// <summary>
        /// A failure gives an empty list and marks the run with the online error code.
        /// </summary>
        public List<ToolData> GetOnlineToolsData()
        {
            try
            {
                IOnlineClient onlineClient = new FtpClient(parent);
                var tools = onlineClient.GetToolsData();
                // The client's error is recorded, but its list is still returned.
                if (onlineClient.ErrorCode != null) ErrorCode = onlineClient.ErrorCode;
                return tools;
            }
            catch (Exception e)
            {
                logWriter.WriteLineLog(e.ToString());
                ErrorCode = ErrorCode.Online;
                return new List<ToolData>();
            }
        }

        /// <summary>
        /// Installs only environment packages and takes them out of ToolsToInstall, so a later
        /// InstallTools never retries them. Returns true when there were none or every one
        /// installed. For example, with 3 environments of which 1 fails, 1 is left, ErrorCode
        /// becomes ToolInstall and the result is false.
        /// </summary>
        public bool InstallEnvironments(bool deleteTSEPAfterinstall = false)
        {
            var environments = ToolsToInstall.Where(item => item.IsEnvironment).ToList();
            if (environments.Count > 0)
            {
                ToolsToInstall.RemoveAll(item => item.IsEnvironment);
                parent?.WriteMessage(Constants.EMessageType.Info, "albl_Installed_environment_","");
                // RemoveAll drops each environment that installs, so only the failures stay in
                // this local list.
                environments.RemoveAll(tool => InstallPackage(tool, deleteTSEPAfterinstall));
                InstalledTools.Sort();
                ToolsToUnInstall.Sort();
                File.WriteAllText(installedFileInfo.FullName,
                    JsonConvert.SerializeObject(ToolsToUnInstall, jsonSerializerSettings));
            }
            else {
                parent?.WriteMessage(Constants.EMessageType.Info, "albl_No_environment_for_install","");
                parent?.WriteMessage(Constants.EMessageType.Info, "albl_You_have_already_the_newest_version_installed","");
            }
            if (environments.Count()>0) this.ErrorCode = ErrorCode.ToolInstall;

            return environments.Count == 0;
        }

        /// <summary>
        /// Installs one package, first removing any installed package with the same name along with
        /// its tracked entry. It does not write the JSON file, which is left to the batch callers.
        /// It reports progress once per call whichever path is taken.
        /// </summary>
        public bool InstallPackage(ToolData toolToInstall, bool deleteTSEPAfterinstall=false)
        {
            var unInstall = InstalledTools.Find(tool => tool.Name == toolToInstall.Name);
            if (unInstall != null && unInstall.UinstallRecord != null)
            {
                // The return value of this removal is not checked, and installation goes ahead
                // either way.
                tepUninstaller.UninstallProduct(unInstall.UinstallRecord);
                var trackedTool = ToolsToUnInstall.Find(x => x.Name == unInstall.Name);
                if (trackedTool != null)  ToolsToUnInstall.Remove(trackedTool);
            }


            // The install call takes no path, so it is made only right after the existence check
            // on this tool's package path.
            if (tepInstaller.PackageFileExists(toolToInstall.TSEPPath.FullName))
               if( tepInstaller.OpenPackageAndInstallFiles(deleteTSEPAfterinstall)){
                   // After the refresh, UpDateRecords rebuilds InstalledTools so that the new
                   // package's record can be found by name.
                   allInstaledTseps.UpdatePackageRecordsForAllTeklaVersions();
                   UpDateRecords();
                   var installedTool =
                       InstalledTools
                           .Where(tool => tool.Name == toolToInstall.Name)
                           .FirstOrDefault();

                   if (installedTool != null) {
                       parent?.WriteMessage(Constants.EMessageType.Info, installedTool.Name,"");
                       // UpDateRecords only refreshes entries that are already tracked, so the
                       // newly installed tool must be added here to be persisted and removed
                       // later.
                       ToolsToUnInstall.Add(installedTool);
                   }

                   parent?.ReportProgress(true);
                   return true;
               }
               else{
                   parent?.WriteMessage(Constants.EMessageType.Error, "albl_Installation_of_tool_failed_", toolToInstall.Name);
                   logWriter.WriteLineLog(string.Format("Error: {0} package installation failed.",toolToInstall));
                   logWriter.WriteLineLog(string.Format("Error: {0} TSEP manager wasn't able to install package.", toolToInstall.TSEPPath.FullName));
               }
                   
            else{
                parent?.WriteMessage(Constants.EMessageType.Error, "albl_Installation_of_tool_failed_", toolToInstall.Name);
                logWriter.WriteLineLog(string.Format("Error: {0} package installation failed.", toolToInstall));
                logWriter.WriteLineLog(string.Format("Error: {0} install package didn't exists", toolToInstall.TSEPPath.FullName));   
            }
                
            parent?.ReportProgress(true);
            return false;
        }

        /// <summary>
        /// Installs every pending package in its sorted order and removes from ToolsToInstall each
        /// one that succeeds. The failures stay pending, set ErrorCode to ToolInstall and make the
        /// result false. With an empty list it only reports that nothing is new and returns true.
        /// </summary>
        public bool InstallTools(bool deleteTSEPAfterinstall=false)
        {
            if (ToolsToInstall.Count > 0)
            {
                logWriter.WriteLineLog("Install tools");
                parent?.WriteMessage(Constants.EMessageType.Info, "albl_Installed_tools_","");

                ToolsToInstall.RemoveAll(tool =>
                    {
                        var result= InstallPackage(tool, deleteTSEPAfterinstall);
                        if (result) logWriter.WriteLineLog(string.Format("{0} was installed successfully",tool));
                        else logWriter.WriteLineLog(string.Format("{0} installation failed", tool));
                        return result;
                    }
                    );

                InstalledTools.Sort();
                ToolsToUnInstall.Sort();
                File.WriteAllText(installedFileInfo.FullName,
                    JsonConvert.SerializeObject(ToolsToUnInstall, jsonSerializerSettings));
            }
            else
            {
                parent?.WriteMessage(Constants.EMessageType.Info, "albl_No_tools_for_install","");
                parent?.WriteMessage(Constants.EMessageType.Info, "albl_You_have_already_the_newest_version_installed","");
            }
            if (ToolsToInstall.Count() > 0) this.ErrorCode = ErrorCode.ToolInstall;

            return ToolsToInstall.Count == 0;
        }

        /// <summary>
        /// Matches running processes by name and counts one as this version only when its main
        /// module sits in CurrentTekla's bin folder. The loop stops at the first match.
        /// </summary>
        public bool TeklaIsRunning()
        {
            var teklaIsRunning = false;
            var usrProcesses = Process.GetProcessesByName("TeklaStructures");
            for (int i = 0; i < usrProcesses.Length && !teklaIsRunning; i++)
                teklaIsRunning = CurrentTekla.BinDirectory == new FileInfo(usrProcesses[i].MainModule.FileName).Directory.FullName;

            return teklaIsRunning;
        }

        /// <summary>
        /// Removes every tracked environment that has an uninstall record. Entries without a record
        /// are skipped and do not affect the result, which is true only if every attempted removal
        /// succeeded, and also true when there are no environments.
        /// </summary>
        public bool UnInstallEnvironments()
        {
            var result = true;
            var environments = ToolsToUnInstall.Where(item => item.IsEnvironment).ToList();
            if (environments.Count > 0){
                parent?.WriteMessage(Constants.EMessageType.Info, "albl_UnInstalled_environment_","");
                foreach (var tool in environments){
                    if (tool.UinstallRecord != null)
                        result &= UnInstallPackage(tool.UinstallRecord);
                }

                // The refresh comes after the loop, so the tracked list is not changed while it is
                // being iterated. Removed packages then drop out of ToolsToUnInstall.
                allInstaledTseps.UpdatePackageRecordsForAllTeklaVersions();
                UpDateRecords();

                InstalledTools.Sort();
                ToolsToUnInstall.Sort();
                File.WriteAllText(installedFileInfo.FullName,
                    JsonConvert.SerializeObject(ToolsToUnInstall, jsonSerializerSettings));
            }
            return result;
        }

        /// <summary>
        /// Removes the tracked tools for which IgnoredTools.Filter returns false. When no tool
        /// matches, nothing is refreshed or written and the result is true.
        /// </summary>
        public bool UnInstallIgnoredTools()
        {
            var result = true;
            var tools = ToolsToUnInstall.Where(
                item => !IgnoredTools.Filter(item)
                ).ToList();

            if (tools.Count > 0){
                logWriter.WriteLineLog("Uninstall ignored tools");
                parent?.WriteMessage(Constants.EMessageType.Info, "albl_UnInstalled_tools_","");

                foreach (var tool in tools){
                    if (tool.UinstallRecord != null){
                        var resultItem = UnInstallPackage(tool.UinstallRecord);
                        if (resultItem) logWriter.WriteLineLog(string.Format("{0} was uninstalled successfully", tool));
                        else {
                            logWriter.WriteLineLog(string.Format("{0} uninstallation failed", tool));
                            logWriter.WriteLineLog(string.Format("Error: {0} TSEP manager wasn't able to install package.", tool.TSEPPath?.FullName));
                        }
                        result &= resultItem;
                    }
                }

                allInstaledTseps.UpdatePackageRecordsForAllTeklaVersions();
                UpDateRecords();

                InstalledTools.Sort();
                ToolsToUnInstall.Sort();
                File.WriteAllText(installedFileInfo.FullName,
                    JsonConvert.SerializeObject(ToolsToUnInstall, jsonSerializerSettings));
            }
            return result;
        }

        public bool UnInstallPackage(TepInstalledPackageRecord tool)
        {
            parent?.ReportProgress(true);
            parent?.WriteMessage(Constants.EMessageType.Info, tool.ProductName,"");
            return tepUninstaller.UninstallProduct(tool);
        }

        /// <summary>
        /// With hardCore, every matching installed package found by the tracker is removed, tracked
        /// or not. Otherwise only the tracked tools are removed. Either way the lists are refreshed
        /// and the file is rewritten afterwards.
        /// </summary>
        public bool UnInstallTools(bool hardCore = false)
        {
            var result = true;
            parent?.WriteMessage(Constants.EMessageType.Info, "albl_UnInstalled_tools_","");

            if (hardCore)
            {
                logWriter.WriteLineLog("HardCore - UnInstallation");
                foreach (var tool in InstalledTools)
                {
                    if (tool.UinstallRecord != null)
                    {
                        var resultItem = UnInstallPackage(tool.UinstallRecord);
                        if (resultItem) logWriter.WriteLineLog(string.Format("{0} was uninstalled successfully", tool));
                        else
                        {
                            logWriter.WriteLineLog(string.Format("{0} uninstallation failed",tool));
                            logWriter.WriteLineLog(string.Format("Error: {0} TSEP manager wasn't able to install package.", tool.TSEPPath?.FullName));
                        }
                        result &= resultItem;
                    }
                }
            } else {
                logWriter.WriteLineLog("UnInstallation");
                foreach (var tool in ToolsToUnInstall) {
                    if (tool.UinstallRecord != null) {
                         var resultItem = UnInstallPackage(tool.UinstallRecord);
                        if (resultItem) logWriter.WriteLineLog(string.Format("{0} was uninstalled successfully", tool));
                        else {
                            logWriter.WriteLineLog(string.Format("{0} uninstallation failed", tool));
                            logWriter.WriteLineLog(string.Format("Error: {0} TSEP manager wasn't able to install package.", tool.TSEPPath?.FullName));
                        }
                        result &= resultItem;
                    }
                }
            }
            allInstaledTseps.UpdatePackageRecordsForAllTeklaVersions();
            UpDateRecords();

            InstalledTools.Sort();
            ToolsToUnInstall.Sort();
            File.WriteAllText(installedFileInfo.FullName,
                JsonConvert.SerializeObject(ToolsToUnInstall, jsonSerializerSettings));

            return result;
        }

        /// <summary>
        /// Only packages whose manufacturer is "Rentalin" and whose descriptive name contains this
        /// version are kept.
        /// </summary>
        protected void UpDateRecords(){
            // InstalledTools is rebuilt from scratch from the current tracker records.
            InstalledTools.Clear();
            InstalledTools.AddRange(
                allInstaledTseps.PackageRecords
                    .Where(tool => tool.Manufacturer == "Rentalin" && tool.DescriptiveName.Contains(CurrentTekla.TeklaVersion))
                    .Select(x => new ToolData(x)));

            // Each tracked entry is replaced by the fresh entry with the same name, which gives
            // deserialized entries their uninstall record. An entry with no installed match
            // becomes null and is removed next. For example, tracked [A, B] with only A installed
            // ends as [A].
            for (var ii = ToolsToUnInstall.Count-1; ii >-1; ii--)
                ToolsToUnInstall[ii] = InstalledTools.Find(x => x.Name == ToolsToUnInstall[ii].Name);

            ToolsToUnInstall.RemoveAll(x => x==null);
        }
    }
}
