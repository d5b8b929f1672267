using System;
using System.Net;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.Zoho;
using DaltaLio.DL.Zoho.DataAccess;
using DaltaLio.DL.Zoho.Engine.API;
using Xunit;

namespace DaltaLio.Tests.Web
{
    /// <summary>
    /// The stand-in CrmServer (bin/CrmServer.exe) on the port that the test app.config's ZohoApiUrl
    /// names, with one organisation (client id) per test, and its Zoho connections.
    /// </summary>
    public sealed class ZohoServer : IDisposable
    {
        private readonly CrmServerFixture m_Server;
        public readonly string ClientID = Guid.NewGuid().ToString("N");
        public readonly string Token;

        public ZohoServer(int tokenSeconds = 3600)
        {
            m_Server = new CrmServerFixture(new Uri(Hosts.Api).Port, tokenSeconds);
            try
            {
                Token = ObtainToken();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            m_Server.Dispose();
        }

        /// <summary>
        /// The token step as the Auth form takes it. WebBrowser shows no page under Mono, so the
        /// consent address is fetched here; the stand-in consents and sends the browser on to the
        /// redirect address, which the form's redirect handler turns into the tokens.
        /// </summary>
        private string ObtainToken()
        {
            var creds = new Credentials { ClientID = ClientID, ClientSecret = "secret", RedirectUrl = Credentials.DefaultRedirectUrl };
            var conn = new Connection(creds);
            var consent = (HttpWebRequest)WebRequest.Create(conn.GetCodeUrl());
            consent.AllowAutoRedirect = false;
            string redirect;
            using (var resp = (HttpWebResponse)consent.GetResponse())
                redirect = resp.Headers[HttpResponseHeader.Location];
            using (var form = new Auth(conn))
            {
                Assert.True(form.Redirected(new Uri(redirect)));
                Assert.Equal(System.Windows.Forms.DialogResult.OK, form.DialogResult);
            }
            return creds.PermanentToken;
        }

        /// <summary>An open connection of the provider (its reader or writer) to this organisation.</summary>
        public DAConnection Open(ZohoDataAccessProvider provider)
        {
            var info = (ZohoConnectionInfo)provider.GetConnectionInfo();
            info.APIName = "DaltaLio Data Connection";
            info.RedirectUrl = Credentials.DefaultRedirectUrl;
            info.ClientID = ClientID;
            info.ClientSecret = "secret";
            info.PermanentToken = Token;
            DAConnection conn = provider.GetConnection(info.ConnectionString);
            Assert.True(conn.Open());
            return conn;
        }
    }
}
