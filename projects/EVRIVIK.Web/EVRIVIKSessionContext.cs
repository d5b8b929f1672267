/*
 * Stores a per-session context object in the extended session under a fixed key. Init disposes any
 * existing context, creates a new T through its parameterless constructor, runs InitSession with
 * the caller's argument and stores the result. Until Init is called, Current is null and
 * IsSessionValid is false.
 */
using EVRIVIK.Instrumentation;
using System;
using EVRIVIK.Common;
using EVRIVIK.Configuration;
using EVRIVIK.Containers;
namespace EVRIVIK.Web
{
  public class EVRIVIKSessionContext: IDisposable
  {
    public static EVRIVIKApplication.SessionState Session
    {
      get
      {
        return EVRIVIKApplication.SessionState.Current;
      }
    }

    public static EVRIVIKSessionContext CurrentSessionContext
    {
      get
      {
        return Session["_$$EVRIVIK_SESSION_CTX$$_"] as EVRIVIKSessionContext;
      }
    }

    public EVRIVIKSessionContext()
    {
       
    }

    public void Dispose()
    {
      ExecuteDispose();
    }

    protected virtual void InitSession(object obj)
    {
       
    }

    protected virtual void ExecuteDispose()
    {
       
    }

    public static bool IsSessionValid
    {
      get
      {
        var sctx = CurrentSessionContext;
        return sctx != null && sctx.IsValid;
      }
    }

    public virtual bool IsValid { get { return true; }
    }
  }

  public class EVRIVIKSessionContext<T> : EVRIVIKSessionContext where T : EVRIVIKSessionContext<T>
  {
    public static T Current
    {
      get { return Session["_$$EVRIVIK_SESSION_CTX$$_"] as T; }
      private set { Session["_$$EVRIVIK_SESSION_CTX$$_"] = value; }
    }

    public static void Init(object obj)
    {
      // Each read of Current re-resolves the extended session, and a stored object that is not a T
      // reads as null, which skips the dispose.
      if (Current != null)
      {
        Current.Dispose();
        Current = null;
      }

      var ctx = (T)Activator.CreateInstance(typeof(T));
      ctx.InitSession(obj);
      Current = ctx;
    }
  }
}
