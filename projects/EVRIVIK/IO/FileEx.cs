using System.IO;

namespace EVRIVIK.IO
{
  public static class FileEx
  {
    private static int IGNORE_IT = -1;

    /// <summary>
    /// Generates unique file name, will automatically add a number to the file name to avoid duplicates
    /// </summary>
    /// <param name="fileFullName">
    /// Full file name to check if it already exists. 
    /// It will automatically add a number to the file name to avoid duplicates
    /// </param>
    /// <returns>
    /// Full name of the unique file
    /// </returns>
    public static string GetUniqueFileNameByAddingNumberIfNeeded(string fileFullName)
    {
      string separator = "_";
      // -1 means no limit on the number of tried suffixes.
      int MAX_NUMBER_OF_DUPLICATES = IGNORE_IT;
      return GetUniqueFileNameByAddingNumberIfNeeded(fileFullName, separator, MAX_NUMBER_OF_DUPLICATES);
    }

    /// <summary>
    /// Generates unique file name, will automatically add a number to the file name to avoid duplicates
    /// </summary>
    /// <param name="fileFullName">
    /// Full file name to check if it already exists. 
    /// It will automatically add a number to the file name to avoid duplicates
    /// </param>
    /// <param name="separator">Used as a separator between filename and number when file name duplicates are found</param>
    /// <returns>
    /// Full name of the unique file
    /// </returns>
    public static string GetUniqueFileNameByAddingNumberIfNeeded(string fileFullName, string separator)
    {
      int MAX_NUMBER_OF_DUPLICATES = IGNORE_IT;
      return GetUniqueFileNameByAddingNumberIfNeeded(fileFullName, separator, MAX_NUMBER_OF_DUPLICATES);
    }

    /// <summary>
    /// Generates unique file name, will automatically add a number to the file name to avoid duplicates
    /// </summary>
    /// <param name="fileFullName">
    /// Full file name to check if it already exists. 
    /// It will automatically add a number to the file name to avoid duplicates
    /// </param>
    /// <param name="MAX_NUMBER_OF_DUPLICATES">
    /// When the file name duplicates are found, numbers will be added to create unique file names.
    /// This parameter sets the MAX number that will be added to the file name
    /// </param>
    /// <returns>
    /// Full name of the unique file
    /// </returns>
    public static string GetUniqueFileNameByAddingNumberIfNeeded(string fileFullName, int MAX_NUMBER_OF_DUPLICATES)
    {
      string separator = "_";
      return GetUniqueFileNameByAddingNumberIfNeeded(fileFullName, separator, MAX_NUMBER_OF_DUPLICATES);
    }

    /// <summary>
    /// Generates unique file name, will automatically add a number to the file name to avoid duplicates
    /// </summary>
    /// <param name="fileFullName">
    /// Full file name to check if it already exists. 
    /// It will automatically add a number to the file name to avoid duplicates
    /// </param>
    /// <param name="MAX_NUMBER_OF_DUPLICATES">
    /// When the file name duplicates are found, numbers will be added to create unique file names.
    /// This parameter sets the MAX number that will be added to the file name
    /// </param>
    /// <param name="separator">Used as a separator between filename and number when file name duplicates are found</param>
    /// <returns>
    /// Full name of the unique file
    /// </returns>
    public static string GetUniqueFileNameByAddingNumberIfNeeded(string fileFullName, string separator, int MAX_NUMBER_OF_DUPLICATES)
    {
      string oldName = fileFullName;

      // Suffixes are built from the original name each time, so "a.txt" is tried as "a_0.txt",
      // "a_1.txt" and so on, not "a_0_1.txt".
      string fileNameWithoutExtension = Path.ChangeExtension(oldName, null);
      string extension = Path.GetExtension(oldName);

      bool bFileDoesntExist = false;
      int counter = 0;
      do
      {
        // The existence check and a later file creation are separate steps, so another process may
        // take the name in between.
        if (File.Exists(fileFullName))
        {
          string newFileName = string.Format("{0}{1}{2}{3}",
                                              fileNameWithoutExtension,
                                              separator,
                                              counter,
                                              extension);

          fileFullName = newFileName;
          counter++;
        }
        else
        {
          bFileDoesntExist = true;
        }
      } while (!bFileDoesntExist && (counter <= MAX_NUMBER_OF_DUPLICATES || MAX_NUMBER_OF_DUPLICATES == IGNORE_IT));

      if (!bFileDoesntExist && File.Exists(fileFullName))
      {
        throw new IOException("No unique file name found within the given number of duplicates.");
      }

      return fileFullName;
    }
  }
}
