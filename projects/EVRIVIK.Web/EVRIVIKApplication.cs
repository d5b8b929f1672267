/*
 * Resolves ASP.NET application and session state for the current thread and layers keyed,
 * thread-safe "extended" state containers on top of them. When HttpContext.Current is unavailable,
 * it falls back to copies of the HttpContext and session cached in thread slots. The Application
 * and Session getters share one static lock, s_SessionAccessLock. EnterSessionEnd and
 * EnterApplicationEnd hold that lock for the life of the returned object and substitute the states
 * passed in, so code running in Session_End can still reach state. An extended session lives
 * either inside the HttpSessionState under a reserved key, when the session module is active, or
 * in an in-memory dictionary keyed by session ID. Page state is a container of per-page PageState
 * objects under another reserved key, and every location can be enumerated for dumping or size
 * measurement.
 */
using System; 
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using EVRIVIK.Containers;
using System.Web.UI;
using EVRIVIK.Instrumentation;
using System.Text;
using System.IO;
using EVRIVIK.Common;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;

namespace EVRIVIK.Web
{
  public class EVRIVIKApplication
  {

    /// <summary>
    /// One process-wide instance, held by the singleton; ToString dumps only the extended
    /// application entries.
    /// </summary>
    public class ApplicationState : ThreadSafeStateWithOwnership<string>
    {
      public static ApplicationState Current { get { return EVRIVIKApplication.ExtendedApplication; } }
      public override string ToString()
      {
        return EVRIVIKApplication.Dump(StateLocation.ExtendedApplicationState);
      }
    }

    //****************** SESSION STATE ********************
    public class SessionState : ThreadSafeStateWithOwnership<string>
    {
      /// <summary>
      /// Resolves through ExtendedSession, so the instance comes either from the HttpSessionState
      /// or from the in-memory dictionary keyed by session ID.
      /// </summary>
      public static SessionState Current { get { return EVRIVIKApplication.ExtendedSession; } }

      public override string ToString()
      {
        // The flags are combined with OR (8 | 16 = 24), so the dump covers both extended session
        // entries and page state.
        return EVRIVIKApplication.Dump(StateLocation.ExtendedSessionState | StateLocation.PageState);
      }
    }
    //*************************************************

    public class ApplicationSessionEnd : IDisposable
    {
      /// <summary>
      /// Acquires the shared lock, which is released only in Dispose, so the object must be
      /// disposed on the same thread, typically in a using block. Monitor is reentrant, so the
      /// Session and Application getters still work on this thread while other threads block.
      /// </summary>
      public ApplicationSessionEnd(HttpApplicationState appState, HttpSessionState sessionState)
      {
        System.Threading.Monitor.Enter(EVRIVIKApplication.s_SessionAccessLock); 
        EVRIVIKApplication.s_SessionEndApplicationState = appState;
        EVRIVIKApplication.s_SessionEndSessionState = sessionState;
      }
      /// <summary>
      /// Exits the session end.
      /// </summary>
      public void Dispose()
      {
        // Null when entered through EnterApplicationEnd, in which case only the overrides are
        // cleared and the lock released.
        if (EVRIVIKApplication.s_SessionEndSessionState != null)
        {
          // Removes and disposes the dictionary-held extended session for this ID first, then
          // disposes the one stored inside the HttpSessionState.
          EVRIVIKApplication.Instance.EndSession(EVRIVIKApplication.s_SessionEndSessionState.SessionID);
          //close extended session, if it exists
          var xsc = EVRIVIKApplication.s_SessionEndSessionState[EVRIVIKApplication.EXTENDED_SESSION] as IDisposable;
          if (xsc != null)
            xsc.Dispose();
          EVRIVIKApplication.s_SessionEndSessionState.Remove(EVRIVIKApplication.EXTENDED_SESSION);

          //close page states
          var psd = EVRIVIKApplication.s_SessionEndSessionState[EVRIVIKApplication.PAGE_STATE] as IDisposable;
          if (psd != null)
            psd.Dispose();
          //no need to remove pagestate, since session is dead now
        }


        // The overrides are cleared before the lock is released, so the next thread to take the
        // lock never sees these states.
        EVRIVIKApplication.s_SessionEndApplicationState = null;
        EVRIVIKApplication.s_SessionEndSessionState = null;
        System.Threading.Monitor.Exit(EVRIVIKApplication.s_SessionAccessLock);
      }

    }

    /// <summary>
    /// Thread-slot keys under which InstrumentContext caches the request's context and session.
    /// </summary>
    internal const string TLS_HTTP_CONTEXT = "__$$EVRIVIK_HTTP_CONTEXT$$__";
    internal const string TLS_HTTP_SESSION = "__$$EVRIVIK_HTTP_SESSION$$__";

    /// <summary>
    /// Reserved HttpSessionState keys; EnumerateSessionState hides them from the plain session
    /// listing.
    /// </summary>
    internal const string EXTENDED_SESSION = "__$$EVRIVIK_EXTENDED_SESSION$$__";
    internal const string PAGE_STATE = "__$$EVRIVIK_EXTENDED_SESSION_PAGE_STATE$$__";

    private static EVRIVIKApplication s_Application;
    /// <summary>
    /// Set to true by EVRIVIKSessionModule.Init; until then, UseExtendedSession reports false.
    /// </summary>
    internal static bool s_HttpModuleIsUsed = false;

    

    /// <summary>
    /// Creates the singleton once per app domain; its private constructor installs the context
    /// provider.
    /// </summary>
    static EVRIVIKApplication()
    {
      s_Application = new EVRIVIKApplication();
    }

    private ApplicationState m_Application = new ApplicationState();

    private Dictionary<string, SessionState> m_Sessions = new Dictionary<string, SessionState>();

    private EVRIVIKApplication()
    {
      // Routes ContextInstrumentation's context lookups through the Context property, so they also
      // get the thread-slot fallback.
      ContextInstrumentation.s_CtxProvider = new ContextProvider();
      //cache webassembly path synchronously
      ContextInstrumentation.s_CtxProvider.GetWebAssembly();
    }

    private class ContextProvider : HttpContextProvider
    {
      public override HttpContext GetContext()
      {
        return EVRIVIKApplication.Context;
      }
    }



    public static EVRIVIKApplication Instance
    {
      get { return s_Application; }
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void InstrumentContext()
    {
      // Caches the context so later code on this thread can still find it when HttpContext.Current
      // is null.
      ThreadInstrumentation.Instance.SetSlotData(TLS_HTTP_CONTEXT, HttpContext.Current);

      // Any exception here is swallowed, leaving the session slot with whatever value it already
      // held.
      try
      {
        ThreadInstrumentation.Instance.SetSlotData(TLS_HTTP_SESSION, HttpContext.Current.Session);
      }
      catch { }

      ContextInstrumentation.s_CtxProvider.GetWebAssembly();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void ClearInstrumentedContext()
    {
      // Called at EndRequest so that a reused thread does not carry this request's context or
      // session into the next request.
      ThreadInstrumentation.Instance.ClearSlotData(TLS_HTTP_CONTEXT);
      ThreadInstrumentation.Instance.ClearSlotData(TLS_HTTP_SESSION);
    }


    /// <summary>
    ///  Gets the current HttpContext
    /// </summary>
    /// <returns>The HttpContext for the Request for which the application domain was created. If no HttpContext is available, this method returns null.</returns>
    public static HttpContext Context
    {
      get
      {
        HttpContext result = null;
        // An exception from HttpContext.Current is treated the same as having no context.
        try
        {
          result = HttpContext.Current;
        }
        catch { }


        // Falls back to the context cached by InstrumentContext, or returns null if none was
        // cached.
        if (result == null)
        {
          var data = ThreadInstrumentation.Instance.GetSlotData(TLS_HTTP_CONTEXT);
          if (data != null)
            return data as HttpContext;
          return null;
        }
        return result;
      }
    }


    /// <summary>
    /// Defaults to true but takes effect only after the session module has set s_HttpModuleIsUsed.
    /// </summary>
    internal static bool s_UseExtendedSession = true;
    /// <summary>
    /// These two fields are non-null only while an ApplicationSessionEnd object is alive; they take
    /// precedence over the live context.
    /// </summary>
    private static HttpApplicationState s_SessionEndApplicationState;
    private static HttpSessionState s_SessionEndSessionState;
    private static object s_SessionAccessLock = new object();


    /// <summary>
    ///  Gets the HttpApplicationState
    /// </summary>
    /// <remarks>If the HttpContext or HttpApplicationState is not available, an error is thrown</remarks>
    public static HttpApplicationState Application
    {
      get
      {
        lock (s_SessionAccessLock)
        {
          if (s_SessionEndApplicationState != null)
            return s_SessionEndApplicationState;
          var ctx = Context;
          if (ctx != null && ctx.Application != null)
            return ctx.Application;
          throw new HttpException("Application state is not accessible.  If this is during Session_End, use EnterSessionEnd method in your global.asax");
        }

      }
    }


    /// <summary>
    ///  Gets whether the application state lock is locked
    /// </summary>
    /// <remarks>Withoutany delay</remarks>
    public static bool IsLocked
    {
      // Monitor.TryEnter succeeds for a thread that already owns the lock, so this returns false
      // to the owning thread, for example inside a session-end block.
      get
      {
        // Takes the lock briefly when it is free and releases it again before returning false.
        if (System.Threading.Monitor.TryEnter(s_SessionAccessLock, 0))
        {
          System.Threading.Monitor.Exit(s_SessionAccessLock);
          return false;
        }
        return true;
      }
    }




    /// <summary>
    ///  The HTTPSessionState or null, if not available
    /// </summary>
    /// <remarks>Not locked</remarks>
    public static HttpSessionState UnsafeSession
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        // Takes no lock and does not consult HttpContext; it returns only what InstrumentContext
        // cached, or null.
        return ThreadInstrumentation.Instance.GetSlotData(TLS_HTTP_SESSION) as HttpSessionState;
      }
    }


    /// <summary>
    ///  Gets the HttpSessionState
    /// </summary>
    /// <remarks>if the HttpContext or HttpSessionSTate are not avalable, an error is thrown</remarks>
    public static HttpSessionState Session
    {
      get
      {
        lock (s_SessionAccessLock)
        {
          if (s_SessionEndSessionState != null)
            return s_SessionEndSessionState;

          var ctx = Context;
          if (ctx != null)
          {
            // ctx.Session can be null early in the pipeline; in that case the copy cached by
            // InstrumentContext is used instead.
            if (ctx.Session != null)
              return ctx.Session;

            // we cached the session in tls when a new HTTP request arrives
            var objCachedSession = ThreadInstrumentation.Instance.GetSlotData(TLS_HTTP_SESSION);
            if (objCachedSession != null)
              return objCachedSession as HttpSessionState;
          }
          throw new HttpException("Session state is not accessible.  If this is during Session_End, use EnterSessionEnd method in your global.asax");
        }

      }

    }


    /// <summary>
    ///  Gets whether the session state is currently available
    /// </summary>
    public static bool SessionAvailable
    {
      get
      {
        try
        {
          // Any exception from Session, including its HttpException, is reported as false.
          var sess = Session;
          return sess != null;
        }
        catch
        {
          return false;
        }
      }
    }

    /// <summary>
    ///  Begins the Application End.  This will enter the locks and provide storage of the application state available at the beginning of application end as the Application provider
    /// </summary>
    public static ApplicationSessionEnd EnterApplicationEnd(HttpApplicationState appState)
    {
      // The session is null, so Dispose skips session cleanup and only restores the fields and
      // releases the lock.
      return new ApplicationSessionEnd(appState, null);
    }

    public static ApplicationSessionEnd EnterSessionEnd(HttpApplicationState appState, HttpSessionState sessionState)
    {
      return new ApplicationSessionEnd(appState, sessionState);
    }


    /// <summary>
    ///  Gets the extended application state
    /// </summary>
    public static ApplicationState ExtendedApplication
    {
      get { return Instance.m_Application; }
    }


    /// <summary>
    ///  Gets whether the extended session should be utilized during regular execution
    /// </summary>
    /// <remarks>The EVRIVIKSessionModule can be used to override HttpState.IsReadOnly implementation and be able to be threaded</remarks>
    public static bool UseExtendedSession
    {
      // Always false unless EVRIVIKSessionModule has run Init, whatever value was set.
      get
      {
        if (!s_HttpModuleIsUsed)
          return false;//the Session module is NOT utilized, return false
        return s_UseExtendedSession;
      }
      set { s_UseExtendedSession = value; }
    }


    /// <summary>
    ///  Returns TRUE if extended session is utilized or if it was globally enabled
    /// </summary>
    public static bool IsExtendedSessionUtilized
    {
      get
      {
        try
        {
          // Returns true when the module-based extended session is active or when the dictionary
          // already holds an entry for the current session ID. Any failure, such as an unreachable
          // session, yields false.
          if (UseExtendedSession)
            return true;

          return Instance.HasSessionBegun(EVRIVIKApplication.Session.SessionID);
        }
        catch
        {
          return false;
        }
      }
    }

    /// <summary>
    ///  Gets the current extended session.  If the EVRIVIKSessionState is enabled (and it should be always when utilizing this class), the base Session is never used
    /// </summary>
    public static SessionState ExtendedSession
    {
      get
      {
        // Throws HttpException if no session can be reached.
        var sess = Session;
        //allow switching of of no module is loaded, mostly used in silverlight apps, or explicitly through the extendesession setting
        if (UseExtendedSession)
        {
          // With the module active, the extended session is stored in the HttpSessionState itself.
          // Otherwise the indexer looks it up in the dictionary and creates it on first access.
          return AttachExtendedSession(sess);
        }
        return Instance[sess.SessionID];
      }
    }

    internal static SessionState AttachExtendedSession(HttpSessionState session)
    {
      lock (s_SessionAccessLock)
      {
        // Runs under the shared lock, so concurrent callers for the same session receive the same
        // instance.
        var obj = session[EXTENDED_SESSION];

        if (obj != null)
        {
          // Any other object found under the reserved key raises an error instead of being
          // overwritten.
          if (obj is SessionState)
            return obj as SessionState;
          else
            throw new HttpException("Session variable '" + EXTENDED_SESSION + "' is reserved for extended session state.");

        }
        var es = new SessionState();
        session[EXTENDED_SESSION] = es;
        return es;
      }
    }

    public SessionState this[string id]
    {
      get { return GetSession(id); }
    }

    public SessionState BeginSession()
    {
      // Reads HttpContext.Current directly rather than Context, so it needs a live request that
      // has session state.
      return BeginSession(HttpContext.Current.Session.SessionID);
    }

    public SessionState BeginSession(string sessionId)
    {
      // Idempotent: a second call with the same ID returns the existing instance.
      lock (m_Sessions)
      {
        if (!m_Sessions.ContainsKey(sessionId))
        {
          m_Sessions.Add(sessionId, new SessionState());
        }

        return m_Sessions[sessionId];
      }
    }

    /// <summary>
    /// Passing dispose = false drops the entry without disposing it; removing an unknown ID does
    /// nothing.
    /// </summary>
    public void EndSession(string sessionId, bool dispose = true)
    {
      lock (m_Sessions)
      {
        if (dispose && m_Sessions.ContainsKey(sessionId))
        {
          var sess = m_Sessions[sessionId];
          if (sess != null)
          {
            sess.Dispose();
          }
        }
        m_Sessions.Remove(sessionId);
      }
    }

    public SessionState GetSession(string sessionId)
    {
      // The nested BeginSession call re-enters the same monitor, which is allowed. A stored null
      // value is also replaced by a new session.
      lock (m_Sessions)
      {
        SessionState sess = null;
        m_Sessions.TryGetValue(sessionId, out sess);
        if (sess == null)
          sess = BeginSession(sessionId);
        return sess;
      }
    }

    public bool HasSessionBegun(string sessionId)
    {
      lock (m_Sessions)
      {
        SessionState sess = null;
        // Reports presence only and never creates an entry, unlike GetSession.
        return m_Sessions.TryGetValue(sessionId, out sess);
      }
    }


    public delegate void EnumerateObjectHandler(StateLocation location, string key, object obj);

    /// <summary>
    /// Bit flags: All = 31, ApplicationScope = 3 (1 + 2), SessionScope = 28 (4 + 8 + 16).
    /// </summary>
    [FlagsAttribute()]
    public enum StateLocation
    {
      ApplicationState = 1,
      ExtendedApplicationState = 2,
      SessionState = 4,
      ExtendedSessionState = 8,
      PageState = 16,
      All = ApplicationState + ExtendedApplicationState + SessionState + ExtendedSessionState + PageState,
      ApplicationScope = ApplicationState + ExtendedApplicationState,
      SessionScope = SessionState + ExtendedSessionState + PageState
    }

    /// <summary>
    /// Visits the locations in a fixed order. An exception in one location, including one thrown by
    /// the handler, ends that location silently and moves on to the next.
    /// </summary>
    public static void EnumerateSessionState(StateLocation locationsToCount, EnumerateObjectHandler handler)
    {
      if ((locationsToCount & StateLocation.ApplicationState) == StateLocation.ApplicationState)
      {
        try
        {
          var app = EVRIVIKApplication.Application;
          if (app != null)
          {
            var keys = app.AllKeys;
            foreach (var key in keys)
            {
              handler.Invoke(StateLocation.ApplicationState, key, app[key]);
            }
          }
        }
        catch { }
      }
      if ((locationsToCount & StateLocation.ExtendedApplicationState) == StateLocation.ExtendedApplicationState)
      {
        try
        {
          var app = EVRIVIKApplication.ExtendedApplication;
          if (app != null)
          {
            var keys = app.Keys;
            foreach (var key in keys)
            {
              handler.Invoke(StateLocation.ExtendedApplicationState, key, app[key]);
            }
          }
        }
        catch { }
      }


      if ((locationsToCount & StateLocation.SessionState) == StateLocation.SessionState)
      {
        try
        {
          var sess = EVRIVIKApplication.Session;
          if (sess != null)
          {
            var keys = sess.Keys;
            foreach (string key in keys)
            {
              // The reserved keys are skipped here because their contents are reported under the
              // extended and page locations.
              if (key != EVRIVIKApplication.EXTENDED_SESSION && key != EVRIVIKApplication.PAGE_STATE)
              {
                handler.Invoke(StateLocation.SessionState, key, sess[key]);
              }
            }
          }
        }
        catch { }
      }

      // Evaluated even when neither the extended-session flag nor the page flag is set, and
      // ExtendedSession creates an extended session if none exists, so any enumeration can create
      // one.
      try
      {
        var sess = EVRIVIKApplication.ExtendedSession;
        if (sess != null)
        {
          if ((locationsToCount & StateLocation.ExtendedSessionState) == StateLocation.ExtendedSessionState)
          {
            var keys = sess.Keys;
            foreach (var key in keys)
            {
              if (key != EVRIVIKApplication.PAGE_STATE)
              {
                handler.Invoke(StateLocation.ExtendedSessionState, key, sess[key]);
              }
            }
          }
          if ((locationsToCount & StateLocation.PageState) == StateLocation.PageState)
          {
            // Page entries are reported under a composite key "pageID|entryKey", for example
            // "Shop.Cart|Shop.Filter".
            var psc = PageStateContainer.Current;
            foreach (var key in psc.Keys)
            {
              var val = psc[key];
              foreach (var key2 in val.Keys)
              {
                var fullKey = key + "|" + key2;
                handler.Invoke(StateLocation.PageState, fullKey, val[key2]);
              }
            }

          }
        }
      }
      catch { }
    }

    public static string Dump(StateLocation locationsToDump)
    {
      StringBuilder sb = new StringBuilder();
      Dump(locationsToDump, sb);
      return sb.ToString();
    }

    public static void Dump(StateLocation locationsToDump, StringBuilder sb)
    {
      sb.AppendLine();
      // Emits one line per entry in the form "ExtendedSessionState / key:value", with "null"
      // written for null values.
      EnumerateSessionState(locationsToDump, (StateLocation loc, string key, object obj) => sb.Append(loc).Append(" / ").Append(key).Append(":").AppendLine(obj == null ? "null" : obj.ToString()));
    }

    /// <summary>
    /// Serializes every enumerated value with BinaryFormatter into one shared stream and returns
    /// the total byte count. Keys are not counted, and values that throw during serialization are
    /// ignored by _CollectDump.
    /// </summary>
    public static long MeasureFootprint(StateLocation locationsToCount)
    {
      using (var ms = new MemoryStream())
      {
        BinaryFormatter b = new BinaryFormatter();

        EnumerateSessionState(locationsToCount, (loc, key, obj) => _CollectDump(ms, b, obj));
        return ms.Length;
      }
    }

    private static void _CollectDump(MemoryStream ms, BinaryFormatter b, object obj)
    {
      try
      {
        b.Serialize(ms, obj);
      }
      catch
      {

      }
    }


    /// <summary>
    /// Entries are keyed by the type's full name, so a page can hold one value per type.
    /// </summary>
    public class PageState : ThreadSafeStateWithOwnership<string>
    {
      public void Set<T>(T obj)
      {
        this[typeof(T).FullName] = obj;
      }

      /// <summary>
      /// The removal is in a finally block, so the entry is dropped even if the cast throws.
      /// </summary>
      public T GetOnce<T>()
      {
        try
        {
          return (T)this[typeof(T).FullName];
        }
        finally
        {
          this.Remove(typeof(T).FullName);
        }
      }

      public T Get<T>()
      {
        return (T)this[typeof(T).FullName];
      }


      /// <summary>
      /// A missing value, or a stored value equal to default(T), triggers the factory; for example,
      /// a stored int 0 causes defltFunc to run. The result is always written back.
      /// </summary>
      public T Get<T>(Func<T> defltFunc)
      {
        var stored = this[typeof(T).FullName];
        var devlt = stored == null ? default(T) : (T)stored;
        if (object.Equals(default(T), devlt))
        {
          devlt = defltFunc();
        }
        Set<T>(devlt);
        return devlt;
      }
    }

    public class PageStateContainer : ThreadSafeStateWithOwnership<string>
    {
      private PageStateContainer() { }

      public PageState this[Page page]
      {
        get
        {
          return this[TruePageType(page)];
        }
        set
        {
          this[TruePageType(page)] = value;
        }
      }

      /// <summary>
      /// The key uses the base class of the runtime page type; for a compiled .aspx page, that base
      /// is the code-behind class.
      /// </summary>
      private static Type TruePageType(Page page)
      {
        var tpPage = page.GetType();

        return tpPage.BaseType;
      }
      public PageState this[Type pageType]
      {
        get
        {
          return this[pageType.FullName];
        }
        set
        {
          this[pageType.FullName] = value;
        }
      }
      public PageState this[string pageID]
      {
        get
        {
          // Under the container lock, a missing entry is created and stored through the private
          // setter, so this getter never returns null.
          using (var l = LockContainer())
          {
            var ps = base[pageID] as PageState;
            if (ps == null)
            {
              ps = new PageState();
              this[pageID] = ps;
            }
            return ps;
          }
        }
        private set
        {
          base[pageID] = value;
        }
      }


      private static string s_Lock = "ExternalLock";
      public static PageStateContainer Current
      {
        get
        {
          lock (s_Lock)
          {
            PageStateContainer psc;
            // With extended sessions in use, the extended session's container is preferred, and
            // the one stored directly in HttpSessionState is used as a fallback.
            if (EVRIVIKApplication.IsExtendedSessionUtilized)
            {
              psc = EVRIVIKApplication.ExtendedSession[PAGE_STATE] as PageStateContainer;
              if (psc == null)
                psc = EVRIVIKApplication.Session[PAGE_STATE] as PageStateContainer;
            }
            else
            {
              psc = EVRIVIKApplication.Session[PAGE_STATE] as PageStateContainer;
            }
            // Created on first access and stored through the private setter, which chooses the
            // same location by re-checking IsExtendedSessionUtilized.
            if (psc == null)
            {
              psc = new PageStateContainer();
              Current = psc;
            }
            return psc;
          }
        }
        private set
        {
          if (EVRIVIKApplication.IsExtendedSessionUtilized)
          {
            EVRIVIKApplication.ExtendedSession[PAGE_STATE] = value;
          }
          else
          {
            EVRIVIKApplication.Session[PAGE_STATE] = value;
          }
        }
      }

      public static void Reset()
      {
        // The old container is disposed before its replacement is stored, and then a full garbage
        // collection is forced.
        PageStateContainer.Current.Dispose();
        PageStateContainer.Current = new PageStateContainer();
        GC.Collect();
      }

      public void Reset(Page page)
      {
        Reset(TruePageType(page));
      }

      public void Reset(Type tpPage)
      {
        Reset(tpPage.FullName);
      }

      public void Reset(string pageID)
      {
        // Drops only this page's state; the other pages' entries stay.
        Remove(pageID);
        GC.Collect();
      }
      public void ResetBut(Page page)
      {
        ResetBut(TruePageType(page));
      }

      public void ResetBut(Type tpPage)
      {
        ResetBut(tpPage.FullName);
      }

      public void ResetBut(string pageID)
      {
        // Each of the Reset and ResetBut variants ends by forcing a full garbage collection.
        RemoveBut(pageID);
        GC.Collect();
      }
    }
  }
}
