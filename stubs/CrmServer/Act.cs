// Part of the stand-in CRM server (see Program.cs): the Act! Web API (017) and the AE cloud API (018).
// Act! Web API, base URL = the connection's URL (e.g. http://127.0.0.1:8765):
//   GET /authorize (Basic user:password, header Act-Database-Name) -> the bearer token as plain text
//   with Bearer: /api/{Object}[/{id}] GET (?$skip&$top[&groupId][&$filter]) POST PUT DELETE,
//   GET /api/Contacts/{id}/Notes, GET /api/metadata/fields?recordType=Contact
// AE, base URL http://127.0.0.1:8765/act/api/ with Basic apiKey:devKey on every call:
//   /act/api/{Object}[/{id}] GET (?$skip&$top[&groupId][&completed=true][&$filter]) POST PUT DELETE, GET /act/api/Metadata
// Objects are kept as sent, with the service's own fields (Id, Created, HierarchyLevel, Duration, linked
// contacts' DisplayName) set here. One store per Act! database and per AE API key.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CrmServer
{
    class Act
    {
        readonly Tokens m_Bearers;
        readonly Dictionary<string, string> m_Passwords = new Dictionary<string, string>();
        readonly Dictionary<string, Dictionary<string, List<JObject>>> m_Stores = new Dictionary<string, Dictionary<string, List<JObject>>>();

        public Act(TimeSpan tokenLife) { m_Bearers = new Tokens(tokenLife); }

        static object Message(string text) { return new { Message = text }; }
        static bool Is(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        static JToken Prop(JObject o, string name) { return o.GetValue(name, StringComparison.OrdinalIgnoreCase); }
        static string Id(JObject o) { return (string)Prop(o, "Id"); }

        public bool Serve(Call c)
        {
            var s = c.Seg;
            if (s.Length == 1 && Is(s[0], "authorize"))
                SignIn(c);
            else if (s.Length > 0 && Is(s[0], "api"))
            {
                var store = m_Bearers.Owner(c.Bearer());
                if (store == null)
                    c.Reply(401, Message("Authorization has been denied for this request."));
                else
                    Entities(c, Store(store), s.Skip(1).ToArray());
            }
            else if (s.Length > 1 && Is(s[0], "act") && Is(s[1], "api"))
            {
                var key = c.Basic();
                if (key == null || !Known("ae", key[0], key[1]))
                    c.Reply(401, Message("Authorization has been denied for this request."));
                else
                    Entities(c, Store("ae|" + key[0]), s.Skip(2).ToArray());
            }
            else
                return false;
            return true;
        }

        // A user's first sign-in to a database sets the password that later sign-ins must give.
        bool Known(string scope, string user, string password)
        {
            string known;
            if (string.IsNullOrEmpty(user))
                return false;
            if (!m_Passwords.TryGetValue(scope + "|" + user, out known))
                m_Passwords[scope + "|" + user] = known = password;
            return known == password;
        }

        Dictionary<string, List<JObject>> Store(string name)
        {
            Dictionary<string, List<JObject>> store;
            if (!m_Stores.TryGetValue(name, out store))
                m_Stores[name] = store = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
            return store;
        }

        static List<JObject> Collection(Dictionary<string, List<JObject>> store, string name)
        {
            List<JObject> list;
            if (!store.TryGetValue(name, out list))
                store[name] = list = new List<JObject>();
            return list;
        }

        void SignIn(Call c)
        {
            var database = c.Header("Act-Database-Name");
            var user = c.Basic();
            if (string.IsNullOrEmpty(database))
                c.Reply(400, Message("The Act-Database-Name header is missing."));
            else if (user == null || !Known("aw|" + database, user[0], user[1]))
                c.Reply(401, Message("Invalid user name or password."));
            else
                c.Reply(200, m_Bearers.Issue("aw|" + database));
        }

        void Entities(Call c, Dictionary<string, List<JObject>> store, string[] s)
        {
            if (s.Length == 2 && Is(s[0], "metadata") && Is(s[1], "fields") && c.Verb == "GET")
            {
                c.Reply(200, Fields(store, c.Query["recordType"] ?? "Contact"));
                return;
            }
            if (s.Length == 0 || s.Length > 3 || (s.Length == 3 && !(Is(s[0], "Contacts") && Is(s[2], "Notes") && c.Verb == "GET")))
            {
                c.Reply(404, Message("No HTTP resource was found that matches the request URI."));
                return;
            }
            var list = Collection(store, s[0]);
            var record = s.Length > 1 ? list.Find(r => Id(r) == s[1]) : null;
            if (s.Length > 1 && record == null)
            {
                c.Reply(404, Message(string.Format("No {0} record with id {1}.", s[0], s[1])));
                return;
            }
            if (s.Length == 3)
            {
                c.Reply(200, Collection(store, "Notes").Where(n => Linked(n, s[1])));
                return;
            }

            JObject body = null;
            if (c.Verb == "POST" || c.Verb == "PUT")
            {
                if ((body = c.Json()) == null)
                {
                    c.Reply(400, Message("The request is invalid."));
                    return;
                }
                body.Properties().Where(p => Is(p.Name, "Id") || Is(p.Name, "Created")).ToList().ForEach(p => p.Remove());
            }
            switch (c.Verb + (record == null ? "" : " id"))
            {
                case "GET":
                    Select(c, store, s[0], list);
                    break;
                case "GET id":
                    c.Reply(200, record);
                    break;
                case "POST":
                    var merged = new JObject { ["Id"] = Guid.NewGuid().ToString("D"), ["Created"] = DateTime.UtcNow };
                    merged.Merge(body);
                    if (Complete(c, store, s[0], merged))
                    {
                        list.Add(merged);
                        c.Reply(201, merged);
                    }
                    break;
                case "PUT id":
                    merged = (JObject)record.DeepClone();
                    merged.Merge(body, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                    if (Complete(c, store, s[0], merged))
                    {
                        list[list.IndexOf(record)] = merged;
                        c.Reply(200, merged);
                    }
                    break;
                case "DELETE id":
                    list.Remove(record);
                    foreach (var r in store.Values.SelectMany(l => l))
                        (Prop(r, "Contacts") as JArray)?.Where(ic => ic is JObject && Id((JObject)ic) == s[1]).ToList().ForEach(ic => ic.Remove());
                    c.Reply(200, ResponseMessage(c));
                    break;
                default:
                    c.Reply(405, Message(string.Format("The requested resource does not support http method '{0}'.", c.Verb)));
                    break;
            }
        }

        // Sets what the service works out itself; refuses links to contacts that do not exist and unknown parents.
        static bool Complete(Call c, Dictionary<string, List<JObject>> store, string collection, JObject record)
        {
            foreach (var link in (Prop(record, "Contacts") as JArray ?? new JArray()).OfType<JObject>())
            {
                var contact = Collection(store, "Contacts").Find(r => Id(r) == Id(link));
                if (contact == null)
                {
                    c.Reply(400, Message(string.Format("Contact {0} does not exist.", Id(link))));
                    return false;
                }
                link["DisplayName"] = ((string)Prop(contact, "FirstName") + " " + (string)Prop(contact, "LastName")).Trim();
            }
            if (Is(collection, "Groups"))
            {
                var parentId = (string)Prop(record, "ParentID");
                var parent = string.IsNullOrEmpty(parentId) ? null : Collection(store, "Groups").Find(g => Id(g) == parentId);
                if (!string.IsNullOrEmpty(parentId) && (parent == null || parentId == Id(record)))
                {
                    c.Reply(400, Message(string.Format("Parent group {0} does not exist.", parentId)));
                    return false;
                }
                record["HierarchyLevel"] = parent == null ? 0 : (int)(Prop(parent, "HierarchyLevel") ?? 0) + 1;
            }
            DateTime start, end;
            if (DateTime.TryParse((string)Prop(record, "StartTime"), out start) && DateTime.TryParse((string)Prop(record, "EndTime"), out end) && end >= start)
                record["Duration"] = (end - start).ToString();
            return true;
        }

        static bool Linked(JObject record, string contactId)
        {
            return (Prop(record, "Contacts") as JArray ?? new JArray()).OfType<JObject>().Any(ic => Id(ic) == contactId);
        }

        // GET on a collection: group members, open/completed interactions, $filter, then the $skip/$top page.
        static void Select(Call c, Dictionary<string, List<JObject>> store, string collection, List<JObject> list)
        {
            IEnumerable<JObject> rows = list;
            var groupId = c.Query["groupId"];
            if (!string.IsNullOrEmpty(groupId) && Is(collection, "Contacts"))
            {
                var group = Collection(store, "Groups").Find(g => Id(g) == groupId);
                if (group == null)
                {
                    c.Reply(404, Message(string.Format("No Groups record with id {0}.", groupId)));
                    return;
                }
                rows = rows.Where(r => Linked(group, Id(r)));
            }
            // AE lists open interactions unless completed=true is asked for.
            if (Is(collection, "Interactions") && c.Query["completed"] != "true")
                rows = rows.Where(r => (bool?)Prop(r, "isCompleted") != true);
            var filter = c.Query["$filter"];
            if (!string.IsNullOrEmpty(filter))
            {
                var terms = Regex.Split(filter.Trim(), @"\s+and\s+", RegexOptions.IgnoreCase).Select(t => Regex.Match(t, @"^(\w+)\s+eq\s+'?(.*?)'?$", RegexOptions.IgnoreCase)).ToList();
                if (terms.Any(m => !m.Success))
                {
                    c.Reply(400, Message("The query specified in the URI is not valid: " + filter));
                    return;
                }
                rows = rows.Where(r => terms.All(m => Is(Convert.ToString(Prop(r, m.Groups[1].Value)), m.Groups[2].Value)));
            }
            int skip, top;
            rows = rows.Skip(int.TryParse(c.Query["$skip"], out skip) ? skip : 0);
            if (int.TryParse(c.Query["$top"], out top))
                rows = rows.Take(top);
            c.Reply(200, rows.ToList());
        }

        // The fields that records of this type hold, custom fields named "customFields/<name>".
        static List<object> Fields(Dictionary<string, List<JObject>> store, string recordType)
        {
            var records = store.ContainsKey(recordType) ? store[recordType] : Collection(store, recordType + "s");
            var names = records.SelectMany(r => r.Properties().SelectMany(p => Is(p.Name, "CustomFields") && p.Value is JObject
                ? ((JObject)p.Value).Properties().Select(cf => "customFields/" + cf.Name) : new[] { p.Name })).Distinct();
            return names.Select(n => (object)new { Name = n, DisplayName = n.Substring(n.IndexOf('/') + 1), RecordType = recordType, IsCustomField = n.StartsWith("customFields/") }).ToList();
        }

        static object ResponseMessage(Call c)
        {
            var version = new { Major = 1, Minor = 1, Build = -1, Revision = -1, MajorRevision = -1, MinorRevision = -1 };
            return new
            {
                Version = version,
                Content = new { Headers = new[] { "Content-Type: application/json; charset=utf-8" } },
                StatusCode = 200,
                ReasonPhrase = "OK",
                Headers = new string[0],
                RequestMessage = new { Version = version, Content = (object)null, Method = new { Method = c.Verb }, RequestUri = c.Ctx.Request.Url.ToString(), Headers = new string[0], Properties = new { } },
                IsSuccessStatusCode = true
            };
        }
    }
}
