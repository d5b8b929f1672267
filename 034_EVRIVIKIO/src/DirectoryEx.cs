namespace EVRIVIK.IO
{
    #region Using Directives

    using System;
    using System.IO;

    #endregion

    /// <summary>
    /// This class should contain "Missing parts" or "Combine functions" that 
    /// are used to combine some features in the System.IO.{File,Directory,Path}
    /// to make them work easier when used together.
    /// </summary>
    public static class DirectoryEx
    {
        #region constants

        /// <summary>
        /// Use this if you don't want to bound the number
        /// of maximum duplicated files.
        /// </summary>
        private static int IGNORE_IT = -1;

        #endregion

        #region CreateUniqueDirectoryByAddingNumberIfNeeded

        /// <summary>
        /// Creates unique directory having the following pattern: "dirName_num" where num is an integer.
        /// This method gives a maximum sequence so that it won't go on an infinite loop.
        /// </summary>
        /// <param name="dirFullName">full dir name with path</param>
        /// <returns>the new directory</returns>
        public static DirectoryInfo CreateUniqueDirectoryByAddingNumberIfNeeded(string dirFullName)
        {
            string strSeparator = "_"; // default separator
            // -1 removes the upper bound, so candidates are tried until one does not exist.
            int maxNumOfDup = IGNORE_IT;

            return CreateUniqueDirectoryByAddingNumberIfNeeded(dirFullName, strSeparator, maxNumOfDup);
        }

        /// <summary>
        /// Creates unique directory having the following pattern: "dirName_num" where num is an integer.
        /// </summary>
        /// <param name="dirFullName">full dir name with path</param>
        /// <param name="separator">default separator for separating the dir and the number</param>
        /// <returns>the new directory</returns>
        public static DirectoryInfo CreateUniqueDirectoryByAddingNumberIfNeeded(string dirFullName, string separator)
        {
            int maxNumOfDup = IGNORE_IT;
            return CreateUniqueDirectoryByAddingNumberIfNeeded(dirFullName, separator, maxNumOfDup);
        }

        /// <summary>
        /// Creates unique directory having the following pattern: "dirName_num" where num is an integer.
        /// This method gives a maximum sequence so that it won't go on an infinite loop.
        /// </summary>
        /// <param name="dirFullName">full dir name with path</param>
        /// <param name="separator">default separator for separating the dir and the number</param>
        /// <param name="MAX_NUMBER_OF_DUPLICATES">the maximum number of duplicates that you can tolerate
        /// otherwise this method might go into an infinite loop when the disk is full</param>
        /// <returns>the new directory</returns>
        public static DirectoryInfo CreateUniqueDirectoryByAddingNumberIfNeeded(string dirFullName,
            string separator, int MAX_NUMBER_OF_DUPLICATES)
        {
            // if the original file doesn't exist then 
            // return as is
            string newDirName = dirFullName;

            // Numbering starts at 0, so "out" is followed by "out_0", then "out_1".
            int iDuplicateCount = 0;
            DirectoryInfo dirRet = null;
            /*
             * Go to infinity. A time when it might be invalid is when you create a
             * new file each time a directory has "ABCXYZ_{anyInt}.ext"
             */
            do
            {
                if (Directory.Exists(dirFullName))
                {
                    // The number is appended to the original name held in newDirName, so suffixes
                    // do not pile up as "out_0_1".
                    dirFullName = string.Format("{0}{1}{2}", newDirName,
                        separator, iDuplicateCount);

                    iDuplicateCount++;
                }
                else
                {
                    // Creating the directory here, unlike the file variant, makes the name belong
                    // to this call once it returns.
                    dirRet = Directory.CreateDirectory(dirFullName);
                }
            } while (dirRet == null && (iDuplicateCount <= MAX_NUMBER_OF_DUPLICATES
                || MAX_NUMBER_OF_DUPLICATES == IGNORE_IT));

            // Null is returned when the bound runs out before a free name is found.
            return dirRet;
        }

        /// <summary>
        /// Create recursively. Note: there's a problem 
        /// to use Directory.CreateDirectory, when the
        /// parent directory isn't exist (in NAS), check for the parent recursively
        /// before calling Directory.CreateDirectory()
        /// </summary>
        /// <param name="dirInfo">directory to be recursed</param>
        public static void CreateRecursively(this DirectoryInfo dirInfo)
        {
            // The current Version of .NET 1.0 API does not support the creation of directories 
            // that don't exist (not sure about 2.0). The .NET 1.0 API supports creation of a directory 
            // in an existing base directory, but does a full stop when you try to create a directory 
            // that is deeper down the tree without each level being created.
            if (dirInfo.Parent != null) 
                CreateRecursively(dirInfo.Parent);

            // The parents are created first by the recursion, root first, so each Create only adds
            // one level under an existing folder.
            if (dirInfo.Exists == false)
                dirInfo.Create();
        }

        #endregion
    }
}
