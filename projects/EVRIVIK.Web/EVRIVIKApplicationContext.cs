using EVRIVIK.Instrumentation;
using System;
using EVRIVIK.Common;
using EVRIVIK.Configuration;
using System.Web;
using EVRIVIK.Containers;

namespace EVRIVIK.Web
{
  /// <summary>
  ///     Application context provides base classes and utilities for the developer to work with the EVRIVIK.Web environment
  /// </summary>
  /// <remarks>The application context should map loosely to the HttpApplication class</remarks>
  public class EVRIVIKApplicationContext<T> : Singleton<T>
    where T : EVRIVIKApplicationContext<T>, IRefCounted
  {
    /// <summary>
    /// Each context instance adds a usage count that ExecuteDispose removes again.
    /// </summary>
    protected EVRIVIKApplicationContext()
    {
      General.AddUsage();
    }

    protected override void ExecuteDispose()
    {
      General.RemoveUsage();
      // Usage is released before base disposal runs.
      base.ExecuteDispose();
    }



    /// <summary>
    ///  Gets the HttpApplication type for the implementation
    /// </summary>
    public static Type HttpApplication
    {
      get
      {
        // Finds the HttpApplication type from the assembly of T, so T must live in the web
        // project's assembly.
        return GeneralTools.HttpApplication(typeof(T).Assembly);
      }
    }

    /// <summary>
    ///  Gets the root namspace associated with the current implementation
    /// </summary>
    public static string RootNamespace
    {
      get { return EVRIVIKApplicationContext<T>.HttpApplication.Namespace; }
    }


    /// <summary>
    ///  Application state accessor (an extended form of EVRIVIKApplicationState)
    /// </summary>
    public static EVRIVIKApplication.ApplicationState Application
    {
      get { return EVRIVIKApplication.ApplicationState.Current; }
    }

    /// <summary>
    ///  Session state accessor (an extended form of EVRIVIKSessionState)
    /// </summary>
    public static EVRIVIKApplication.SessionState Session
    {
      get { return EVRIVIKApplication.SessionState.Current; }
    }

    /// <summary>
    ///  Called by the EVRIVIKApplicationModule when the application begins - do not use directly
    /// </summary>
    /// <remarks>Initialization of loggers and other various application structures should happen here</remarks>
    public void BeginApplication()
    {
      OnBeginApplication();
    }

    /// <summary>
    ///   Called by the EVRIVIKApplicationModule when the application ends- do not use directly
    /// </summary>
    public void EndApplication()
    {
      OnEndApplication();
    }

    /// <summary>
    ///  Called by the EVRIVIKSessionModule when the session begins - do not use directly
    /// </summary>
    public void BeginSession()
    {
      OnBeginSession();
    }

    /// <summary>
    ///  Called by the EVRIVIKSessionModule when the session ends - do not use directly
    /// </summary>
    public void EndSession()
    {
      OnEndSession();
    }

    /// <summary>
    ///  Override this object to capture the Application Begin event - called by the application module
    /// </summary>
    protected virtual void OnBeginApplication()
    {
    }

    /// <summary>
    ///  Override this object to capture the Application End event - called by the application module
    /// </summary>
    protected virtual void OnEndApplication()
    {
    }

    /// <summary>
    ///  Override this object to capture the Session Begin event - called by the session module
    /// </summary>
    protected virtual void OnBeginSession()
    {
    }

    /// <summary>
    ///  Override this object to capture the Session End event - called by the session module
    /// </summary>
    protected virtual void OnEndSession()
    {
    }

    /// <summary>
    ///   Application settings system (cached app settings)
    /// </summary>
    public static AppSettings AppSettings
    {
      get { return ConfigurationFactory.AppSettings; }
    }

    /// <summary>
    ///   Is debug mode
    /// </summary>
    public static bool IsDebug
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// The error is stored in the extended session, so it persists across requests of the same
    /// session only.
    /// </summary>
    public static void SetLastError(Exception ex)
    {
      EVRIVIKApplicationContext<T>.Session["_EVRIVIK_CTX_LAST_ERROR_"] = ex;
    }

    public static Exception GetLastError()
    {
      return EVRIVIKApplicationContext<T>.Session["_EVRIVIK_CTX_LAST_ERROR_"] as Exception;
    }

    public static void ClearLastError()
    {
      // Sets the key to null instead of removing it, so it stays present in the state.
      EVRIVIKApplicationContext<T>.Session["_EVRIVIK_CTX_LAST_ERROR_"] = null;
    }
  }
}
