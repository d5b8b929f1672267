namespace EVRIVIK.IO
{
    #region Using Directives

    using System.IO;

    #endregion

    /// <summary>
    /// This class should contain "Missing parts" or "Combine functions" that 
    /// are used to combine some features in the System.IO.{File,Directory,Path}
    /// to make them work easier when used together.
    /// </summary>
    public static class FileEx
    {
        #region constants

        /// <summary>
        /// Use this if you don't want to bound the number
        /// of maximum duplicated files.
        /// </summary>
        private static int IGNORE_IT = -1;

        #endregion

        #region CreateUniqueFilesByAddingNumberIfNeeded

        /// <summary>
        /// Creates unique files having the following pattern: "filename_num" where num is an integer.
        /// 
        /// It keeps creating files by incrementing the number until a unique file is created.
        /// This method gives a maximum sequence so that it won't go on an infinite loop.
        /// </summary>
        /// <param name="fileName">full file name which might exists</param>
        /// <returns>a valid file which is new file (Zero size) or null if none has found</returns>
        public static string GetUniqueFileNameByAddingNumberIfNeeded(string fileFullName)
        {

            string separator = "_"; // default separator
            // -1 removes the upper bound, so the loop runs until an unused name turns up.
            int MAX_NUMBER_OF_DUPLICATES = IGNORE_IT;

            return GetUniqueFileNameByAddingNumberIfNeeded(fileFullName, separator, MAX_NUMBER_OF_DUPLICATES);
        }

        /// <summary>
        /// Creates unique files having the following pattern: "filename_num" where num is an integer.
        /// 
        /// It keeps creating files by incrementing the number until a unique file is created.
        /// </summary>
        /// <param name="fileName">full file name</param>
        /// <param name="separator">the separator you want to use</param>
        public static string GetUniqueFileNameByAddingNumberIfNeeded(string fileFullName,
            string separator)
        {
            int MAX_NUMBER_OF_DUPLICATES = IGNORE_IT;

            return GetUniqueFileNameByAddingNumberIfNeeded(fileFullName, separator, MAX_NUMBER_OF_DUPLICATES);
        }

        /// <summary>
        /// Creates unique files having the following pattern: "filename_num" where num is an integer.
        /// 
        /// It keeps creating files by incrementing the number until a unique file is created.
        /// This method gives a maximum sequence so that it won't go on an infinite loop.
        /// </summary>
        /// <param name="fileName">full file name which might exists</param>
        /// <returns>a valid file which is new file (Zero size) or null if none has found</returns>
        public static string GetUniqueFileNameByAddingNumberIfNeeded(string fileFullName,
            int MAX_NUMBER_OF_DUPLICATES)
        {
            string separator = "_"; // default separator

            return GetUniqueFileNameByAddingNumberIfNeeded(fileFullName, separator, MAX_NUMBER_OF_DUPLICATES);
        }

        /// <summary>
        /// Creates unique files having the following pattern: "filename_num" where num is an integer.
        /// 
        /// It keeps creating files by incrementing the number until a unique file is created.
        /// </summary>
        /// <param name="fileName">full file name</param>
        /// <param name="separator">the separator you want to use</param>
        /// <param name="MAX_NUMBER_OF_DUPLICATES">the maximum number of duplicates that you can tolerate
        /// otherwise this method might go into an infinite loop when the disk is full</param>
        /// <returns>the new file path</returns>
        public static string GetUniqueFileNameByAddingNumberIfNeeded(string fileFullName,
            string separator, int MAX_NUMBER_OF_DUPLICATES)
        {
            // if the original file doesn't exist then 
            // return as is
            string aNewFileName = fileFullName;
            // The base and extension come from the original name once, so each candidate is
            // "name_0.ext", "name_1.ext" and so on, never "name_0_1.ext".
            string baseFileName = Path.ChangeExtension(aNewFileName, null);
            string fileExt = Path.GetExtension(aNewFileName);

            bool bIsUnique = false;
            int iDuplicateCount = 0;

            /*
             * Go to infinity. A time when it might be invalid is when you create a
             * new file each time a directory has "ABCXYZ_{anyInt}.ext"
             */
            do
            {
                // This only checks for existence and creates nothing, so another process can take
                // the same name before the caller uses it.
                if (File.Exists(fileFullName))
                {
                    // Numbering starts at 0: for "a.txt" the first candidate is "a_0.txt".
                    fileFullName = string.Format("{0}{1}{2}{3}", baseFileName,
                        separator, iDuplicateCount, fileExt);

                    iDuplicateCount++;
                }
                else
                {
                    /* the given file is unique, return it */
                    bIsUnique = true;
                }
            } while (bIsUnique == false &&
                (iDuplicateCount <= MAX_NUMBER_OF_DUPLICATES || MAX_NUMBER_OF_DUPLICATES == IGNORE_IT));

            // With a bound, null is returned when the last candidate built still exists; with a
            // bound of 0, only "name_0.ext" is tried.
            if (bIsUnique == false && File.Exists(fileFullName))
            {
                return null;
            }

            return fileFullName;
        }

        #endregion
    }
}
