/*
 * Wraps an HttpPost connection that uses basic authentication and turns each API call into one
 * HTTP request. MakeCall builds the URL from BaseURL, the object path, an optional id segment, a
 * merged query string and a URL-encoded $filter. It serializes any input object to JSON as the
 * body and deserializes the response text into the requested type. The instance and generic
 * overloads all lead into the static MakeCall(Type, ...). The wrapped connection is created in the
 * constructor and released in Dispose, which leaves m_Conn null.
 */
using System;


using EVRIVIK.Common;
using EVRIVIK.IO;
using EVRIVIK.Net;
using EVRIVIK.Net.Internet;
using static EVRIVIK.Net.Internet.HttpPost;

using DaltaLio.Support;
using DaltaLio.DL;
using DaltaLio.DL.DataAccess;

using Newtonsoft.Json;

using DaltaLio.DL.AE.API.Classes;

namespace DaltaLio.DL.AE.API
{
    public class Connection : IDisposable
    {
        private EVRIVIK.Net.Internet.HttpPost.Connection m_Conn = null;

        // Read from the .config file itself: under Mono, ConfigurationManager.AppSettings of a second application domain (a test runner's) turns empty once System.Web's HttpUtility has run.
        internal static readonly string BaseURL = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None).AppSettings.Settings["DaltaLio.DL.AE.BaseURL"]?.Value ?? @"https://mycloud.act.com/act/api/";

        public Connection(string APIKey, string DevKey)
        {
            m_Conn = new EVRIVIK.Net.Internet.HttpPost.Connection();

            // These options turn off the Accept and User-Agent headers for every request made
            // through this connection.
            m_Conn.SetRequestOptions(new Request.Options
            {
                UseAccept = false,
                UseUserAgent = false
            });


            // The API key serves as the basic-auth user name and the developer key as the
            // password.
            m_Conn.SetBasicAuthenticationCredentials(APIKey, DevKey);
        }


        internal T MakeCall<T>(
            string strObject,
            string method,
            string strId = null,
            string strQS = null,
            string strFilter = null,
            object objIn = null)
        {
            return MakeCall<T>(this, strObject, method, strId, strQS, strFilter, objIn);
        }

        internal object MakeCall(Type tp,
            string strObject,
            string method,
            string strId = null,
            string strQS = null,
            string strFilter = null,
            object objIn = null)
        {
            return MakeCall(tp, this, strObject, method, strId, strQS, strFilter, objIn);
        }

        internal static T MakeCall<T>(
            Connection conn,
            string strObject,
            string method,
            string strId = null,
            string strQS = null,
            string strFilter = null,
            object objIn = null)
        {
            return (T) MakeCall(typeof(T), conn, strObject, method, strId, strQS, strFilter, objIn);
        }

        /// <summary>
        /// Example: object Contacts, no id, QS $skip=100&amp;$top=100 and filter isCompleted eq
        /// true give BaseURL plus Contacts with both parameters merged in, the filter encoded as
        /// isCompleted+eq+true.
        /// </summary>
        internal static object MakeCall(Type tp,
            Connection conn,
            string strObject,
            string method,
            string strId = null,
            string strQS = null,
            string strFilter = null,
            object objIn = null)
        {
            string strUrl = string.Format("{0}{1}", BaseURL, strObject);
            if (strId.IsNotEmpty())
            {
                strUrl += "/" + strId;
            }
            if (strQS.IsNotEmpty())
            {
                strUrl = strUrl.MergeQueryString(strQS);
            }
            if (strFilter.IsNotEmpty())
            {
                strUrl = strUrl.MergeQueryString("$filter=" + System.Web.HttpUtility.UrlEncode(strFilter));
            }

            // Stays empty when there is no input object, so GET and DELETE requests carry no body.
            string in_JSON = "";

            if (objIn != null)
            {
                in_JSON = JSON.Serialize(objIn);
            }

            using (Request conReq = conn.m_Conn.CreateRequest(strUrl, method))
            {
                if (in_JSON.IsNotEmpty())
                {
                    conReq.SetData("application/json", in_JSON);
                }

                using (Response conRes = conReq.Send())
                {
                    // The whole body is read as text. An empty body gives a null result, which
                    // ends Select's paging loop. Otherwise JSON nulls are skipped during
                    // deserialization, so target properties keep their initialized values.
                    string response = conRes.ReadString();
                    if (response.IsNullOrEmpty())
                        return null;

                    // Deserialize the JSON response
                    object obj = JsonConvert.DeserializeObject(response, tp, new JsonSerializerSettings
                                                                                         {
                                                                                         	NullValueHandling =
                                                                                         		NullValueHandling.
                                                                                         		Ignore
                                                                                         });
                    return obj;

                }
            }
        }


        public void Dispose()
        {
            // Clearing m_Conn makes a second Dispose do nothing.
            if (m_Conn != null)
            {
                m_Conn.Dispose();
                m_Conn = null;
            }
        }
    }

}
