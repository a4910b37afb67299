/*
 * Describes the online source that supplies tool data, the ignored-tool list and downloads, and
 * sets an ErrorCode that the installer reads after each call.
 */
using System.Collections.Generic;
using ZendaTix.InstallerData;

namespace ZendaTix.OnlineClient
{
    public interface IOnlineClient
    {
        ErrorCode ErrorCode { get; set; }

        List<ToolData> DownloadTools(List<ToolData> installedTools, IgnoredTools ignoredTools);

        IgnoredTools GetIgnoreTools();

        List<ToolData> GetToolsData();
    }
}
