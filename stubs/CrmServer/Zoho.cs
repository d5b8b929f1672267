// Part of the stand-in CRM server (see Program.cs): Zoho CRM v2 and its OAuth, as 022 calls them.
//   GET  /oauth/v2/auth?client_id&redirect_uri&response_type=code...  -> 302 to redirect_uri?code=...
//   POST /oauth/v2/token?grant_type=authorization_code|refresh_token&...  -> token JSON
//   GET  /crm/v2/settings/modules, /crm/v2/settings/fields?module=X, /crm/v2/users?type=...
//   GET  /crm/v2/{Module}?page&per_page[&fields]; POST, PUT /crm/v2/{Module}; POST /crm/v2/{Module}/upsert;
//   DELETE /crm/v2/{Module}?ids=a,b
// Each client id is one organisation with its own records and its administrator user.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json.Linq;

namespace CrmServer
{
    class Zoho
    {
        // Module api name, singular label, then fields "api_name:data_type[:flags[:picklist values|lookup module]]";
        // flags: r required, u unique (also the upsert duplicate check), o read-only.
        static readonly string[][] Modules =
        {
            new[] { "Leads", "Lead", "Owner:ownerlookup", "First_Name:text", "Last_Name:text:r", "Full_Name:text:o", "Company:text:r", "Email:email:u", "Phone:phone",
                "Lead_Status:picklist::Not Contacted|Contacted|Qualified", "Annual_Revenue:currency", "Email_Opt_Out:boolean", "Description:textarea", "Created_Time:datetime:o", "Modified_Time:datetime:o" },
            new[] { "Accounts", "Account", "Owner:ownerlookup", "Account_Name:text:ru", "Website:website", "Phone:phone", "Industry:picklist::Retail|Services|Manufacturing",
                "Employees:integer", "Annual_Revenue:currency", "Created_Time:datetime:o", "Modified_Time:datetime:o" },
            new[] { "Contacts", "Contact", "Owner:ownerlookup", "First_Name:text", "Last_Name:text:r", "Full_Name:text:o", "Email:email:u", "Phone:phone",
                "Account_Name:lookup::Accounts", "Date_of_Birth:date", "Mailing_City:text", "Description:textarea", "Created_Time:datetime:o", "Modified_Time:datetime:o" },
        };

        class Org
        {
            public readonly Dictionary<string, List<JObject>> Data = Modules.ToDictionary(m => m[0], m => new List<JObject>());
            public readonly List<JObject> Users = new List<JObject>();
        }

        readonly Dictionary<string, Org> m_Orgs = new Dictionary<string, Org>();
        readonly Dictionary<string, string> m_RefreshTokens = new Dictionary<string, string>();
        readonly Tokens m_Codes = new Tokens(TimeSpan.FromMinutes(10));
        readonly Tokens m_Access;
        long m_NextId = 4150868000000200001;

        public Zoho(TimeSpan tokenLife) { m_Access = new Tokens(tokenLife); }

        static string Now() { return DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"); }
        static JObject Status(string code, string message, object details)
        {
            return new JObject { ["code"] = code, ["details"] = details == null ? new JObject() : JObject.FromObject(details), ["message"] = message, ["status"] = code == "SUCCESS" ? "success" : "error" };
        }

        Org OrgOf(string client)
        {
            Org org;
            if (!m_Orgs.TryGetValue(client, out org))
            {
                m_Orgs[client] = org = new Org();
                org.Users.Add(new JObject { ["id"] = (m_NextId++).ToString(), ["full_name"] = "Administrator", ["first_name"] = "", ["last_name"] = "Administrator",
                    ["email"] = "administrator@" + client, ["status"] = "active", ["role"] = new JObject { ["name"] = "CEO" }, ["profile"] = new JObject { ["name"] = "Administrator" } });
            }
            return org;
        }

        public bool Serve(Call c)
        {
            if (c.Path == "/oauth/v2/auth") { Authorize(c); return true; }
            if (c.Path == "/oauth/v2/token") { Token(c); return true; }
            if (c.Seg.Length < 3 || c.Seg[0] != "crm" || c.Seg[1] != "v2")
                return false;

            var client = m_Access.Owner(c.Bearer());
            if (client == null) { c.Reply(401, Status("INVALID_TOKEN", "invalid oauth token", null)); return true; }
            var org = OrgOf(client);
            string a = c.Seg[2], b = c.Seg.Length > 3 ? c.Seg[3] : null, call = c.Verb + " " + (c.Seg.Length > 4 ? "?" : b);
            var module = Modules.FirstOrDefault(m => m[0] == (a == "settings" && b == "fields" ? c.Query["module"] : a));

            if (a == "settings" && call == "GET modules")
                c.Reply(200, new { modules = Modules.Select((m, i) => ModuleJson(m, i)) });
            else if (a == "users" && call == "GET ")
                c.Reply(200, new { users = org.Users, info = new { per_page = 200, count = org.Users.Count, page = 1, more_records = false } });
            else if (module == null)
                c.Reply(400, Status("INVALID_MODULE", "the module name given seems to be invalid", null));
            else if (a == "settings" && call == "GET fields")
                c.Reply(200, new { fields = module.Skip(2).Select((f, i) => FieldJson(module, f, i)) });
            else if (call == "GET ")
                Page(c, org.Data[a]);
            else if (call == "POST " || call == "PUT " || call == "POST upsert")
                Write(c, org, module, call == "POST " ? "insert" : call == "PUT " ? "update" : "upsert");
            else if (call == "DELETE ")
                Delete(c, org.Data[a]);
            else
                c.Reply(400, Status("INVALID_URL_PATTERN", "Please check if the URL trying to access is a correct one", null));
            return true;
        }

        // The consent step: the stand-in consents at once and sends the browser back with a one-time code.
        void Authorize(Call c)
        {
            string client = c.Query["client_id"], redirect = c.Query["redirect_uri"];
            if (c.Query["response_type"] != "code" || string.IsNullOrEmpty(client) || string.IsNullOrEmpty(redirect))
            {
                c.Reply(400, new { error = "invalid_request" });
                return;
            }
            var code = m_Codes.Issue(client + "\n" + redirect);
            c.Reply(302, null, redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + code + "&location=us&accounts-server=" + HttpUtility.UrlEncode(c.Ctx.Request.Url.GetLeftPart(UriPartial.Authority)));
        }

        // expires_in is in milliseconds, as the client adds it with AddMilliseconds.
        void Token(Call c)
        {
            var q = c.Query;
            string client = q["client_id"], owner = client + "\n" + q["client_secret"], refresh = null, known;
            if (c.Verb != "POST" || string.IsNullOrEmpty(client) || string.IsNullOrEmpty(q["client_secret"]))
            {
                c.Reply(400, new { error = "invalid_client" });
                return;
            }
            if (q["grant_type"] == "authorization_code")
            {
                if (m_Codes.Owner(q["code"], true) != client + "\n" + q["redirect_uri"]) { c.Reply(400, new { error = "invalid_code" }); return; }
                m_RefreshTokens[refresh = Guid.NewGuid().ToString("N")] = owner;
                OrgOf(client);
            }
            else if (q["grant_type"] == "refresh_token")
            {
                if (!m_RefreshTokens.TryGetValue(q["refresh_token"] ?? "", out known) || known != owner) { c.Reply(400, new { error = "invalid_code" }); return; }
            }
            else
            {
                c.Reply(400, new { error = "unsupported_grant_type" });
                return;
            }
            var token = new JObject { ["access_token"] = m_Access.Issue(client) };
            if (refresh != null)
                token["refresh_token"] = refresh;
            token["expires_in_sec"] = (int)m_Access.Life.TotalSeconds;
            token["expires_in"] = (long)m_Access.Life.TotalMilliseconds;
            token["token_type"] = "Bearer";
            token["api_domain"] = c.Ctx.Request.Url.GetLeftPart(UriPartial.Authority);
            c.Reply(200, token);
        }

        static JObject ModuleJson(string[] m, int i)
        {
            return JObject.FromObject(new
            {
                id = (4150868000000002175L + i).ToString(), sequence_number = i + 1, api_supported = true, api_name = m[0], module_name = m[0], plural_label = m[0], singular_label = m[1],
                visibility = 1, deletable = true, creatable = true, quick_create = true, convertable = m[0] == "Leads", editable = true, viewable = true, global_search_supported = true,
                web_link = (string)null, modified_time = DateTime.Today, modified_by = (object)null, profiles = new[] { new { name = "Administrator", id = "4150868000000026011" } },
                arguments = new object[0], parent_module = new { }, generated_type = "default"
            });
        }

        static readonly Dictionary<string, string> JsonTypes = new Dictionary<string, string>
        { { "boolean", "boolean" }, { "integer", "integer" }, { "currency", "double" }, { "lookup", "jsonobject" }, { "ownerlookup", "jsonobject" } };

        static JObject FieldJson(string[] module, string spec, int i)
        {
            var p = spec.Split(':');
            string flags = p.Length > 2 ? p[2] : "", extra = p.Length > 3 ? p[3] : null, jsonType;
            var field = JObject.FromObject(new
            {
                id = (4150868000000002500L + 100 * Array.IndexOf(Modules, module) + i).ToString(), api_name = p[0], field_label = p[0].Replace('_', ' '),
                data_type = p[1], json_type = JsonTypes.TryGetValue(p[1], out jsonType) ? jsonType : "string",
                length = p[1] == "textarea" ? 32000 : p[1] == "integer" ? 9 : p[1] == "boolean" ? 5 : 255,
                pick_list_values = p[1] == "picklist" ? extra.Split('|').Select(v => new { display_value = v, actual_value = v }).ToArray() : new object[0],
                custom_field = false, visible = true, read_only = flags.Contains('o'), unique_value = flags.Contains('u'), required = flags.Contains('r'), formula = new { }
            });
            field["lookup"] = p[1] == "lookup" ? JObject.FromObject(new { module = extra, api_name = p[0], display_label = p[0].Replace('_', ' '), id = field["id"] }) : new JObject();
            return field;
        }

        void Page(Call c, List<JObject> records)
        {
            int page, perPage;
            if (!int.TryParse(c.Query["page"] ?? "1", out page) || !int.TryParse(c.Query["per_page"] ?? "200", out perPage) || page < 1 || perPage < 1)
            {
                c.Reply(400, Status("INVALID_DATA", "invalid page or per_page", null));
                return;
            }
            perPage = Math.Min(perPage, 200);
            var fields = c.Query["fields"] == null ? null : c.Query["fields"].Split(',').Concat(new[] { "id" }).ToList();
            var rows = records.Skip((page - 1) * perPage).Take(perPage)
                .Select(r => fields == null ? r : new JObject(r.Properties().Where(pr => fields.Contains(pr.Name)))).ToList();
            // No records: Zoho answers 204 with no body.
            if (rows.Count == 0)
                c.Reply(204, null);
            else
                c.Reply(200, new { data = rows, info = new { per_page = perPage, count = rows.Count, page, more_records = records.Count > page * perPage } });
        }

        void Write(Call c, Org org, string[] module, string mode)
        {
            var body = c.Json();
            var data = body == null ? null : body["data"] as JArray;
            if (data == null)
            {
                c.Reply(400, Status("REQUIRED_PARAM_MISSING", "One of the expected parameter is missing", new { param = "data" }));
                return;
            }
            var uniques = module.Skip(2).Where(f => f.Split(':').Length > 2 && f.Split(':')[2].Contains('u')).Select(f => f.Split(':')[0]).ToList();
            var duplicateCheck = body["duplicate_check_fields"] is JArray ? body["duplicate_check_fields"].Select(t => (string)t).ToList() : uniques;
            var results = data.Select(d => d is JObject ? WriteOne(org, module, (JObject)d, mode, uniques, duplicateCheck) : Status("INVALID_DATA", "invalid data", null)).ToList();
            bool any = results.Any(r => (string)r["status"] == "success");
            c.Reply(!any ? 400 : mode == "insert" ? 201 : 200, new { data = results });
        }

        JObject WriteOne(Org org, string[] module, JObject input, string mode, List<string> uniques, List<string> duplicateCheck)
        {
            var records = org.Data[module[0]];
            var id = (string)input["id"];
            JObject target = null;
            if (mode == "update" && id == null)
                return Status("MANDATORY_NOT_FOUND", "required field not found", new { api_name = "id" });
            if (mode != "insert" && id != null && (target = records.Find(r => (string)r["id"] == id)) == null)
                return Status("INVALID_DATA", "the id given seems to be invalid", new { id });
            if (mode == "upsert" && target == null)
                target = records.Find(r => duplicateCheck.Any(f => !IsBlank(input[f]) && string.Equals(Text(r[f]), Text(input[f]), StringComparison.OrdinalIgnoreCase)));

            var record = target == null ? new JObject() : (JObject)target.DeepClone();
            foreach (var p in module.Skip(2).Select(f => f.Split(':')).Where(p => input[p[0]] != null && !(p.Length > 2 && p[2].Contains('o'))))
            {
                var value = input[p[0]];
                if (p[1] == "lookup" || p[1] == "ownerlookup")
                {
                    var refId = Text(value);
                    var hit = IsBlank(refId) ? null : (p[1] == "ownerlookup" ? org.Users : org.Data[p[3]]).Find(r => (string)r["id"] == refId);
                    if (hit == null && !IsBlank(refId))
                        return Status("INVALID_DATA", "the related id given seems to be invalid", new { api_name = p[0], id = refId });
                    value = hit == null ? JValue.CreateNull() : p[1] == "ownerlookup"
                        ? (JToken)new JObject { ["name"] = hit["full_name"], ["id"] = refId, ["email"] = hit["email"] }
                        : new JObject { ["name"] = NameOf(Modules.First(m => m[0] == p[3]), hit), ["id"] = refId };
                }
                record[p[0]] = value;
            }
            if (target == null)
                foreach (var p in module.Skip(2).Select(f => f.Split(':')).Where(p => p.Length > 2 && p[2].Contains('r') && IsBlank(record[p[0]])))
                    return Status("MANDATORY_NOT_FOUND", "required field not found", new { api_name = p[0] });
            foreach (var f in uniques)
            {
                var other = IsBlank(record[f]) ? null : records.Find(r => r != target && string.Equals(Text(r[f]), Text(record[f]), StringComparison.OrdinalIgnoreCase));
                if (other != null)
                    return Status("DUPLICATE_DATA", "duplicate data", new { api_name = f, id = other["id"] });
            }

            var now = Now();
            if (target == null)
            {
                record["id"] = (m_NextId++).ToString();
                record["Created_Time"] = now;
                if (IsBlank(record["Owner"]))
                    record["Owner"] = new JObject { ["name"] = org.Users[0]["full_name"], ["id"] = org.Users[0]["id"], ["email"] = org.Users[0]["email"] };
            }
            record["Modified_Time"] = now;
            if (module.Any(f => f.StartsWith("Full_Name:")))
                record["Full_Name"] = ((string)record["First_Name"] + " " + (string)record["Last_Name"]).Trim();
            if (target == null)
                records.Add(record);
            else
                records[records.IndexOf(target)] = record;

            var result = Status("SUCCESS", target == null ? "record added" : "record updated",
                new { Modified_Time = now, Modified_By = record["Owner"], Created_Time = record["Created_Time"], id = record["id"], Created_By = record["Owner"] });
            if (mode == "upsert")
                result["action"] = target == null ? "insert" : "update";
            return result;
        }

        // The record's name as the client reads it (Metadata.NameFieldName): Full_Name for Contacts, <Singular>_Name for default modules.
        static string NameOf(string[] module, JObject record)
        {
            return (string)(record[module[0] == "Contacts" ? "Full_Name" : module[1] + "_Name"] ?? record["Full_Name"]) ?? "";
        }

        static bool IsBlank(JToken t) { return t == null || t.Type == JTokenType.Null || (t.Type == JTokenType.String && (string)t == ""); }
        static bool IsBlank(string s) { return string.IsNullOrEmpty(s); }
        static string Text(JToken t) { return IsBlank(t) ? null : t.Type == JTokenType.Object ? (string)t["id"] : t.ToString(); }

        void Delete(Call c, List<JObject> records)
        {
            var ids = (c.Query["ids"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (ids.Length == 0)
            {
                c.Reply(400, Status("REQUIRED_PARAM_MISSING", "One of the expected parameter is missing", new { param = "ids" }));
                return;
            }
            var results = ids.Select(id => records.RemoveAll(r => (string)r["id"] == id) > 0
                ? Status("SUCCESS", "record deleted", new { id }) : Status("INVALID_DATA", "the id given seems to be invalid", new { id })).ToList();
            c.Reply(results.Any(r => (string)r["status"] == "success") ? 200 : 400, new { data = results });
        }
    }
}
