/*
 * Registers a startup script that focuses an element by client ID and, optionally, selects its
 * text, swallowing the error for elements without select.
 */
using System.Web.UI;

namespace EVRIVIK.Web.Scripts
{
    public class Utilities
    {
        public static void SetFocus(Control ctrlOwner, Control ctrlFocus)
        {
            SetFocus(ctrlOwner, ctrlFocus.ClientID);
        }

        public static void SetFocus(Control ctrlOwner, string clientID, bool bSelect=true)
        {
            string strJavaScript = string.Format("var ctl=document.getElementById('{0}'); ctl.focus();", clientID);

            if(bSelect)
            {
                strJavaScript += @"
try
{
    ctl.select();
}
catch(err) {}
";
            }

            // With a fixed key and the page type, only the first SetFocus registered in a request
            // runs.
            ctrlOwner.Page.ClientScript.RegisterStartupScript(ctrlOwner.Page.GetType(), "Scripts.SetFocus", strJavaScript, true);
        }
    }
}
