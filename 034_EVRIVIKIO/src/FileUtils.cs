namespace EVRIVIK.IO
{
    #region Using Directives
    using System;
    using System.IO;
    using EVRIVIK.Common;
    using EVRIVIK.Instrumentation;

    #endregion

    /// <summary>
    /// File Utils
    /// </summary>
    public static class FileUtils
    {
        #region static

        /// <summary>
        /// Gets Normalized FullName from system.io.fileinfo
        /// </summary>
        /// <param name="file">System.io.fileinfo object</param>
        /// <returns>normalized path+file</returns>
        public static string NormalizedPath(this FileInfo file)
        {
            // FullName has already made the path absolute, so the rooted shortcut in NormalizePath
            // always applies and the text is returned unchanged.
            return FileUtils.NormalizePath(file.FullName);
        }

        /// <summary>
        /// This method will take in the given file and normalize the path. For example,
        /// the given file might be specified as "/abc/.\../file.txt" which in practicality
        /// points to "/file.txt", but the CLR won't see this. Here's another example, the given
        /// file might be "/full/path/to/pdfs/dir/xyz.pdf" which in actuality may live in
        /// "A folder" and this parameter might have been the symbolic path. This method
        /// will normalize these weird paths and return the full path using FileInfo.FullName.
        /// </summary>
        /// <param name="strFileName">the file name to normalize</param>
        /// <returns>normalized path of the file</returns>
        public static string NormalizePath(string strFileName)
        {
            // A rooted path is returned as given, so "/abc/.\../file.txt" keeps its dots and is
            // not collapsed; only relative paths get resolved.
            if (Path.IsPathRooted(strFileName))
                return strFileName;

            string currentDir = string.Empty;

            /*
             * First get the current directory
             */
            if (AppDomain.CurrentDomain.SetupInformation != null)
            {
                // PrivateBinPath may hold several folders separated by semicolons, relative to
                // the application folder; the first one is used.
                currentDir = AppDomain.CurrentDomain.SetupInformation.PrivateBinPath;
                if (currentDir.IsNotEmpty())
                    currentDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, currentDir.Split(';')[0]);
            }
            if (currentDir.IsNullOrEmpty())
            {
                // BaseDirectory is used when no private bin path is set, so relative names resolve
                // against the application folder and not the process working directory.
                currentDir = AppDomain.CurrentDomain.BaseDirectory;
            }

            /*
             * Now combine
             */
            strFileName = Path.Combine(currentDir, strFileName);

            /*
             * Now use FileInfo to retrieve the full name
             */
            FileInfo x = new FileInfo(strFileName);

            /*
             * Done
             */
            return x.FullName;
        }

        /// <summary>
        /// Gets the default root location which is an absolute path
        /// </summary>
        public static string DefaultRootLocation
        {
            get
            {
                // "." resolves to the application folder itself, so the result is absolute and may
                // keep a trailing separator.
                return NormalizePath(".");
            }
        }

        /// <summary>
        /// Copy file
        /// </summary>
        /// <param name="strSrcFile">Source URL</param>
        /// <param name="strDstFile">Destination URL</param>
        /// <param name="bOverwrite">Overrite when exist if true</param>
        public static void CopyFile(string strSrcFile, string strDstFile, bool bOverwrite)
        {
            BinaryIO.CopyFile(strSrcFile, strDstFile, bOverwrite);
        }

        /// <summary>
        /// Copy file
        /// </summary>
        /// <param name="strSrcFile">Source URL</param>
        /// <param name="strDstFile">Destination URL</param>
        public static void CopyFile(string strSrcFile, string strDstFile)
        {
            BinaryIO.CopyFile(strSrcFile, strDstFile);
        }

        /// <summary>
        /// Wait for the file available
        /// </summary>
        /// <param name="strFile">File URL</param>
        /// <returns>True if the file is available within the timeout</returns>
        public static bool WaitFileAvailable(string strFile)
        {
            // A timeout of -1 is passed on to ConditionLoop.Wait as given; how it treats a
            // negative value decides whether this call can wait forever.
            return WaitFileAvailable(strFile, -1);
        }

        /// <summary>
        /// Wait for the file available
        /// </summary>
        /// <param name="strFile">File URL</param>
        /// <param name="timeout">Timeout in milliseconds</param>
        /// <returns>True if the file is available within the timeout</returns>
        public static bool WaitFileAvailable(string strFile, int timeout)
        {
            return ConditionLoop.Wait(new ConditionLoop.EvaluateParameter(IsFileAvailable),
                strFile, timeout);
        }

        /// <summary>
        /// Detect the specific file exists or not, Check if the file is opened by someone. 
        /// If the file is opened then it indicates that the file is not exists. 
        /// More specific the file might be exists 
        /// but opened by sonmeone then this methodw will return used by someone.
        /// </summary>
        /// <param name="file">File URL</param>
        /// <returns>True if the file exists and no one opens it</returns>
        public static bool IsFileAvailable(object file)
        {
            try
            {
                string str = file as string;

                // FileShare.None makes the open fail while any other handle is open on the file,
                // and FileMode.Open makes it fail when the file is missing, so both cases return
                // false.
                using (FileStream fs = new FileStream(
                    str, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    fs.Close();
                }
                return true;
            }
            catch
            {
            }
            // Every exception, including a null or non-string argument, lands here as "not
            // available".
            return false;
        }

        #endregion
    }
}
