using System.IO;

namespace EVRIVIK.IO
{
  public static class DirectoryEx
  {
    /// <summary>
    /// -1 means no limit on the number of tried suffixes.
    /// </summary>
    private static int IGNORE_IT = -1;

    /// <summary>
    /// Creates a unique directory, will automatically add a number to the directory name to avoid duplicates
    /// </summary>
    /// <param name="dirFullName">
    /// Full directory name to check if it already exists.
    /// It will automatically add a number to the directory name to avoid duplicates
    /// </param>
    /// <returns>
    /// The newly created directory, or null if not
    /// </returns>
    public static DirectoryInfo CreateUniqueDirectoryByAddingNumberIfNeeded(string dirFullName)
    {
      string separator = "_";
      int MAX_NUMBER_OF_DUPLICATES = IGNORE_IT;
      return CreateUniqueDirectoryByAddingNumberIfNeeded(dirFullName, separator, MAX_NUMBER_OF_DUPLICATES);
    }

    /// <summary>
    /// Creates a unique directory, will automatically add a number to the directory name to avoid duplicates
    /// </summary>
    /// <param name="dirFullName">
    /// Full directory name to check if it already exists.
    /// It will automatically add a number to the directory name to avoid duplicates
    /// </param>
    /// <param name="separator">Used as a separator between directory name and number when directory name duplicates are found</param>
    /// <returns>
    /// The newly created directory, or null if not
    /// </returns>
    public static DirectoryInfo CreateUniqueDirectoryByAddingNumberIfNeeded(string dirFullName, string separator)
    {
      int MAX_NUMBER_OF_DUPLICATES = IGNORE_IT;
      return CreateUniqueDirectoryByAddingNumberIfNeeded(dirFullName, separator, MAX_NUMBER_OF_DUPLICATES);
    }

    /// <summary>
    /// Creates a unique directory, will automatically add a number to the directory name to avoid duplicates
    /// </summary>
    /// <param name="dirFullName">
    /// Full directory name to check if it already exists.
    /// It will automatically add a number to the directory name to avoid duplicates
    /// </param>
    /// <param name="separator">Used as a separator between directory name and number when directory name duplicates are found</param>
    /// <param name="MAX_NUMBER_OF_DUPLICATES">
    /// When the directory name duplicates are found, numbers will be added to create unique directory names.
    /// This parameter sets the MAX number that will be added to the directory name
    /// </param>
    /// <returns>
    /// The newly created directory, or null if not
    /// </returns>
    public static DirectoryInfo CreateUniqueDirectoryByAddingNumberIfNeeded(string dirFullName, string separator, int MAX_NUMBER_OF_DUPLICATES)
    {
      string dirOldName = dirFullName;

      int counter = 0;
      DirectoryInfo result = null;
      do
      {
        if (Directory.Exists(dirFullName))
        {
          // The number is appended to the full original name, giving "dir_0", "dir_1" and so on.
          dirFullName = string.Format("{0}{1}{2}", dirOldName, separator, counter);
          counter++;
        }
        else
        {
          // CreateDirectory does not fail when the directory already exists, so a directory made
          // by another process between the check and this call is returned as if it were new.
          result = Directory.CreateDirectory(dirFullName);
        }
      } while (result == null && (counter <= MAX_NUMBER_OF_DUPLICATES || MAX_NUMBER_OF_DUPLICATES == IGNORE_IT));

      return result;
    }

    public static void CreateRecursively(this DirectoryInfo dirInfo)
    {
      // Parents are handled first, from the root downwards, so each Create finds its parent
      // already present.
      if (dirInfo.Parent != null)
        CreateRecursively(dirInfo.Parent);

      if (!dirInfo.Exists)
        dirInfo.Create();
    }

    static public void EnsurePath(string path)
    {
      DirectoryInfo dirInfo = new DirectoryInfo(path);
      CreateRecursively(dirInfo);
    }

  }
}
