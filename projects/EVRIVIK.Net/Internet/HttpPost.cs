using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

using EVRIVIK.Common;
using static EVRIVIK.Security.Windows.UserAccount;

namespace EVRIVIK.Net.Internet
{
    /// <summary>
    /// HTTP calls over HttpWebRequest: a Connection holds the credentials, timeout and request
    /// options shared by its requests; a Request carries one body and is sent once; a Response
    /// holds the whole body read from the server. HTTP errors come out as WebException.
    /// </summary>
    public static class HttpPost
    {
        /// <summary>
        /// Sends one request and returns the response body as text
        /// </summary>
        public static string GetText(string url, string verb)
        {
            using (Connection conn = new Connection())
            using (Request req = conn.CreateRequest(url, verb))
            using (Response resp = req.Send())
            {
                return resp.ReadString();
            }
        }

        public class Connection : IDisposable
        {
            internal ICredentials m_Credentials;
            internal string m_Authorization;
            internal int m_Timeout;
            internal Request.Options m_Options = new Request.Options();

            public void SetCredentials(Identity id)
            {
                m_Credentials = new NetworkCredential(id.User, id.Password, id.Domain);
            }

            public void SetTimeout(int timeout)
            {
                m_Timeout = timeout;
            }

            public void SetRequestOptions(Request.Options options)
            {
                m_Options = options;
            }

            public void SetBasicAuthenticationCredentials(string user, string password)
            {
                m_Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            }

            public void SetBearerAuthenticationCredentials(string bearer)
            {
                m_Authorization = "Bearer " + bearer;
            }

            public Request CreateRequest(string url, string verb, Request.Options options = null)
            {
                return new Request(this, url, verb, options ?? m_Options);
            }

            public void Dispose()
            {
                m_Credentials = null;
            }
        }

        public class Request : IDisposable
        {
            public class Options
            {
                public bool UseAccept = true;
                public bool UseUserAgent = true;
                public bool BearerAuthentication;
                public string Bearer;
            }

            private HttpWebRequest m_Request;
            private byte[] m_Body;

            internal Request(Connection conn, string url, string verb, Options options)
            {
                m_Request = (HttpWebRequest)WebRequest.Create(url);
                m_Request.Method = verb;
                if (conn.m_Credentials != null) m_Request.Credentials = conn.m_Credentials;
                if (conn.m_Timeout != 0) m_Request.Timeout = conn.m_Timeout;
                if (options.UseAccept) m_Request.Accept = "*/*";
                if (options.UseUserAgent) m_Request.UserAgent = "EVRIVIK.Net";

                if (options.BearerAuthentication)
                    m_Request.Headers[HttpRequestHeader.Authorization] = "Bearer " + options.Bearer;
                else if (conn.m_Authorization != null)
                    m_Request.Headers[HttpRequestHeader.Authorization] = conn.m_Authorization;
            }

            public void AddHeaders(Dictionary<string, string> headers)
            {
                foreach (var h in headers)
                    m_Request.Headers[h.Key] = h.Value;
            }

            public void SetData(string contentType, string data)
            {
                m_Request.ContentType = contentType;
                m_Body = Encoding.UTF8.GetBytes(data);
            }

            public void SetFormData(Dictionary<string, List<string>> formData)
            {
                var sb = new StringBuilder();
                foreach (var field in formData)
                    foreach (string value in field.Value)
                        sb.Append(sb.Length == 0 ? "" : "&").Append(HttpUtility.UrlEncode(field.Key))
                          .Append('=').Append(HttpUtility.UrlEncode(value));

                SetData("application/x-www-form-urlencoded", sb.ToString());
            }

            /// <summary>
            /// The form fields, then the file content under fileKey with its name and type
            /// </summary>
            public void SetMultiPartData(Dictionary<string, List<string>> formData,
                string fileKey, string fileName, string contentType, Stream fileData)
            {
                string boundary = "----" + Guid.NewGuid().ToString("N");
                using (MemoryStream ms = new MemoryStream())
                {
                    var sb = new StringBuilder();
                    foreach (var field in formData)
                        foreach (string value in field.Value)
                            sb.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n",
                                boundary, field.Key, value);

                    sb.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n",
                        boundary, fileKey, fileName, contentType);
                    byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
                    ms.Write(head, 0, head.Length);
                    fileData.CopyTo(ms);
                    byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                    ms.Write(tail, 0, tail.Length);
                    m_Body = ms.ToArray();
                }
                m_Request.ContentType = "multipart/form-data; boundary=" + boundary;
            }

            public Response Send()
            {
                if (m_Body != null)
                {
                    m_Request.ContentLength = m_Body.Length;
                    using (Stream stm = m_Request.GetRequestStream())
                        stm.Write(m_Body, 0, m_Body.Length);
                }
                else if (m_Request.Method != "GET" && m_Request.Method != "HEAD")
                {
                    m_Request.ContentLength = 0;
                }

                return new Response((HttpWebResponse)m_Request.GetResponse());
            }

            public void Dispose()
            {
                m_Request = null;
                m_Body = null;
            }
        }

        public class Response : IDisposable
        {
            private byte[] m_Data;

            internal Response(HttpWebResponse response)
            {
                using (response)
                {
                    ContentType = response.ContentType;
                    using (Stream stm = response.GetResponseStream())
                        m_Data = stm.ReadStream(true, true);
                }
                ContentLength = m_Data.Length;
            }

            public long ContentLength { get; private set; }
            public string ContentType { get; private set; }

            public Stream GetResponseStream()
            {
                return new MemoryStream(m_Data, false);
            }

            public string ReadString()
            {
                return Encoding.UTF8.GetString(m_Data);
            }

            public void Dispose()
            {
                m_Data = null;
            }
        }
    }
}
