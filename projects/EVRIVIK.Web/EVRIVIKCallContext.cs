/*
 * Holds a per-request context object in HttpContext.Items under a fixed key, so each object lasts
 * for a single request. The generic subclass creates T on first access through its parameterless
 * constructor, runs InitCall and caches the instance; the base CurrentCall only reads and returns
 * null if nothing was created.
 */
using System;
using System.Web;
using EVRIVIK.Common;

namespace EVRIVIK.Web
{
  public class EVRIVIKCallContext
  {
    public static EVRIVIKCallContext CurrentCall
    {
      get
      {
        var ctx = EVRIVIKApplication.Context;
        if (ctx == null)
          return null;
        // Returns null if the stored object is not an EVRIVIKCallContext.
        return ctx.Items["_$$EVRIVIK_CALL_CTX$$_"] as EVRIVIKCallContext;
      }
    }

    protected virtual void InitCall()
    {
       
    }

    public HttpContext Call
    {
      get
      {
        return EVRIVIKApplication.Context;
      }
    }

    public RequestAssistant Request
    {
      get
      {
        return Call.Request.AssistedRequest();
      }
    }

    public static string CurrentIdentity
    {
      get
      {
        var cc = CurrentCall;
        if (cc == null)
          return "";
        return cc.Identity;
      }
    }

    public string Identity
    {
      get
      {
        var ctx = Call;
        if (ctx == null)
          return "";
        // Returns an empty string when there is no context, user or identity; otherwise the user
        // name as given.
        if (ctx.User == null || ctx.User.Identity == null)
          return "";
        var nm = ctx.User.Identity.Name;
        return nm;
      }
    }
  }
  public class EVRIVIKCallContext<T> : EVRIVIKCallContext where T:EVRIVIKCallContext<T>
  {
    public static T Current
    {
      get
      {
        var ctx = EVRIVIKApplication.Context;
        if (ctx == null)
          return null;
        var result = ctx.Items["_$$EVRIVIK_CALL_CTX$$_"] as T;
        if (result == null)
        {
          // Requires a public parameterless constructor. InitCall runs before the instance is
          // stored, so InitCall must not read Current.
          result = (T)Activator.CreateInstance(typeof(T));
          result.InitCall();
          ctx.Items["_$$EVRIVIK_CALL_CTX$$_"] = result;
        }
        return result;
      }
    }

    public static T Attach()
    {
      return Current;
    }
  }
}
