/*
 * Collects the client's time-zone offset and browser size through three hidden form fields and
 * reads them back from the request. On full reloads, OnInit registers the embedded client script
 * and a startup call that creates the client object with the field prefix. Render writes the
 * hidden inputs, named from that same prefix. GetClientInfo can then be called with any request
 * and substitutes defaults for blank fields.
 */
using System;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using EVRIVIK.Common;

namespace EVRIVIK.Web.ClientInfoEx
{
    /// <summary>
    /// ClientInfoEx captures the client's time zone offset and browser dimensions for derived pages.
    /// </summary>
    [ToolboxData("<{0}:ClientInfoExControl runat=server></{0}:ClientInfoExControl>")]
    public class ClientInfoExControl : WebControl
    {
        #region Properties

        private static string FieldPrefix { get { return "_EVRIVIK_ClientInfo_"; } }
        public ClientInfoEx ClientInfo { get { return GetClientInfo(Page.Request); } }

        #endregion

        #region Server Callbacks (Control Render Post-Deserialization Handlers)

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (BasePage.IsHTMLReload(Page))
            {
                Scripts.EVRIVIKClientGlobal.EnableEVRIVIKGlobals(Page); Scripts.EVRIVIKClientGlobal.EnableDateFunctions(Page);
                Page.ClientScript.RegisterClientScriptResource(typeof(ClientInfoExControl), typeof(ClientInfoExControl).Namespace + ".ClientInfoExClient.js");
                string strExecInstance = String.Format("EVRIVIK.ClientInfoEx.New('{0}');",
                    FieldPrefix);
                Page.ClientScript.RegisterStartupScript(GetType(), "ClientInfoExInstance", strExecInstance, /*addScriptTags*/true);
            }
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// The time-zone default is the server's own offset in minutes, UTC minus local; a server
        /// at UTC+2 gives -120. Width and height default to 0.
        /// </summary>
        public static ClientInfoEx GetClientInfo(HttpRequest req) 
        {
            RequestAssistant ra = req;
            return new ClientInfoEx()
            {
                TimeZoneOffset = GetClientInfoData(ra, "timezone", (int)(DateTime.UtcNow - DateTime.Now).TotalMinutes),
                BrowserDimensions = new Size(
                                      GetClientInfoData(ra, "clientwidth", 0).IntValue,
                                      GetClientInfoData(ra, "clientheight", 0).IntValue),
            };
        }
        private static ValueAssistant GetClientInfoData(RequestAssistant ra, string strData, object defaultValue)
        {
            // For example "_EVRIVIK_ClientInfo_clientwidth".
            string strParm = String.Format("{0}{1}", FieldPrefix, strData);
            ValueAssistant _Data = ra.GetParm(strParm);
            // A blank value falls back to the supplied default, wrapped so callers read it the
            // same way as posted data.
            if (_Data.IsBlank) return defaultValue.AssistedObjectValue();
            return _Data;
        }

        #endregion

        #region Rendering

        protected override void Render(HtmlTextWriter writer)
        {
            const string htmlactual = "<input type='hidden' name='{0}timezone' id='{0}timezone' value='' />" +
                                      "<input type='hidden' name='{0}clientheight' id='{0}clientheight' value='' />" +
                                      "<input type='hidden' name='{0}clientwidth' id='{0}clientwidth' value='' />";
            // The {0} placeholders receive FieldPrefix, so the inputs carry exactly the names
            // GetClientInfoData looks up.
            string strHTML = String.Format(htmlactual, FieldPrefix);
            writer.Write(strHTML);
        }

        #endregion
    }
}
