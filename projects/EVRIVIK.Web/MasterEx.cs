/*
 * Gives master pages assisted access to request data. Each accessor first makes sure the
 * RequestAssistant wrapper for the hosting page's request exists, then returns the matching
 * collection or parameter. InjectControl forwards to PageEx with the master's Page.
 */
using System.Web.UI;

using EVRIVIK.Common;
using EVRIVIK.Containers;

namespace EVRIVIK.Web
{
    public class MasterEx : MasterPage
    {
        #region Request Assistance

        private RequestAssistant m_Request = null; //Task 4.7.1: Request assistance moved to MasterEx base level
        private void Init()
        {
            // Built on first access and reused for the master's lifetime; Page must already be set
            // when the first accessor is called.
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
        public ValueAssistant GetParm(string key) { Init(); return m_Request.GetParm(key); }
        #endregion

        protected void InjectControl(Control ctrlNew) //Task 4.7.1
        {
            PageEx.InjectControl(Page, ctrlNew);
        }
    }
}
