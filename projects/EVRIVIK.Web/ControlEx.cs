using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using EVRIVIK.Common;
using EVRIVIK.Containers;

namespace EVRIVIK.Web
{
    /// <summary>
    /// Occasions where controls need to access QueryString variables
    /// </summary>
    public class ControlEx : UserControl
    {
        #region Request Assistance

        private RequestAssistant m_Request = null; //Task 4.7.1: Request assistance moved to ControlEx base level
        private void Init()
        {
            // Created lazily, because Page is not yet set when the control is constructed.
            if (m_Request == null) m_Request = this.Page.AssistedRequest();
        }

        /// <summary>
        /// Query string of the current request, wrapped for assisted value access.
        /// </summary>
        public NameValueCollectionAssistant QueryString { get { Init(); return m_Request.QueryString; } }
        public NameValueCollectionAssistant Cookies { get { Init(); return m_Request.Cookies; } }
        public NameValueCollectionAssistant ServerVariables { get { Init(); return m_Request.ServerVariables; } }
        public NameValueCollectionAssistant FormNVC { get { Init(); return m_Request.Form; } }
        public NameValueCollectionAssistant RouteValues { get { Init(); return m_Request.RouteValues; } }
        /// <summary>
        /// Request wrapper shared by all the accessors above; the Init call must come first in
        /// each.
        /// </summary>
        public ValueAssistant GetParm(string key) { Init(); return m_Request.GetParm(key); }
        #endregion

        protected void InjectControl(Control ctrlNew)
        {
            // Adds the control to the page itself, not to this user control.
            PageEx.InjectControl(Page, ctrlNew);
        }
    }
}
