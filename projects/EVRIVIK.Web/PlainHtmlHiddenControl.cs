/*
 * Round-trips a string through a plain hidden input: the value is filled from the posted form
 * field named after the control's ID, unless already set, and rendered back under that same name
 * and id.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Linq;


namespace EVRIVIK.Web
{
    [ToolboxData("<{0}:PlainHtmlHiddenControl runat=server></{0}:PlainHtmlHiddenControl>")]
    public class PlainHtmlHiddenControl : WebControl
    {
        /// <summary>
        /// Null means the value has not been read yet; once it is filled, the form is not consulted
        /// again, so an assigned value wins over the posted one.
        /// </summary>
        private string m_Value;
        
        /// <summary>
        /// Read the value from the form collection.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            _ReadValue();
        }

        public string Value
        {
            get
            {
                _ReadValue();
                return Common.AssistedValueExtenders.AssistedStringValue(m_Value);
            }
            set
            {
                m_Value = value;
            }
        }

        private void _ReadValue()
        {
            if (m_Value == null)
            {
                HttpRequest request = HttpContext.Current.Request;
                // The lookup uses ID rather than UniqueID, which matches the name Render writes.
                // If the key is absent, m_Value stays null and each later read retries.
                if (request.Form.AllKeys.Contains(ID))
                {
                    m_Value = request.Form[ID];
                }
            }
        }

        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
            // Both the ID and the value are attribute-encoded, so quotes or angle brackets in the
            // value cannot end the attribute early.
            string strHtml = string.Format(@"<input type=""hidden"" name=""{0}"" id=""{0}"" value=""{1}"" />",
                HttpUtility.HtmlAttributeEncode(ID), HttpUtility.HtmlAttributeEncode(Value));

            writer.Write(strHtml);
        }


    }

}
