using System;
using System.IO;

namespace DaltaLio.Support
{
    /// <summary>
    /// The program's support folders (Profiles, Logs) under the user's application data, and the
    /// vendor's online resources.
    /// </summary>
    public static class Folders
    {
        /// <summary>
        /// &lt;application data&gt;/DaltaLio/&lt;name&gt;, created on first use.
        /// </summary>
        public static string GetSupportFolder(string name)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DaltaLio", name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Opens the address with the program the system has for it (the web browser).
        /// </summary>
        public static void LaunchOnlineResource(string url)
        {
            System.Diagnostics.Process.Start(url);
        }
    }
}
