using EVRIVIK.Common;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions; 

namespace EVRIVIK.IO
{
  /// <summary>
  /// Path extensions methods: Combine, AddExtension, RelativePath, GetFileNameFromURL, InjectSuffix
  /// </summary>
  public static class PathEx
  {
    /// <summary>
    /// Combine a set of subpaths sequentially
    /// </summary>
    public static string Combine(params string[] paths)
    {
      // Throws on an empty array; a single element is returned unchanged.
      string path = paths[0];
      for (int index=1; index < paths.Length; index++)
      {
        path = Path.Combine(path, paths[index]);
      }
      return path;
    }

    /// <summary>
    /// Adds an extension to a file name
    /// </summary>
    static public string AddExtension(string path, string extension)
    {
      // Strips trailing slashes so "dir/" with "txt" gives "dir.txt"; a path made only of slashes
      // does not match and is kept as is.
      Regex trailingSep = new Regex(@"^(?<beforeTrailingSlashes>.*[^/\\])[/\\]*$");
      Match match = trailingSep.Match(path);
      if (match.Success)
        path = match.Groups["beforeTrailingSlashes"].Value;
      if (extension.IsNullOrEmpty()) extension = "";
      // A missing leading dot is added, so "txt" and ".txt" give the same result.
      if (extension.Length>0 && extension.Substring(0, 1) != ".") extension = "." + extension;
      return path + extension;
    }

    /// <summary>
    /// Get relative path of an inner path, given a root path
    /// Throws exception if inner path is not relative
    /// </summary>
    static public string RelativePath(string rootPath, string innerPath)
    {
      if (rootPath.IsNullOrEmpty() || innerPath.IsNullOrEmpty())
        throw new ArgumentException("Function expects non-empty path strings");

      // Both paths are made absolute and lose their trailing backslash, so "C:\a\" and "C:\a"
      // compare equal.
      rootPath = FileUtils.NormalizePath(rootPath).TrimEnd('\\');
      innerPath = FileUtils.NormalizePath(innerPath).TrimEnd('\\');
      // The check is a case-insensitive prefix match on whole path segments, so root "C:\ab"
      // does not accept inner "C:\abc\x".
      if (innerPath.ToUpper() == rootPath.ToUpper() || innerPath.ToUpper().StartsWith(rootPath.ToUpper() + "\\"))
      {
        // Equal paths give an empty relative path.
        return innerPath.SafeSubstring(rootPath.Length).TrimStart('\\');
      }
      throw new ArgumentException("Inner path is not relative of a root path");
    }

    /// <summary>
    /// Check if an inner path is relative of a root path
    /// Returns false if not
    /// </summary>
    static public bool IsPathRelative(string rootPath, string innerPath)
    {
      if (rootPath.IsNullOrEmpty() || innerPath.IsNullOrEmpty())
        throw new ArgumentException("Function expects non-empty path strings");

      // Every exception from RelativePath, including path-format errors, becomes false.
      try
      {
        RelativePath(rootPath, innerPath);
        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Extracts a file name from a URL
    /// </summary>
    static public string GetFileNameFromURL(string path)
    {
      // With no '/' the index is -1, so the whole string is returned.
      int point = path.LastIndexOf('/');
      return path.SafeSubstring(point+1);
    }

    /// <summary>
    /// Injects a string suffix to a file name, before the extension (or at end if extension not present)
    /// </summary>
    static public string InjectSuffix(string path, string suffix, char delimiter = '_', bool returnPath=false)
    {
      string pathOnly = Path.GetDirectoryName(path);
      string fileName = Path.GetFileName(path);

      string justFilename = Path.GetFileNameWithoutExtension(fileName);
      string extOnly = Path.GetExtension(fileName);

      //isNotEmpty() condition. Otherwise InjectSuffix(path,string.Empty) return fileName+trailing underscore
      if (suffix.IsNotEmpty() && suffix[0] != delimiter)
      {
        suffix = string.Format("{0}{1}", delimiter, suffix);
      }
      fileName = string.Format("{0}{1}{2}", justFilename, suffix, extOnly);
      if (returnPath)
        fileName = Path.Combine(pathOnly, fileName);
      return fileName;
    }

    /// <summary>
    /// Appends current timestamp to a file name, before the extension (or at end if extension not present)
    /// </summary>
    static public string AppendTimestamp(string path, string dateTimemask = "yyyyMMddHHmmss", bool returnPath = false)
    {
      return AppendTimestamp(path, false, dateTimemask, returnPath);
    }

    static public string AppendTimestamp(string path, bool bUseGuid, string dateTimemask = "yyyyMMddHHmmss", bool returnPath = false)
    {
      var strTimestamp = DateTime.Now.ToString(dateTimemask);
      var suffix = "";
      // Example: "a\b.txt" at 2024-01-02 03:04:05 with the default mask gives
      // "b_20240102030405.txt".
      string result = InjectSuffix(path, strTimestamp, '_', returnPath);
      if (bUseGuid)
      {
        suffix = string.Format(".{0}", Guid.NewGuid().ToString("N"));
        result = InjectSuffix(result, suffix, '_', returnPath);
      }
      return result;
    }

    #region sanitized path
    /// <summary>
    /// Only the keys are used, as a set of invalid characters.
    /// </summary>
    static Dictionary<char, char> s_BadChars;//HashSet<char> is .NET 4.0 only

    static void AccumulateBadChars(char [] chars)
    {
      s_BadChars = s_BadChars ?? new Dictionary<char, char>();
      foreach (char ch in chars)
      {
        s_BadChars[ch] = ch;
      }
    }

    /// <summary>
    /// extension method. Removes invalid chars from the path and replaces them with '_'
    /// null or empty path is returned unchanged
    /// can work with both dir or file name including full path
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    static public string SanitizePath(this string path)
    {
      return SanitizePath(path, '_', true);
    }

    static public string SanitizePath(this string path, char replaceChar)
    {
      return SanitizePath(path, replaceChar, true);
    }

    static public string SanitizePath(this string path, char replaceChar, bool isFilenameOnly)
    {
      if (string.IsNullOrEmpty(path))
        return path;

      // Filled on first use; the separator is included so that a whole file name cannot contain
      // it.
      if (s_BadChars == null)
      {
        AccumulateBadChars(Path.GetInvalidFileNameChars());
        AccumulateBadChars(Path.GetInvalidPathChars());
        AccumulateBadChars(new char[] { Path.DirectorySeparatorChar });
      }

      string root = null;
      // The path root is kept unchanged because its ':' and '\' would otherwise be replaced.
      if (!isFilenameOnly)
      {
        root = Path.GetPathRoot(path);
        path = path.Remove(0, root.Length);
      }

      List<string> tokens = new List<string>();
      if (isFilenameOnly)
      {
        tokens.Add(path);
      }
      else
      {
        // Splitting on the separator keeps it out of each token, so only characters inside each
        // part are replaced.
        tokens.AddRange(path.Split(Path.DirectorySeparatorChar));
      }

      //remove bad chars
      for (int i = 0; i < tokens.Count; i++)
      {
        char[] arr = tokens[i].ToCharArray();
        for (int j = 0; j < arr.Length; j++)
        {
          if (s_BadChars.ContainsKey(arr[j]))
            arr[j] = replaceChar;
        }
        tokens[i] = new string(arr);
      }

      // A null root concatenates as an empty string.
      return root + tokens.Join(Path.DirectorySeparatorChar.ToString());
    }
    #endregion
  }
}
