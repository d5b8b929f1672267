/*
 * Puts two hidden, transparent full-page overlays on the page and registers the client script that
 * drives them, passing it the shared ID prefix.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace EVRIVIK.Web.WaitCursor
{
    [ToolboxData("<{0}:WaitCursorControl runat=server></{0}:WaitCursorControl>")]
    public class WaitCursorControl : WebControl
    {
        private const string kID = "_EVRIVIK_WaitCursor_";

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // only register our scripts once
            if(BasePage.IsHTMLReload(Page) == true)
            {
                Scripts.EVRIVIKClientGlobal.EnableEVRIVIKGlobals(Page);
                Page.ClientScript.RegisterClientScriptResource(typeof(WaitCursorControl), typeof(WaitCursorControl).Namespace + ".WaitCursorClient.js");

                // The client instance gets kID, the same prefix Render puts on both div IDs, so
                // the two must stay in step.
                string strScript = string.Format("EVRIVIK.WaitCursor.New('{0}'); ", kID);
                Page.ClientScript.RegisterStartupScript(GetType(), "WaitCursorInstance", strScript, true);
            }
        }


        protected override void Render(HtmlTextWriter writer)
        {
            // The main div (z-index 9000, wait cursor) sits above the scrollable one (8900,
            // default cursor); both start with display:none and opacity 0.
            string strScript = string.Format(@"
<div id='{0}div_iframe' style='overflow:scroll;position:absolute;margin:0px 0px 0px 0px;top:0px;left:0px;width:100%;height:100%;background-color:white;opacity:0;filter:alpha(opacity=0);cursor:default;display:none;z-index:8900;'>&nbsp;</div>
<div id='{0}div_main' style='position:absolute;margin:0px 0px 0px 0px;top:0px;left:0px;width:100%;height:100%;background-color:white;opacity:0;filter:alpha(opacity=0);cursor:wait;display:none;z-index:9000;'>&nbsp;</div>
", kID);

            writer.Write(strScript);
        }

    }

}
