namespace EVRIVIK.IO
{
    #region Using Directives
    using System;
    using System.IO;
    using EVRIVIK.Common;

    #endregion

    /// <summary>
    /// This class should contain "Missing parts" or "Combine functions" that 
    /// are used to combine some features in the System.IO.{File,Directory,Path}
    /// to make them work easier when used together.
    /// </summary>
    public static class PathEx
    {
        #region combine implementation
        // Combine different portions of path together.
        public static string Combine(params string[] paths)
        {
            // An empty array throws IndexOutOfRangeException here, and a null array throws
            // NullReferenceException.
            string combinedPath = paths[0];
            for (int i = 1; i < paths.Length; i++)
            {
                // Path.Combine drops everything before a rooted part, so Combine("a", "/b", "c")
                // gives "/b\c" on Windows.
                combinedPath = Path.Combine(combinedPath, paths[i]);
            }
            return combinedPath;
        }
        #endregion

        /// <summary>
        /// Add the given extension (File if it's empty) to the path,
        /// as follow: path.extension. If the path has trailing slash
        /// then trim the slash.
        /// </summary>
        /// <param name="path">Original path</param>
        /// <param name="extension">Extension to be added to the path</param>
        /// <returns>Paht with the extension</returns>
        public static string AddExtension(string path, string extension)
        {
            // The group takes everything up to the last character that is not a slash; "dir/sub//"
            // becomes "dir/sub". A path made only of slashes, or an empty path, does not match and
            // is left as is.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"^(?<beforeTrailingSlashes>.*[^/\\])[/\\]*$");
            System.Text.RegularExpressions.Match regexMatch = regex.Match(path);

            if (regexMatch.Success)
            {
                path = regexMatch.Groups["beforeTrailingSlashes"].Value;
            }

            if (extension.IsNullOrEmpty())
            {
                extension = "";
            }

            // A leading dot is added only when missing, so "txt" and ".txt" both give "path.txt".
            if (extension.Length > 0 && extension.Substring(0, 1) != ".")
            {
                extension = "." + extension;
            }

            return path + extension;
        }

        public static string GetFileNameFromURL(string path)
        {
            int offset = path.LastIndexOf('/');
            // When there is no '/', LastIndexOf returns -1 and the offset becomes 0, so the whole
            // string is returned.
            return path.SafeSubstring(offset + 1);
        }
    }
}
