using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using EVRIVIK.Net.Internet;
using Xunit;

namespace DaltaLio.Tests.EVRIVIK
{
    public class NetTests
    {
        // The CSV, XML and Excel providers open their files through NetFile.
        [Fact]
        public void NetFile_opens_a_local_file_and_a_data_address_with_their_content_types()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(file, "a,b\n1,2\n");
            try
            {
                var local = new NetFile(file);
                Assert.Equal(NetFile.AccessProtocol.UNC, local.Protocol);
                Assert.Equal("a,b\n1,2\n", Encoding.ASCII.GetString(local.ReadStream()));
                Assert.Equal("text/csv", local.ResolvedContentType);
                Assert.Equal(Path.GetFileName(file), local.ResolvedFileName);
            }
            finally { File.Delete(file); }

            var data = new NetFile("data:text/plain;base64," + Convert.ToBase64String(Encoding.ASCII.GetBytes("Hello")));
            Assert.Equal(NetFile.AccessProtocol.Base64, data.Protocol);
            Assert.Equal("Hello", Encoding.ASCII.GetString(data.ReadStream()));
            Assert.Equal("text/plain", data.ResolvedContentType);

            Assert.Equal(NetFile.AccessProtocol.Web, new NetFile("http://localhost/data.csv").Protocol);
            Assert.Equal(NetFile.AccessProtocol.Undefined, new NetFile("gopher://host/file").Protocol);
        }

        // Zoho, the Act! Web API and AE send their calls through HttpPost; an HTTP error
        // reaches them as a WebException carrying the status.
        [Fact]
        public void HttpPost_sends_body_and_bearer_and_an_error_status_throws_WebException()
        {
            int port;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string url = "http://127.0.0.1:" + port + "/api/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                Task server = Task.Run(() =>
                {
                    for (int i = 0; i < 2; i++)
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                        string reply = ctx.Request.HttpMethod + "|" + ctx.Request.ContentType + "|" +
                            ctx.Request.Headers["Authorization"] + "|" + body;
                        ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath.EndsWith("missing") ? 404 : 200;
                        byte[] bytes = Encoding.UTF8.GetBytes(reply);
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                });

                using (var conn = new HttpPost.Connection())
                {
                    using (HttpPost.Request req = conn.CreateRequest(url + "records", "PUT",
                        new HttpPost.Request.Options { BearerAuthentication = true, Bearer = "tok" }))
                    {
                        req.SetData("application/json", "{\"id\":1}");
                        using (HttpPost.Response resp = req.Send())
                            Assert.Equal("PUT|application/json|Bearer tok|{\"id\":1}", resp.ReadString());
                    }

                    using (HttpPost.Request req = conn.CreateRequest(url + "missing", "GET"))
                    {
                        var ex = Assert.Throws<WebException>(() => req.Send());
                        Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)ex.Response).StatusCode);
                    }
                }
                Assert.True(server.Wait(5000));
            }
        }

        // A listener whose client is disconnected here goes on to accept the next client.
        [Fact]
        public void SocketClient_listener_accepts_a_new_client_after_Disconnect()
        {
            var listener = new global::EVRIVIK.Net.TCPIP.SocketClient();
            var connected = new System.Threading.SemaphoreSlim(0);
            listener.OnConnected += s => connected.Release();
            Assert.True(listener.Listen("127.0.0.1", 0, 1));
            try
            {
                using (new TcpClient("127.0.0.1", listener.LocalPointRaw.Port))
                    Assert.True(connected.Wait(5000));
                listener.Disconnect();
                using (new TcpClient("127.0.0.1", listener.LocalPointRaw.Port))
                    Assert.True(connected.Wait(5000));
            }
            finally { listener.Close(); }
        }
    }
}
