// Stand-in for the ACT! SDK, written from the project's calls: the database, kept in memory and in the XML file that the connection names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Act.Framework.Activities;
using Act.Framework.Companies;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.CustomEntities;
using Act.Framework.Entities;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.MutableEntities;
using Act.Framework.Notes;
using Act.Framework.Opportunities;
using Act.Framework.PickLists;
using Act.Framework.Users;
using Act.Shared.Collections;

namespace Act.Framework
{
    /// <summary>
    /// The file: &lt;actdb schema="x.y"&gt; holding &lt;field table name display type length required/&gt; (custom fields),
    /// &lt;customtable name parent/&gt;, &lt;picklist name editable autoinsert fields="TABLE.COLUMN ..."&gt;&lt;item/&gt;,
    /// &lt;process name&gt;&lt;stage/&gt; and one &lt;record table id COLUMN="value" .../&gt; per stored record.
    /// </summary>
    internal class ActDb
    {
        internal const string TContact = "TBL_CONTACT", TCompany = "TBL_COMPANY", TGroup = "TBL_GROUP", TOpportunity = "TBL_OPPORTUNITY",
            THistory = "TBL_HISTORY", TNotes = "TBL_NOTES", TActivity = "TBL_ACTIVITY", TProduct = "TBL_PRODUCT",
            TOppProduct = "TBL_OPPORTUNITY_PRODUCT", TUser = "TBL_USER";
        const string Links = "TBL_CONTACT=:L;TBL_COMPANY=:L;TBL_GROUP=:L;TBL_OPPORTUNITY=:L;";
        const string Attach = "ATTACHNAME=:C;ATTACHFILE=:C;ATTACHSHORTCUT=:Y;";
        const string Dates = "CREATEDATE=Create Date:Tr;EDITDATE=Edit Date:Tr";

        // System fields as COLUMN=Display:Code[r]; a blank display hides the field (links, keys), r makes it read-only.
        static readonly Dictionary<string, string> Std = new Dictionary<string, string>
        {
            [TContact] = "NAMEPREFIX=Name Prefix:C;FIRSTNAME=First Name:C;MIDDLENAME=Middle Name:C;LASTNAME=Last Name:C;NAMESUFFIX=Suffix:C;" +
                "SALUTATION=Salutation:C;FULLNAME=Contact:C;COMPANYNAME=Company:C;DEPARTMENT=Department:C;JOBTITLE=Title:C;" +
                "BUSINESS_LINE1=Address 1:C;BUSINESS_LINE2=Address 2:C;BUSINESS_LINE3=Address 3:C;BUSINESS_CITY=City:C;BUSINESS_STATE=State:C;" +
                "BUSINESS_POSTALCODE=ZIP Code:C;BUSINESS_COUNTRYNAME=Country:C;BUSINESS_EMAIL=E-mail:E;PERSONAL_EMAIL=Personal E-mail:E;" +
                "BUSINESS_PHONE=Phone:P;BUSINESS_SUFFIX=Phone Ext.:C;FAX_PHONE=Fax:P;MOBILE_PHONE=Mobile Phone:P;HOME_PHONE=Home Phone:P;" +
                "CONTACTWEBADDRESS=Web Site:U;REFERREDBY=Referred By:C;CATEGORY=ID/Status:C;HOME_LINE1=Home Address 1:C;HOME_CITY=Home City:C;" +
                "HOME_POSTALCODE=Home ZIP Code:C;HOME_COUNTRYNAME=Home Country:C;COMPANYID=:G;PARENTID=:G;RECORDMANAGERID=:G;",
            [TCompany] = "NAME=Company:C;BUSINESS_PHONE=Phone:P;FAX_PHONE=Fax:P;WEBADDRESS=Web Site:U;REFERREDBY=Referred By:C;CATEGORY=ID/Status:C;" +
                "BUSINESS_LINE1=Address 1:C;BUSINESS_LINE2=Address 2:C;BUSINESS_CITY=City:C;BUSINESS_STATE=State:C;BUSINESS_POSTALCODE=ZIP Code:C;" +
                "BUSINESS_COUNTRYNAME=Country:C;DESCRIPTION=Description:M;INDUSTRY=Industry:C;TICKERSYMBOL=Ticker Symbol:C;SICCODE=SIC Code:C;" +
                "TERRITORY=Territory:C;REGION=Region:C;NUMEMPLOYEES=Number of Employees:N;REVENUE=Revenue:$;PARENTID=:G;RECORDMANAGERID=:G;",
            [TGroup] = "NAME=Group:C;DESCRIPTION=Description:M;PARENTID=:G;RECORDMANAGERID=:G;" + Links,
            [TOpportunity] = "NAME=Opportunity Name:C;STATUSNUM=Status:I;PROCESS=Process:Cr;STAGE=Stage:Cr;PROBABILITYPCT=Probability:N;" +
                "ESTIMATEDCLOSEDATE=Estimated Close Date:D;ISPRIVATE=Private:Y;DETAILS=Details:M;OPENDATE=Open Date:D;ACTUALCLOSEDATE=Actual Close Date:D;" +
                "CLOSEREASON=Reason:C;SOURCE=Source:C;COMPETITOR=Competitor:C;TOTALEXTENDEDAMT=Total:$r;COMPANY=Company:Cr;CONTACT=Contact:Cr;" +
                "STAGEID=:G;RECORDMANAGERID=:G;" + Links,
            [TProduct] = "NAME=Product Name:C;ITEMNUMBER=Item Number:C;COST=Cost:$;PRICE=Price:$;TYPE=Type:C;",
            [TOppProduct] = "NAME=Product Name:C;ITEMCODE=Item Number:C;QUANTITY=Quantity:N;UNITCOST=Cost:$;UNITPRICE=Price:$;DISCOUNT=Discount:N;" +
                "DISCOUNTPRICE=Adjusted Price:$r;EXTENDEDAMT=Amount:$r;PRODUCTID=:G;OPPORTUNITYID=:G;",
            [THistory] = "REGARDING=Regarding:C;DETAILS=Details:M;STARTTIME=Start Time:T;ENDTIME=End Time:T;HISTORYTYPE=:I;MANAGEUSERID=:G;CREATEUSERID=:G;" + Attach + Links,
            [TNotes] = "NOTETEXT=Note:M;DISPLAYDATE=Date:T;NOTETYPE=:I;MANAGEUSERID=:G;CREATEUSERID=:G;" + Attach + Links,
            [TActivity] = "TYPEID=:I;REGARDING=Regarding:C;DETAILS=Details:M;STARTTIME=Start Time:T;ENDTIME=End Time:T;LOCATION=Location:C;PRIORITY=Priority:C;" +
                "EXTERNALID=External ID:C;ISALARMED=Alarm:Y;ISCLEARED=Cleared:Y;ISEVENT=Event:Y;ISPRIVATE=Private:Y;ISTIMELESS=Timeless:Y;USEBANNER=Banner:Y;" +
                "LEADMINUTES=Lead Minutes:I;BANNERCOLOR=Banner Color:C;SOURCEID=:I;RECURPERIOD=:I;SCHEDULEDFOR=:G;" + Attach + Links,
            [TUser] = "LOGON=User Name:C;PASSWORD=:C;DISPLAYNAME=Display Name:C;ROLE=Role:C;STATUS=:I;CONTACTID=:G;",
        };
        static readonly Dictionary<string, Func<Entity>> Kinds = new Dictionary<string, Func<Entity>>
        {
            [TContact] = () => new Contact(), [TCompany] = () => new Company(), [TGroup] = () => new Group(),
            [TOpportunity] = () => new Opportunity(), [TProduct] = () => new Product(), [TOppProduct] = () => new OpportunityProduct(),
            [THistory] = () => new Histories.History(), [TNotes] = () => new Note(), [TActivity] = () => new Activity(), [TUser] = () => new User(),
        };
        const string Codes = "CMUEPNI$DTYGL";
        static readonly FieldDataType[] CodeTypes = { FieldDataType.Character, FieldDataType.Memo, FieldDataType.Url, FieldDataType.Email,
            FieldDataType.Phone, FieldDataType.Number, FieldDataType.Number, FieldDataType.Currency, FieldDataType.Date, FieldDataType.DateTime,
            FieldDataType.YesNo, FieldDataType.Character, FieldDataType.Character };
        static readonly Type[] CodeClr = { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(decimal),
            typeof(int), typeof(decimal), typeof(DateTime), typeof(DateTime), typeof(bool), typeof(Guid), typeof(Guid[]) };

        internal readonly string Path;
        internal readonly string SchemaVersion;
        internal readonly Dictionary<string, List<DBFieldDescriptor>> Fields = new Dictionary<string, List<DBFieldDescriptor>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, List<Entity>> rows = new Dictionary<string, List<Entity>>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<CustomEntityDescriptor> CustomTables = new List<CustomEntityDescriptor>();
        internal readonly List<PickList> PickLists = new List<PickList>();
        internal readonly List<Process> Processes = new List<Process>();
        internal User CurrentUser;
        internal bool Dirty;
        readonly XDocument doc;

        internal ActDb(string path)
        {
            Path = path;
            doc = XDocument.Load(path);
            XElement root = doc.Root;
            SchemaVersion = (string)root.Attribute("schema") ?? "0.0";
            foreach (var s in Std)
                AddFields(s.Key, s.Value);
            foreach (XElement x in root.Elements("customtable"))
            {
                CustomTables.Add(new CustomEntityDescriptor { Name = (string)x.Attribute("name"),
                    ParentEntity = (MutableEntityTypes)Enum.Parse(typeof(MutableEntityTypes), (string)x.Attribute("parent") ?? "Contact") });
                AddFields((string)x.Attribute("name"), Links);
            }
            foreach (XElement x in root.Elements("field"))
            {
                var t = (FieldDataType)Enum.Parse(typeof(FieldDataType), (string)x.Attribute("type") ?? "Character");
                int i = Array.IndexOf(CodeTypes, t);
                DBFieldDescriptor fd = AddField((string)x.Attribute("table"), (string)x.Attribute("name"), (string)x.Attribute("display") ?? (string)x.Attribute("name"), t, CodeClr[i]);
                fd.IsCustom = true;
                fd.Length = (int?)x.Attribute("length") ?? fd.Length;
                fd.Required = (bool?)x.Attribute("required") ?? false;
            }
            foreach (XElement x in root.Elements("picklist"))
            {
                var pl = new PickList { Name = (string)x.Attribute("name"), IsEditable = (bool?)x.Attribute("editable") ?? false,
                    IsAutoInsert = (bool?)x.Attribute("autoinsert") ?? false, Items = x.Elements("item").Select(i => new PickListItem { Value = i.Value }).ToArray() };
                PickLists.Add(pl);
                foreach (string f in ((string)x.Attribute("fields") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    DBFieldDescriptor fd = Field(f.Substring(0, f.LastIndexOf('.')), f.Substring(f.LastIndexOf('.') + 1));
                    if (fd != null) fd.PickList = pl.Name;
                }
            }
            foreach (XElement x in root.Elements("process"))
                AddProcess((string)x.Attribute("name"), x.Elements("stage").Select(s => s.Value));
            if (Processes.Count == 0)
                AddProcess("ACT! Sales Cycle", new[] { "Lead", "Qualified", "Proposal", "Negotiation", "Closed" });
            foreach (XElement x in root.Elements("record"))
            {
                Entity e = New((string)x.Attribute("table"));
                e.ID = Guid.Parse((string)x.Attribute("id"));
                foreach (XAttribute a in x.Attributes())
                {
                    DBFieldDescriptor fd = Field(e.Table, a.Name.LocalName);
                    if (fd != null) e.V[fd.ColumnName] = Parse(a.Value, fd.PropertyType);
                }
                Table(e.Table).Add(e);
            }
        }

        void AddFields(string table, string spec)
        {
            foreach (string f in (spec + Dates).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = f.Split('=', ':');
                int i = Codes.IndexOf(p[2][0]);
                AddField(table, p[0], p[1], CodeTypes[i], CodeClr[i]).IsReadOnly = p[2].EndsWith("r");
            }
        }

        DBFieldDescriptor AddField(string table, string column, string display, FieldDataType type, Type clr)
        {
            DBFieldDescriptor fd = table == TContact || table == TCompany || table == TGroup || table == TOpportunity ? new MutableEntityFieldDescriptor()
                : table == THistory ? new HistoryFieldDescriptor() : table == TNotes ? new NoteFieldDescriptor()
                : Kinds.ContainsKey(table) ? new DBFieldDescriptor() : new CustomEntityFieldDescriptor();
            fd.TableName = table;
            fd.ColumnName = column;
            fd.DisplayName = display;
            fd.Hidden = display.Length == 0;
            fd.ACTFieldType = type;
            fd.PropertyType = clr;
            fd.Length = clr == typeof(string) ? 128 : 0;
            if (!Fields.ContainsKey(table)) Fields[table] = new List<DBFieldDescriptor>();
            Fields[table].Add(fd);
            return fd;
        }

        void AddProcess(string name, IEnumerable<string> stages)
        {
            var p = new Process { Name = name };
            p.Stages = stages.Select(s => new Stage { Name = s, Process = p,
                ID = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(name + "/" + s))) }).ToArray();
            Processes.Add(p);
        }

        internal DBFieldDescriptor Field(string table, string column)
        {
            List<DBFieldDescriptor> l;
            return Fields.TryGetValue(table, out l) ? l.FirstOrDefault(f => f.ColumnName == column) : null;
        }

        internal D[] Descriptors<D>(string table) where D : DBFieldDescriptor
        {
            return Fields[table].Where(f => !f.Hidden).Cast<D>().ToArray();
        }

        internal static object Parse(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t == typeof(Guid)) return Guid.Parse(s);
            if (t == typeof(Guid[])) return s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToArray();
            if (t == typeof(DateTime)) return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return System.Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        internal static object Convert(object v, Type t)
        {
            if (v == null || v is DBNull) return null;
            if (t.IsInstanceOfType(v)) return v;
            return v is string ? Parse((string)v, t) : System.Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        static string Format(object v)
        {
            if (v is DateTime) return ((DateTime)v).ToString("o");
            if (v is Guid[]) return string.Join(" ", (Guid[])v);
            return System.Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal List<Entity> Table(string table)
        {
            List<Entity> l;
            if (!rows.TryGetValue(table, out l)) rows[table] = l = new List<Entity>();
            return l;
        }

        internal Entity New(string table)
        {
            Func<Entity> f;
            Entity e = Kinds.TryGetValue(table, out f) ? f() : new CustomSubEntity();
            e.Db = this;
            e.Table = table;
            e.ID = Guid.NewGuid();
            return e;
        }

        internal Entity Find(string table, Guid id)
        {
            return Table(table).FirstOrDefault(e => e.ID == id);
        }

        internal L List<L>(IEnumerable<Entity> items, SortCriteria[] sort = null) where L : DataList, new()
        {
            foreach (SortCriteria s in (sort ?? new SortCriteria[0]).Where(s => s != null && s.Field != null).Reverse())
                items = s.Direction == System.ComponentModel.ListSortDirection.Ascending
                    ? items.OrderBy(e => s.Field.GetValue(e), Comparer<object>.Default)
                    : items.OrderByDescending(e => s.Field.GetValue(e), Comparer<object>.Default);
            var l = new L();
            foreach (Entity e in items) l.Add(e);
            return l;
        }

        internal L ByID<L>(string table, SortCriteria[] sort, Guid[] ids) where L : DataList, new()
        {
            return List<L>(ids.Select(id => Find(table, id)).Where(e => e != null), sort);
        }

        /// <summary>The records of the table that link to x.</summary>
        internal L LinkedTo<L>(string table, Entity x, SortCriteria[] sort) where L : DataList, new()
        {
            return List<L>(Table(table).Where(e => e.Ids(x.Table).Contains(x.ID)), sort);
        }

        internal Stage Stage(Guid id)
        {
            return Processes.SelectMany(p => p.Stages).FirstOrDefault(s => s.ID == id);
        }

        internal Contact MyRecord()
        {
            Contact c = CurrentUser.Contact;
            if (c == null)
            {
                c = (Contact)New(TContact);
                c.FullName = CurrentUser.DisplayName ?? CurrentUser.UserLogOn;
                Put(c);
                CurrentUser.Set("CONTACTID", c.ID);
                Save();
            }
            return c;
        }

        /// <summary>Stores a new record or the changes of a stored one, and writes the file.</summary>
        internal void Put(Entity e)
        {
            List<Entity> l = Table(e.Table);
            if (!l.Contains(e))
            {
                l.Add(e);
                e.V["CREATEDATE"] = DateTime.Now;
            }
            e.V["EDITDATE"] = DateTime.Now;
            Save();
        }

        internal void Remove(Entity e)
        {
            Table(e.Table).Remove(e);
            Save();
        }

        internal void Save()
        {
            doc.Root.Elements("record").Remove();
            foreach (Entity e in rows.Values.SelectMany(l => l))
                doc.Root.Add(new XElement("record", new XAttribute("table", e.Table), new XAttribute("id", e.ID),
                    e.V.Where(v => v.Value != null).Select(v => new XAttribute(v.Key, Format(v.Value)))));
            doc.Save(Path);
            Dirty = false;
        }
    }
}
