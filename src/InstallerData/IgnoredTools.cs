using System.Collections.Generic;

namespace ZendaTix.InstallerData
{
    /// <summary>
    /// The names of the tools that the server blocks, written as ToolData names them.
    /// </summary>
    public class IgnoredTools
    {
        public List<string> Tools { get; set; } = new List<string>();

        /// <summary>
        /// False for a blocked tool, true for any other.
        /// </summary>
        public bool Filter(ToolData tool)
        {
            return !Tools.Contains(tool.Name);
        }
    }
}
