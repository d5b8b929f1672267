using System.Collections.Specialized;
using System.Web;
using System.Web.UI;

using EVRIVIK.Common;

namespace EVRIVIK.Web
{
    /// <summary>
    /// Wraps an HttpRequest so its collections are read through NameValueCollectionAssistant.
    /// </summary>
    public class RequestAssistant
    {
        private HttpRequest m_Request;

        public RequestAssistant(HttpRequest request) { m_Request = request; }

        public static implicit operator RequestAssistant(HttpRequest request) { return new RequestAssistant(request); }

        public NameValueCollectionAssistant QueryString { get { return m_Request.QueryString; } }
        public NameValueCollectionAssistant Form { get { return m_Request.Form; } }
        public NameValueCollectionAssistant ServerVariables { get { return m_Request.ServerVariables; } }

        /// <summary>
        /// Cookie name to cookie value; a name sent twice keeps the first cookie.
        /// </summary>
        public NameValueCollectionAssistant Cookies
        {
            get
            {
                NameValueCollection nvc = new NameValueCollection();
                foreach (string key in m_Request.Cookies) if (nvc[key] == null) nvc[key] = m_Request.Cookies[key].Value;
                return nvc;
            }
        }

        /// <summary>
        /// Values of the route that matched the request, as text; empty when no route matched.
        /// </summary>
        public NameValueCollectionAssistant RouteValues
        {
            get
            {
                NameValueCollection nvc = new NameValueCollection();
                if (m_Request.RequestContext != null && m_Request.RequestContext.RouteData != null)
                    foreach (var kv in m_Request.RequestContext.RouteData.Values) nvc[kv.Key] = kv.Value == null ? null : kv.Value.ToString();
                return nvc;
            }
        }

        /// <summary>
        /// A value handed to the page: the query string first, then the posted form, then the
        /// route values. A blank value counts as missing.
        /// </summary>
        public ValueAssistant GetParm(string key)
        {
            StringValue val = QueryString[key];
            if (val.IsBlank) val = Form[key];
            if (val.IsBlank) val = RouteValues[key];
            return val;
        }
    }

    public static class AssistedRequestExtenders
    {
        public static RequestAssistant AssistedRequest(this Page page) { return page.Request; }

        public static RequestAssistant AssistedRequest(this HttpRequest request) { return request; }
    }
}
