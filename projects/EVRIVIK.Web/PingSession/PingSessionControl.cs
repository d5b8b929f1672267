using System;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using EVRIVIK.Common;

namespace EVRIVIK.Web.PingSession
{
    [ToolboxData("<{0}:PingSessionControl runat=server></{0}:PingSessionControl>")]
    public class PingSessionControl : WebControl, ICallbackEventHandler
    {
        protected override void OnInit(EventArgs e)
        {
            // Set before base.OnInit. IsPingSession compares __CALLBACKID to this exact ID, so
            // both must change together.
            ID = "__EVRIVIK_PINGSESSION";

            base.OnInit(e);

            // only register our scripts once
            if(BasePage.IsHTMLReload(Page) == true)
            {
                Scripts.EVRIVIKClientGlobal.EnableEVRIVIKGlobals(Page);
                Page.ClientScript.RegisterClientScriptResource(typeof(PingSessionControl), typeof(PingSessionControl).Namespace + ".PingSessionClient.js");

                // since this ping invocation is done via the EVRIVIK.PingSession instance, we don't need to
                // pass a context param - just make sure to override all params passed by the script
                string kscriptPingSessionInvocation = Page.ClientScript.GetCallbackEventReference(this, "arg", "EVRIVIK.PingSession._callbackReturn", "", "EVRIVIK.PingSession._callbackError", true);
                string strScript = string.Format(@"
EVRIVIK.PingSession._call = function(arg, context) 
{{ 
    {0}; 
}}
                ", kscriptPingSessionInvocation);
                Page.ClientScript.RegisterStartupScript(GetType(), "PingSessionInvocation", strScript, true);
                strScript = string.Format("EVRIVIK.PingSession.New({0}); ", 
                    ((Page.Session.Timeout * 60 * 1000) / 3));  // request ping at 3 times the rate that the session will expire
                Page.ClientScript.RegisterStartupScript(GetType(), "PingSessionInstance", strScript, true);
            }
        }


        /// <summary>
        /// Renders nothing; the control exists only for its scripts and callback.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
        }


        public static bool IsPingSession
        {
            get
            {
                // need this to detect ping session timeout errors

                StringValue strCallbackID = HttpContext.Current.Request.Params["__CALLBACKID"].AssistedStringValue();
                StringValue strCallbackParam = HttpContext.Current.Request.Params["__CALLBACKPARAM"].AssistedStringValue();

                // True only for a callback aimed at this control's ID whose parameter is the text
                // "EVRIVIK.PingSession". Reads HttpContext.Current, so it needs a live request.
                return (strCallbackID.TextValue == "__EVRIVIK_PINGSESSION" && strCallbackParam.TextValue == "EVRIVIK.PingSession");
            }
        }

        /// <summary>
        /// Every ping gets "OK". Reaching the page through a callback is what refreshes the
        /// session, so RaiseCallbackEvent does nothing.
        /// </summary>
        public string GetCallbackResult()
        {
            return "OK";
        }

        public void RaiseCallbackEvent(string eventArgument)
        {
        }
    }
}
