// Stand-in for the ACT! SDK, written from the project's calls: users, roles, lookups, pick lists and custom tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Act.Framework.Companies;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.CustomEntities;
using Act.Framework.Entities;
using Act.Framework.Groups;
using Act.Framework.Lookups;
using Act.Framework.MutableEntities;
using Act.Framework.Opportunities;
using Act.Framework.Roles;
using Act.Framework.Users;
using Act.Shared.Collections;

namespace Act.Framework.Users
{
    public enum Status { Active, Inactive }

    public class User : Entity
    {
        public string UserLogOn { get { return G<string>("LOGON"); } set { Set("LOGON", value); } }
        public string DisplayName { get { return G<string>("DISPLAYNAME"); } set { Set("DISPLAYNAME", value); } }
        public Status Status { get { return (Status)G<int>("STATUS"); } set { Set("STATUS", (int)value); } }
        public Role Role { get { return RoleManager.All.FirstOrDefault(r => r.Name == G<string>("ROLE")); } set { Set("ROLE", value?.Name); } }
        public Contact Contact => (Contact)Db.Find(ActDb.TContact, G<Guid>("CONTACTID"));
    }

    public class UserManager : DataManager
    {
        public User[] Users => Db.Table(ActDb.TUser).Cast<User>().ToArray();

        /// <summary>A new user comes with a contact record of their own; a log-on name is taken only once.</summary>
        public User CreateUser(string logOn, string password, Role role, ContactName name, Status status, bool option1, bool option2)
        {
            if (Users.Any(u => string.Equals(u.UserLogOn, logOn, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("The user " + logOn + " exists already.");
            var c = (Contact)Db.New(ActDb.TContact);
            c.FullName = name.FullName;
            c.Update();
            var u = (User)Db.New(ActDb.TUser);
            u.UserLogOn = logOn;
            u.Set("PASSWORD", password);
            u.Role = role;
            u.DisplayName = name.FullName;
            u.Status = status;
            u.Set("CONTACTID", c.ID);
            u.Update();
            return u;
        }

        public void ModifyUserPassword(User user, string password)
        {
            user.Set("PASSWORD", password);
            Db.Save();
        }

        public void DeleteUsersRecords(User user) => Db.Remove(user);
    }
}

namespace Act.Framework.Roles
{
    public class Role
    {
        public string Name { get; internal set; }
    }

    public class RoleManager : DataManager
    {
        internal static readonly Role[] All = new[] { "Administrator", "Manager", "Standard", "Restricted" }.Select(n => new Role { Name = n }).ToArray();

        public Role[] GetRolesList() => All.ToArray();
        public Role Role_Standard => All[2];
    }
}

namespace Act.Framework.Lookups
{
    public enum LogicalOperator { AND, OR }

    public enum OperatorEnum { Equal }

    public class CriteriaColumn
    {
        internal string Table, Column;
    }

    public class Criteria
    {
        internal readonly LogicalOperator Logical;
        internal readonly CriteriaColumn Column;
        internal readonly object Value;

        public Criteria(LogicalOperator logical, byte openGroups, byte closeGroups, CriteriaColumn column, OperatorEnum op, object value)
        {
            Logical = logical;
            Column = column;
            Value = value;
        }
    }

    /// <summary>The records that a lookup found.</summary>
    public class Lookup
    {
        internal ActDb Db;
        internal List<Entity> Found;

        public ContactList GetContacts(SortCriteria[] sort) => Db.List<ContactList>(Found, sort);
        public CompanyList GetCompanies(SortCriteria[] sort) => Db.List<CompanyList>(Found, sort);
        public GroupList GetGroups(SortCriteria[] sort) => Db.List<GroupList>(Found, sort);
        public OpportunityList GetOpportunities(SortCriteria[] sort) => Db.List<OpportunityList>(Found, sort);
    }

    /// <summary>Looks records up by field values: equal ignoring case, criteria joined left to right by AND/OR.</summary>
    public class LookupManager : DataManager
    {
        public CriteriaColumn GetCriteriaColumn(string table, string column, bool option) => new CriteriaColumn { Table = table, Column = column };
        public CriteriaColumn GetCriteriaColumn(DBFieldDescriptor field) => new CriteriaColumn { Table = field.TableName, Column = field.ColumnName };
        public Lookup LookupContactsReplace(Criteria[] criteria, bool option1, bool option2) => Run(ActDb.TContact, criteria);
        public Lookup LookupCompaniesReplace(Criteria[] criteria) => Run(ActDb.TCompany, criteria);
        public Lookup LookupGroupsReplace(Criteria[] criteria) => Run(ActDb.TGroup, criteria);
        public Lookup LookupOpportunitiesReplace(Criteria[] criteria) => Run(ActDb.TOpportunity, criteria);

        Lookup Run(string table, Criteria[] criteria)
        {
            return new Lookup { Db = Db, Found = Db.Table(table).Where(e => criteria.Select((c, i) => new { c, i }).Aggregate(true, (r, x) =>
            {
                bool m = string.Equals(Convert.ToString(e.Get(x.c.Column.Column), CultureInfo.InvariantCulture),
                    Convert.ToString(x.c.Value, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
                return x.i == 0 ? m : x.c.Logical == LogicalOperator.AND ? r && m : r || m;
            })).ToList() };
        }
    }
}

namespace Act.Framework.PickLists
{
    public class PickListItem
    {
        public object Value { get; internal set; }
    }

    public class PickList
    {
        public string Name { get; internal set; }
        public PickListItem[] Items { get; internal set; }
        public bool IsEditable { get; internal set; }
        public bool IsAutoInsert { get; internal set; }
    }

    public class PickListManager : DataManager
    {
        public PickList GetPickList(string name) => Db.PickLists.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        public PickList GetPickList(DBFieldDescriptor field) => field.PickList == null ? null : GetPickList(field.PickList);
    }
}

namespace Act.Framework.CustomEntities
{
    public class CustomEntityDescriptor
    {
        public string Name { get; internal set; }
        public MutableEntityTypes ParentEntity { get; internal set; }
    }

    public class CustomEntityFieldDescriptor : DBFieldDescriptor { }

    /// <summary>A record of a custom table, linked to contacts, companies, groups and opportunities.</summary>
    public class CustomSubEntity : Entity
    {
        public ContactList GetContacts(SortCriteria[] sort) => Links<ContactList>(ActDb.TContact, sort);
        public CompanyList GetCompanies(SortCriteria[] sort) => Links<CompanyList>(ActDb.TCompany, sort);
        public GroupList GetGroups(SortCriteria[] sort) => Links<GroupList>(ActDb.TGroup, sort);
        public OpportunityList GetOpportunities(SortCriteria[] sort) => Links<OpportunityList>(ActDb.TOpportunity, sort);
        public void SetContacts(ContactList contacts) => SetLinks(ActDb.TContact, contacts);
        public void SetCompanies(CompanyList companies) => SetLinks(ActDb.TCompany, companies);
        public void SetGroups(GroupList groups) => SetLinks(ActDb.TGroup, groups);
        public void SetOpportunities(OpportunityList opportunities) => SetLinks(ActDb.TOpportunity, opportunities);
    }

    public class CustomEntityList<T> : DataList<T> where T : CustomSubEntity { }

    public class CustomEntityManager : DataManager
    {
        public CustomEntityDescriptor[] GetCustomSubEntities() => Db.CustomTables.ToArray();
        public CustomEntityDescriptor GetCustomEntityDescriptor(string name) => Db.CustomTables.FirstOrDefault(d => d.Name == name);
        public CustomSubEntityManager<T> GetSubEntityManager<T>(CustomEntityDescriptor descriptor) where T : CustomSubEntity =>
            new CustomSubEntityManager<T> { Db = Db, Table = descriptor.Name };
    }

    public class CustomSubEntityManager<T> : DataManager where T : CustomSubEntity
    {
        internal string Table;

        public T CreateCustomEntity() => (T)Db.New(Table);
        public CustomEntityList<T> GetCustomEntities(SortCriteria[] sort) => Db.List<CustomEntityList<T>>(Db.Table(Table), sort);
        public CustomEntityList<T> GetCustomEntitiesByID(SortCriteria[] sort, params Guid[] ids) => Db.ByID<CustomEntityList<T>>(Table, sort, ids);
        public void DeleteCustomEntity(T entity) => Db.Remove(entity);
        public CustomEntityFieldDescriptor[] GetCustomEntityFieldDescriptors() => Db.Descriptors<CustomEntityFieldDescriptor>(Table);
    }
}
