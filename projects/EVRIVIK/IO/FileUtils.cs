using EVRIVIK.Common;
using EVRIVIK.Configuration;
using EVRIVIK.Instrumentation;
using System;
using System.IO;

namespace EVRIVIK.IO
{
  /// <summary>
  /// Provides with manner to handle files and paths
  /// </summary>
  public static class FileUtils
  {
    #region nested type

    public class RootOptions
    {
      public bool IgnorePrivateBinPath
      {
        get;
        set;
      } = false;
      public bool IgnoreBaseDirectory
      {
        get;
        set;
      } = false;
      public bool PrioritizePrivateBinPath
      {
        get;
        set;
      } = true;
      public bool ConsiderCurrentDirectory
      {
        get;
        set;
      } = true;
    }

    #endregion

    #region Static fields

    static private RootOptions s_DefaultOptions;

    #endregion

    #region Static constructor

    static FileUtils()
    {
      s_DefaultOptions = StandardOptions;

      // An empty or missing setting keeps the standard options; a name that matches no public
      // static property is ignored.
      string sDefaultRootOptionsProperty = (string) ConfigurationFactory.Value("SCTIO", "FileUtils", "RootOptions");
      if (sDefaultRootOptionsProperty.IsNotEmpty())
      {
        Type t = typeof(FileUtils);
        var property = t.GetProperty(sDefaultRootOptionsProperty, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        if (property != null)
        {
          // The "as" cast yields null if the named property is not a RootOptions, and
          // NormalizePath would then fail on every relative path.
          s_DefaultOptions = property.GetValue(null, null) as RootOptions;
        }
      }
    }
    #endregion

    #region Static properties

    /// <summary>
    /// get standard root options (use private bin path if available, otherwise the base directory)
    /// </summary>
    static public RootOptions StandardOptions
    {
      // Each access returns a new instance, so callers may change the result without affecting
      // other callers.
      get { return new RootOptions(); }
    }

    /// <summary>
    /// use current directory for searching relative paths
    /// </summary>
    static public RootOptions FromCurrentDirectory
    {
      get { return new RootOptions { IgnoreBaseDirectory = true, IgnorePrivateBinPath = true }; }
    }

    /// <summary>
    /// Use base directory instead of private bin path (config : appdir/app.config)
    /// </summary>
    static public RootOptions UseDomainDirectory
    {
      get { return new RootOptions { PrioritizePrivateBinPath = false }; }
    }

    /// <summary>
    /// Replaces the options used whenever a caller passes null; the change affects every later call
    /// in the process.
    /// </summary>
    static public RootOptions ExecutionDefaultRootOptions
    {
      get 
      { 
        return s_DefaultOptions; 
      }
      set
      {
        s_DefaultOptions = value;
      }
    }
    #endregion

    #region extension methods
    static public string NormalizedPath(this System.IO.FileInfo file, string rootBase = null, RootOptions options = null)
    {
      return FileUtils.NormalizePath(file.FullName, rootBase, options);
    }
    #endregion

    /// <summary>
    /// Converts a relative path (starting with .or..) into an absolute path.
    /// Full path names are returned unchanged.
    /// </summary>
    static public string NormalizePath(string strFileName, string rootBase = null, RootOptions options = null)
    {
      // Rooted paths skip option handling entirely, so rootBase and options have no effect on
      // them.
      if (Path.IsPathRooted(strFileName))
        return strFileName;

      // A non-empty rootBase wins over every option; the options only pick a root when rootBase is
      // null or empty.
      options = options ?? s_DefaultOptions;

      string sRootDirectory = rootBase;
      if(sRootDirectory.IsNullOrEmpty())
      {
        var setup = AppDomain.CurrentDomain;

        string sPrivateBinPath = (!options.IgnorePrivateBinPath) ? setup.SetupInformation?.PrivateBinPath : "";
        string sBaseDirectory = !options.IgnoreBaseDirectory ? setup.BaseDirectory : "";

        //NOTE: internally in the function Assembly.Load(), the assembly load is done first from the base directory, and then from the private bin path.
        //This means private bin path is un-necessarily searched if the required assembly is available in the base directory. This is a wasteful operation.
        //Hence private bin path should be searched first.

        //http://msdn.microsoft.com/en-us/library/y3ybw5a9%28v=VS.100%29.aspx
        //Name of the directory under the application base directory that contains private assemblies. The private bin path is a semicolon (;) delimited list of directory names.
        //The name is a subdirectory path relative to the directory specified by the ApplicationBase property, for example, myappfold.If the value is null, this property is equal to the ApplicationBase property.
        //For executable files only; that is, applications with file name extensions such as .exe, this is the name of the directory to search for probing .dll files. 

        if (sPrivateBinPath.IsNotEmpty() && sBaseDirectory.IsNotEmpty())
        {
          sRootDirectory =  options.PrioritizePrivateBinPath ? Path.Combine(sBaseDirectory, sPrivateBinPath.Split(';')[0]) : sBaseDirectory;
        }
        else
        if (sBaseDirectory.IsNotEmpty())
        {
          sRootDirectory = sBaseDirectory;
        }
        else
        if (sPrivateBinPath.IsNotEmpty())
        {
          sRootDirectory = sPrivateBinPath.Split(';')[0];
        }
      }

      // If both folders are ignored or empty, the root stays null or empty and the path resolves
      // against the current directory, which is how FromCurrentDirectory works.
      strFileName = Path.Combine(sRootDirectory ?? "", strFileName);
      // FileInfo collapses "." and ".." segments, so "..\x" under "C:\app\" becomes "C:\x".
      var normalizedPath = new FileInfo(strFileName);
      return normalizedPath.FullName;
    }

    /// <summary>
    /// default root loc for calling entity. derives from AppDomain
    /// </summary>
    static public string DefaultRootLocation
    {
      get
      {
        return RootLocation();
      }
    }

    static public string RootLocation(RootOptions basedOnOptions = null)
    {
      basedOnOptions = basedOnOptions ?? s_DefaultOptions;
      // "." resolved against the chosen root yields the root folder itself as a full path.
      return NormalizePath(".", null, basedOnOptions);
    }

    /// <summary>
    /// copy file from src to dst
    /// </summary>
    static public void CopyFile(string strSrcFile, string strDstFile, bool bOverwrite)
    {
      BinaryIO.CopyFile(strSrcFile, strDstFile, bOverwrite);
    }

    /// <summary>
    /// copy file from src to dst (REM: overwrite=false)
    /// </summary>
    static public void CopyFile(string strSrcFile, string strDstFile)
    {
      BinaryIO.CopyFile(strSrcFile, strDstFile);
    }

    /// <summary>
    /// wait until file in use becomes available for access
    /// </summary>
    static public bool WaitFileAvailable(string strFile)
    {
      // A timeout of -1 is passed on to ConditionLoop.Wait.
      return WaitFileAvailable(strFile, -1);
    }
    static public bool WaitFileAvailable(string strFile, int timeout)
    {
      return ConditionLoop.Wait(IsFileAvailable, strFile, timeout);
    }

    /// <summary>
    /// is the file available (not in use)
    /// REM: nonexistent file returns false
    /// </summary>
    static public bool IsFileAvailable(object file)
    {
      // Any failure, including a missing file, a null argument or a non-string argument, returns
      // false.
      try
      {
        var sFileName = file as string;
        // FileShare.None makes the open fail while any other handle is open on the file.
        using (FileStream stream = new FileStream(sFileName, FileMode.Open, FileAccess.Read, FileShare.None))
        {
          stream.Close();
        }
        return true;
      }
      catch
      {
        return false;
      }
    }
  }
}
