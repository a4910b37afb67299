using System.IO;
using System.Reflection;

namespace ZendaTix
{
    public static class Extensions
    {
        /// <summary>
        /// Writes the program's embedded resource of that name to the path.
        /// </summary>
        public static void SaveResourceToDisk(string resource, string path)
        {
            using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            using (var target = File.Create(path))
                source.CopyTo(target);
        }
    }
}
