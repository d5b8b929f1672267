using System;
using System.IO;
using System.Configuration;
using log4net.Util;
using log4net.Layout;
using log4net.Core;
using EVRIVIK.Logging.Output;
using EVRIVIK.Configuration;
using EVRIVIK.Common;

namespace EVRIVIK.log4netEx
{
    /// <summary>
    /// %RootFolder is added to replace the LoggingBaseDirectory 
    /// passed from EVRIVIK to enable log4net to dynamically change folders
    /// in a multithreaded environment.
    /// It can be overridden by a folder specified with the key
    /// RootFolderKey in ConfigNode or in the appSettings section of the configuration file.
    /// </summary>
    public sealed class RootFolderConverter : PatternConverter
    {
        public string RootFolderKey = "LoggingRoot";

        /// <summary>
        /// The default is the FileWriter root at the time this converter is constructed.
        /// </summary>
        public string RootFolder = FileWriter.RootFolder;
        public ConfigurationNode ConfigNode;

        protected override void Convert(TextWriter writer, object state)
        {
            string res = RootFolder;

            string val = "";
            // An empty RootFolderKey disables both overrides and keeps RootFolder.
            if (RootFolderKey.IsNotEmpty())
            {
                if (ConfigNode != null)
                {
                    // When ConfigNode is set, appSettings is never consulted, even if the node has
                    // no value for the key.
                    val = (string)(ValueAssistant)ConfigNode[RootFolderKey]; // EVRIVIK settings
                }
                else
                {
                    val = ConfigurationManager.AppSettings[RootFolderKey]; // app.config
                }
                if (!val.IsNullOrEmpty())
                    res = val;
            }

            // A relative root is anchored at the folder of the app's configuration file, not the
            // working directory. With config C:\App\app.exe.config and res "..\Logs", the result
            // is C:\Logs.
            if (!Path.IsPathRooted(res))
            {
                string exeFolder = Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                string fullpath = Path.Combine(exeFolder, res);
                DirectoryInfo di = new DirectoryInfo(fullpath); // normalizes paths with relative components such as ..
                res = di.FullName;
            }

            writer.Write(res);
        }
    }
}
