// Stand-in server for three web APIs that the data providers call, written from the project's calls:
// Zoho CRM v2 with its OAuth code/token/refresh exchange (022, 004, 007; Zoho.cs), the Act! Web API
// (017) and the AE cloud API (018) (Act.cs). It keeps every record in memory while it runs.
// Usage: mono CrmServer.exe [port=8765] [tokenSeconds=3600]
// Serves http://127.0.0.1:<port>/ ; a setting in the program's .config points each base URL here.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CrmServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            var life = TimeSpan.FromSeconds(args.Length > 1 ? double.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 3600);
            var zoho = new Zoho(life);
            var act = new Act(life);
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("CrmServer listening on http://127.0.0.1:{0}/", port);
            while (listener.IsListening)
            {
                var call = new Call(listener.GetContext());
                try
                {
                    if (!zoho.Serve(call) && !act.Serve(call))
                        call.Reply(404, new { Message = "No such resource: " + call.Path });
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    try { call.Reply(500, new { Message = ex.Message }); } catch { }
                }
            }
        }
    }

    // One request: its verb, path segments, query (with any form body merged in) and body text.
    class Call
    {
        public readonly HttpListenerContext Ctx;
        public readonly string Verb, Path, Body;
        public readonly string[] Seg;
        public readonly NameValueCollection Query;

        public Call(HttpListenerContext ctx)
        {
            Ctx = ctx;
            Verb = ctx.Request.HttpMethod.ToUpperInvariant();
            Seg = ctx.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            Path = "/" + string.Join("/", Seg);
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                Body = reader.ReadToEnd();
            Query = HttpUtility.ParseQueryString(ctx.Request.Url.Query);
            if ((ctx.Request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
                Query.Add(HttpUtility.ParseQueryString(Body));
        }

        // The body as a JSON object, its values kept as sent (dates stay text); null if it is not one.
        public JObject Json()
        {
            try { return JObject.Load(new JsonTextReader(new StringReader(Body)) { DateParseHandling = DateParseHandling.None }); }
            catch (JsonException) { return null; }
        }

        public string Header(string name) { return Ctx.Request.Headers[name]; }

        // "Bearer <token>" or Zoho's "Zoho-oauthtoken <token>".
        public string Bearer()
        {
            var parts = (Header("Authorization") ?? "").Split(new[] { ' ' }, 2);
            return parts.Length == 2 && (parts[0] == "Bearer" || parts[0] == "Zoho-oauthtoken") ? parts[1].Trim() : null;
        }

        // { user, password } from "Basic <base64>", or null.
        public string[] Basic()
        {
            var parts = (Header("Authorization") ?? "").Split(new[] { ' ' }, 2);
            if (parts.Length != 2 || parts[0] != "Basic")
                return null;
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Trim())).Split(new[] { ':' }, 2).Concat(new[] { "" }).Take(2).ToArray(); }
            catch (FormatException) { return null; }
        }

        // A string body is sent as plain text, any other object as JSON; null sends no body.
        public void Reply(int status, object body, string location = null)
        {
            var resp = Ctx.Response;
            resp.StatusCode = status;
            if (location != null)
                resp.RedirectLocation = location;
            if (body != null)
            {
                var text = body as string ?? JsonConvert.SerializeObject(body);
                var bytes = Encoding.UTF8.GetBytes(text);
                resp.ContentType = body is string ? "text/plain; charset=utf-8" : "application/json; charset=utf-8";
                resp.ContentLength64 = bytes.Length;
                resp.OutputStream.Write(bytes, 0, bytes.Length);
            }
            resp.Close();
            Console.WriteLine("{0} {1} -> {2}", Verb, Ctx.Request.Url.PathAndQuery, status);
        }
    }

    // Tokens (and codes) handed out for an owner; each one lapses after its lifetime.
    class Tokens
    {
        readonly Dictionary<string, KeyValuePair<string, DateTime>> m_Issued = new Dictionary<string, KeyValuePair<string, DateTime>>();
        public readonly TimeSpan Life;

        public Tokens(TimeSpan life) { Life = life; }

        public string Issue(string owner)
        {
            var token = Guid.NewGuid().ToString("N");
            m_Issued[token] = new KeyValuePair<string, DateTime>(owner, DateTime.UtcNow + Life);
            return token;
        }

        // The owner of a live token; null for an unknown or lapsed one. A consumed token is gone.
        public string Owner(string token, bool consume = false)
        {
            KeyValuePair<string, DateTime> entry;
            if (token == null || !m_Issued.TryGetValue(token, out entry))
                return null;
            if (consume || entry.Value < DateTime.UtcNow)
                m_Issued.Remove(token);
            return entry.Value < DateTime.UtcNow ? null : entry.Key;
        }
    }
}
