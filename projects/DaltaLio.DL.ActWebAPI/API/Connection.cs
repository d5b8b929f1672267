/*
 * Holds an authenticated HTTP session to the Act! Web API and performs JSON calls over it. The
 * constructor uses basic credentials to GET base/authorize with the database name in an
 * Act-Database-Name header. It stores the response body as a bearer token and switches the session
 * to bearer authentication, so all later requests carry the token. MakeCall builds
 * base/api/object[/id], merges the query string and a $filter clause, and sends any input object
 * as JSON. It logs the request when a trace buffer is available and deserializes the response body
 * into the requested type.
 */
using System;
using System.Collections.Generic;
using EVRIVIK.Common;
using static EVRIVIK.Net.Internet.HttpPost;
using EVRIVIK.Net.Internet;
using EVRIVIK.IO;
using EVRIVIK.Logging;
using System.Web;

namespace DaltaLio.DL.ActWebAPI.API
{
    public class Connection : IDisposable
    {
        /// <summary>
        /// Created in the constructor and set to null by Dispose; calls made after Dispose have no
        /// session.
        /// </summary>
        HttpPost.Connection m_Conn;
        string m_BaseUrl;
        /// <summary>
        /// The raw response body of the authorize call, used unchanged as the bearer token.
        /// </summary>
        string m_Bearer;

        public Connection(string url, string user, string password, string database)
        {
            m_BaseUrl = url;
            m_Conn = new HttpPost.Connection();
            m_Conn.SetRequestOptions(new HttpPost.Request.Options
            {
                UseAccept = false,
                UseUserAgent = false,
            });
            m_Conn.SetBasicAuthenticationCredentials(user, password);

            // The authorize endpoint sits directly under the base URL, outside /api.
            using (var req = m_Conn.CreateRequest(MethodURL("authorize", false), "GET"))
            {
                req.AddHeaders(new Dictionary<string, string> { { "Act-Database-Name", database } });
                using (var ret = req.Send())
                {
                    var bearer = ret.ReadString();
                    m_Bearer = bearer;
                }
            }
            m_Conn.SetBearerAuthenticationCredentials(m_Bearer);
        }

        public string MethodURL(string method, bool isAPI = true)
        {
            // With base B, "contacts" gives B/api/contacts, and "authorize" with isAPI false gives
            // B/authorize.
            if (!isAPI)
                return $"{m_BaseUrl}/{method}";
            return $"{m_BaseUrl}/api/{method}";
        }

        internal T MakeCall<T>(string strObject, string method, string strId = null, string strQS = null, string strFilter = null, object objIn = null)
        {
            return MakeCall<T>(this, strObject, method, strId, strQS, strFilter, objIn);
        }

        internal object MakeCall(Type tp, string strObject, string method, string strId = null, string strQS = null, string strFilter = null, object objIn = null)
        {
            return MakeCall(tp, this, strObject, method, strId, strQS, strFilter, objIn);
        }

        internal static T MakeCall<T>(Connection conn, string strObject, string method, string strId = null, string strQS = null, string strFilter = null, object objIn = null)
        {
            // An empty response gives null. A non-empty one must deserialize to something castable
            // to T, or the cast throws.
            return (T)MakeCall(typeof(T), conn, strObject, method, strId, strQS, strFilter, objIn);
        }

        internal static object MakeCall(Type tp, Connection conn, string strObject, string method, string strId = null, string strQS = null, string strFilter = null, object objIn = null)
        {
            var url = conn.MethodURL(strObject);
            if (strId.IsNotEmpty())
                url += "/" + strId;
            if (strQS.IsNotEmpty())
                url = QueryStringServices.MergeQueryString(url, strQS, false);
            if (strFilter.IsNotEmpty())
                url = QueryStringServices.MergeQueryString(url, "$filter=" + HttpUtility.UrlEncode(strFilter), false);
            var objStr = "";
            // A body is sent only when an input object is given; GET and DELETE calls pass none.
            if (objIn != null)
                objStr = JSON.Serialize(objIn);
            using (var req = conn.m_Conn.CreateRequest(url, method))
            {
                if (objStr.IsNotEmpty())
                    req.SetData("application/json", objStr);

                var trace = LoggingChannel.GetTrace();
                var buffer = trace.AllocateBuffer("Web API call");
                // AllocateBuffer can return null, and then nothing is logged.
                if (buffer != null)
                {
                    buffer.WriteLine("URL", url);
                    buffer.WriteLine("Method", method);
                    if (objStr.IsNotEmpty())
                        buffer.WriteLine(objStr);
                    buffer.Commit();
                }

                using (var ret = req.Send())
                {
                    var str = ret.ReadString();
                    // An empty body returns null without trying to deserialize it.
                    if (str.IsNullOrEmpty())
                        return null;
                    return JSON.Deserialize(str, tp);
                }
            }
        }

        public void Dispose()
        {
            // Setting the field to null makes a second Dispose do nothing.
            if (m_Conn != null)
            {
                m_Conn.Dispose();
                m_Conn = null;
            }
        }
    }
}
