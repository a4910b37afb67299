using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using ZendaTix.InstallerData;
using ZendaTix.UI;

namespace ZendaTix.OnlineClient
{
    /// <summary>
    /// Talks to the vendor's FTP server named by the FtpServer, FtpUser and FtpPassword settings.
    /// A server that can't be reached or refuses sets ErrorCode to ErrorCode.Online.
    /// </summary>
    public class FtpClient : IOnlineClient
    {
        internal static string Server = ConfigurationManager.AppSettings["FtpServer"];
        internal static string User = ConfigurationManager.AppSettings["FtpUser"];
        internal static string Password = ConfigurationManager.AppSettings["FtpPassword"];
        private const string IgnoredToolsFile = "IgnoredTools.json";
        private readonly MainForm parent;

        public FtpClient(MainForm parent)
        {
            this.parent = parent;
        }

        public ErrorCode ErrorCode { get; set; }

        /// <summary>
        /// Downloads into the installer folder, for each name that the ignore list lets through,
        /// the newest version when it is newer than the installed one or none is installed.
        /// </summary>
        public List<ToolData> DownloadTools(List<ToolData> installedTools, IgnoredTools ignoredTools)
        {
            var newTools = GetToolsData().Where(ignoredTools.Filter)
                .GroupBy(tool => tool.Name)
                .Select(versions => versions.OrderByDescending(tool => tool.Version).First())
                .Where(tool => {
                    var installed = installedTools.Find(x => x.Name == tool.Name);
                    return installed == null || installed.Version < tool.Version;
                }).ToList();
            try {
                foreach (var tool in newTools) {
                    using (var response = Request(tool.TSEPPath.Name, WebRequestMethods.Ftp.DownloadFile))
                    using (var target = File.Create(tool.TSEPPath.FullName))
                        response.GetResponseStream().CopyTo(target);
                    parent?.ReportProgress(true);
                }
                return newTools;
            }
            catch (WebException) {
                ErrorCode = ErrorCode.Online;
                return new List<ToolData>();
            }
        }

        public IgnoredTools GetIgnoreTools()
        {
            try {
                using (var response = Request(IgnoredToolsFile, WebRequestMethods.Ftp.DownloadFile))
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return JsonConvert.DeserializeObject<IgnoredTools>(reader.ReadToEnd());
            }
            catch (WebException) {
                ErrorCode = ErrorCode.Online;
                return new IgnoredTools();
            }
        }

        /// <summary>
        /// The server's packages, each with the path in the installer folder that it downloads to.
        /// </summary>
        public List<ToolData> GetToolsData()
        {
            try {
                using (var response = Request(string.Empty, WebRequestMethods.Ftp.ListDirectory))
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd().Split(new[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries)
                        .Where(file => file.EndsWith(".tsep"))
                        .Select(file => new ToolData(Path.Combine(Constants.InstallerFolder, file)))
                        .ToList();
            }
            catch (WebException) {
                ErrorCode = ErrorCode.Online;
                return new List<ToolData>();
            }
        }

        private FtpWebResponse Request(string file, string method)
        {
            var request = (FtpWebRequest)WebRequest.Create(new Uri(new Uri(Server), file));
            request.Method = method;
            request.Credentials = new NetworkCredential(User, Password);
            return (FtpWebResponse)request.GetResponse();
        }
    }
}
