// Stand-in for the ACT! SDK, written from the project's calls: field descriptors, records, links and lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.Companies;
using Act.Framework.Entities;
using Act.Framework.Groups;
using Act.Framework.Opportunities;
using Act.Framework.SupplementalFiles;
using Act.Framework.Users;
using Act.Shared.Collections;

namespace Act.Framework.ComponentModel
{
    public enum FieldDataType { YesNo = 0, Character = 1, Memo = 5, Url = 6, Number = 7, Currency = 9, Date = 10, DateTime = 11, Email = 16, Phone = 17 }

    public enum AggregationType { NoAggregation }

    /// <summary>Describes one stored field; reading or writing an entity through it reads or writes the stored value.</summary>
    public class DBFieldDescriptor
    {
        internal bool Hidden, Required;
        internal int Length;
        internal string PickList;

        public string Name => TableName + "." + ColumnName;
        public string DisplayName { get; internal set; }
        public string ColumnName { get; internal set; }
        public string TableName { get; internal set; }
        public Type PropertyType { get; internal set; }
        public FieldDataType ACTFieldType { get; internal set; }
        public bool IsReadOnly { get; internal set; }
        public bool IsCustom { get; internal set; }
        public bool DesignTimeOnly => false;

        public object GetValue(object entity)
        {
            return ((Entity)entity).Get(ColumnName);
        }

        public void SetValue(object entity, object value)
        {
            if (IsReadOnly) throw new InvalidOperationException("The field " + DisplayName + " is read-only.");
            ((Entity)entity).Set(ColumnName, ActDb.Convert(value, PropertyType));
        }
    }

    public class SortCriteria
    {
        internal readonly DBFieldDescriptor Field;
        internal readonly ListSortDirection Direction;

        public SortCriteria(DBFieldDescriptor field, ListSortDirection direction)
        {
            Field = field;
            Direction = direction;
        }
    }

    public abstract class DataManager
    {
        internal ActDb Db;
    }
}

namespace Act.Framework.Entities
{
    /// <summary>A stored record: its values by column, with the links to other records as lists of ids.</summary>
    public abstract class Entity
    {
        internal ActDb Db;
        internal string Table;
        internal readonly Dictionary<string, object> V = new Dictionary<string, object>();

        public Guid ID { get; internal set; }
        public DateTime CreateDate => G<DateTime>("CREATEDATE");
        public DateTime EditDate => G<DateTime>("EDITDATE");

        public virtual void Update()
        {
            Db.Put(this);
        }

        internal virtual object Get(string column)
        {
            object v;
            V.TryGetValue(column, out v);
            return v;
        }

        internal void Set(string column, object value)
        {
            V[column] = value;
            Db.Dirty = true;
        }

        internal T G<T>(string column)
        {
            object v = Get(column);
            return v == null ? default(T) : (T)v;
        }

        internal Guid[] Ids(string table)
        {
            return G<Guid[]>(table) ?? new Guid[0];
        }

        internal L Links<L>(string table, SortCriteria[] sort = null) where L : DataList, new()
        {
            return Db.ByID<L>(table, sort, Ids(table));
        }

        /// <summary>The linked records, or null when there are none.</summary>
        internal L Opt<L>(string table) where L : DataList, new()
        {
            return Ids(table).Length == 0 ? null : Links<L>(table);
        }

        internal void SetLinks(string table, DataList list)
        {
            Set(table, list == null ? null : list.Cast<Entity>().Select(e => e.ID).ToArray());
        }

        internal void Relink(string table, Guid[] add, Guid[] remove)
        {
            Set(table, Ids(table).Union(add ?? new Guid[0]).Except(remove ?? new Guid[0]).ToArray());
        }

        internal Attachment Att
        {
            get
            {
                string file = G<string>("ATTACHFILE");
                return file == null ? null : new Attachment { DisplayName = G<string>("ATTACHNAME"), FileName = file, Shortcut = G<bool>("ATTACHSHORTCUT") };
            }
            set
            {
                Set("ATTACHNAME", value?.DisplayName);
                Set("ATTACHFILE", value?.FileName);
                Set("ATTACHSHORTCUT", value?.Shortcut);
            }
        }
    }

    /// <summary>A history or note: linked to contacts, companies, groups and opportunities, with an optional attachment.</summary>
    public abstract class LinkedEntity : Entity
    {
        public ContactList ContactList { get { return Opt<ContactList>(ActDb.TContact); } set { SetLinks(ActDb.TContact, value); } }
        public CompanyList CompanyList { get { return Opt<CompanyList>(ActDb.TCompany); } set { SetLinks(ActDb.TCompany, value); } }
        public GroupList GroupList { get { return Opt<GroupList>(ActDb.TGroup); } set { SetLinks(ActDb.TGroup, value); } }
        public OpportunityList OpportunityList { get { return Opt<OpportunityList>(ActDb.TOpportunity); } set { SetLinks(ActDb.TOpportunity, value); } }
        public Attachment Attachment { get { return Att; } set { Att = value; } }
        public Guid ManageUserID { get { return G<Guid>("MANAGEUSERID"); } set { Set("MANAGEUSERID", value); } }
        public Guid CreateUserID { get { return G<Guid>("CREATEUSERID"); } set { Set("CREATEUSERID", value); } }
    }
}

namespace Act.Framework.MutableEntities
{
    [Flags]
    public enum MutableEntityTypes { Contact = 1, Company = 2, Group = 4, Opportunity = 8 }

    public class MutableEntityFieldDescriptor : DBFieldDescriptor { }

    public abstract class MutableEntity : Entity
    {
        public Guid RecordManagerID => G<Guid>("RECORDMANAGERID");

        public void SetRecordManager(User user)
        {
            Set("RECORDMANAGERID", user.ID);
        }
    }
}

namespace Act.Shared.Collections
{
    /// <summary>A list of records; AddNew creates a record through the list's creator (secondary contacts).</summary>
    public class DataList : BindingList<object>
    {
        internal Func<object> Creator;

        protected override object AddNewCore()
        {
            if (Creator == null) return base.AddNewCore();
            object o = Creator();
            Add(o);
            return o;
        }
    }

    public class DataList<T> : DataList
    {
        public new T this[int index] => (T)base[index];
    }
}
