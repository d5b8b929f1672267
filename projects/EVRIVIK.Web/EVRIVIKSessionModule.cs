/*
 * An HTTP module that marks the session module as in use, which enables the extended session. It
 * refreshes the thread-slot context at BeginRequest, AcquireRequestState and
 * PostAcquireRequestState, and clears it at EndRequest. Init hooks the first SessionStateModule's
 * Start event, so a new ASP.NET session gets an extended session attached right away; Dispose
 * unhooks it.
 */
using System;
using System.Web.SessionState;
using System.Web;

namespace EVRIVIK.Web
{
  public class EVRIVIKSessionModule : IHttpModule
  {

    HttpApplication m_App = null;
    public void Dispose()
    {
      if (m_App != null)
      {
        if (m_StateModule != null)
        {
          m_StateModule.Start -= StateModule_Start;
          m_StateModule = null;
        }
        m_App = null;
      }
    }

    public void Init(System.Web.HttpApplication context)
    {
      m_App = context;
      // This static flag is never reset here, so it stays set for the app domain once any module
      // instance initializes.
      EVRIVIKApplication.s_HttpModuleIsUsed = true;

      m_App.BeginRequest += App_BeginRequest;
      m_App.AcquireRequestState += App_AcquireRequestState;
      m_App.PostAcquireRequestState += App_PostAcquireRequestState;
      m_App.EndRequest += App_EndRequest;

      //the session state module HAS to run after this module ...
      SessionStateModule m = null;
      // Only the first SessionStateModule found is hooked.
      foreach (string name in m_App.Modules)
      {
        //we only support one state module in the WEB project, neither ADONET nor custom are supported
        var nm = m_App.Modules[name];
        m = nm as SessionStateModule;
        if (m != null)
          break;
      }
      if (m != null)
      {
        m.Start += StateModule_Start;
        m_StateModule = m;
      }
    }

   

    void App_AcquireRequestState(object sender, EventArgs e)
    {
      EVRIVIKApplication.InstrumentContext();
    }

    void App_PostAcquireRequestState(object sender, EventArgs e)
    {
      // The session is normally available only after it has been acquired, so this pass caches the
      // session that the BeginRequest pass could not.
      EVRIVIKApplication.InstrumentContext();
    }

    void App_BeginRequest(object sender, EventArgs e)
    {
      EVRIVIKApplication.InstrumentContext();
    }

    void App_EndRequest(object sender, EventArgs e)
    {
      EVRIVIKApplication.ClearInstrumentedContext();
    }

    private SessionStateModule m_StateModule;
    void StateModule_Start(object sender, EventArgs e)
    {
      //reset the extended session if this is an extended session
      if (EVRIVIKApplication.UseExtendedSession)
        EVRIVIKApplication.AttachExtendedSession(m_App.Session);
    }
  }
}
