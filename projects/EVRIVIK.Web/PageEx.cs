using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using EVRIVIK.Common;

namespace EVRIVIK.Web
{
    /// <summary>
    /// This is a simple class to expose a request assistant.
    /// </summary>
    public class PageEx : Page
    {
        private RequestAssistant m_Request = null;

        /// <summary>
        /// The request assistant is created lazily on first use and then reused for the life of the
        /// page instance.
        /// </summary>
        private void Init()
        {
            if (m_Request == null)
            {
                m_Request = Page.AssistedRequest();
            }
        }

        #region exposed assistants

        /// <summary>
        /// Return the QueryString in a NameValueCollectionAssistant object.
        /// </summary>
        public NameValueCollectionAssistant QueryString
        {
            // Every accessor calls Init first, so any of them can be used first without depending
            // on the page lifecycle.
            get { Init(); return m_Request.QueryString; }
        }

        /// <summary>
        /// Return the Cookies in a NameValueCollectionAssistant object.
        /// </summary>
        public NameValueCollectionAssistant Cookies
        {
            get { Init(); return m_Request.Cookies; }
        }

        /// <summary>
        /// Return the ServerVariables in a NameValueCollectionAssistant object.
        /// </summary>
        public NameValueCollectionAssistant ServerVariables
        {
            get { Init(); return m_Request.ServerVariables; }
        }
        /// <summary>
        /// Return the form data in a NameValueCollectionAssistant assistant.
        /// </summary>
        public NameValueCollectionAssistant FormNVC
        {
            // This is named FormNVC so it does not collide with Page.Form, which returns the
            // HtmlForm used by InjectControl.
            get 
            {
                Init();
                return m_Request.Form;
            }
        }

        /// <summary>
        /// provide the route value in a NameValueCollectionAssistant assistant
        /// </summary>
        public NameValueCollectionAssistant RouteValues
        {
            get
            {
                Init();
                return m_Request.RouteValues;
            }
        }

        #endregion

        /// <summary>
        /// Retrieve transferred value.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public ValueAssistant GetParm(string key)
        {
            // The lookup is delegated to the request assistant, so which sources are searched, and
            // in what order, depends on RequestAssistant.GetParm.
            Init();
            return m_Request.GetParm(key);
        }

        #region inject
        /// <summary>
        /// This method is to inject the control into the current page.  If
        /// Page has no form, it will do nothing.
        /// </summary>
        /// <param name="ctrlNew"></param>
        protected void InjectControl(Control ctrlNew)
        {
            InjectControl(this, ctrlNew);
        }

        /// <summary>
        /// Inject control to HTML
        /// </summary>
        /// <param name="page">The owner page</param>
        /// <param name="ctrlNew">The inject control</param>
        public static void InjectControl(Page page, Control ctrlNew)
        {
            // Pages without a server-side form are skipped without any error, and the control is
            // not added.
            if (page.Form != null)
            {
                // Inserting at index 0 puts the control ahead of the form's existing children.
                // Later injections go in front of earlier ones.
                page.Form.Controls.AddAt(0, ctrlNew);
            }
        }

        #endregion

    }
}
