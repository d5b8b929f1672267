// Stand-in for the ACT! SDK, written from the project's calls: contacts, companies, groups, opportunities and products.
using System;
using System.Linq;
using Act.Framework.Activities;
using Act.Framework.Companies;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.Entities;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.MutableEntities;
using Act.Framework.Opportunities;
using Act.Shared.Collections;

namespace Act.Framework.Contacts
{
    public class Contact : MutableEntity
    {
        public string FullName { get { return G<string>("FULLNAME"); } set { Set("FULLNAME", value); } }
        public string Company => G<string>("COMPANYNAME");
        public Guid CompanyID => G<Guid>("COMPANYID");
        public ContactFields ContactFields => new ContactFields(this);

        /// <summary>Every contact of this database is public.</summary>
        public bool IsLimitedAccess() => false;

        public void SetCompanyLink(Company company)
        {
            Set("COMPANYID", company.ID);
            Set("COMPANYNAME", company.Name);
        }

        public void ClearCompanyLink()
        {
            Set("COMPANYID", null);
        }
    }

    public class ContactFields
    {
        readonly Contact contact;

        internal ContactFields(Contact contact)
        {
            this.contact = contact;
        }

        public void SetNameParts(string fullName, string firstName, string middleName, string lastName)
        {
            contact.Set("FULLNAME", fullName);
            contact.Set("FIRSTNAME", firstName);
            contact.Set("MIDDLENAME", middleName);
            contact.Set("LASTNAME", lastName);
        }
    }

    public class ContactName
    {
        public ContactName(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
    }

    public class ContactList : DataList<Contact> { }

    public class ContactManager : DataManager
    {
        /// <summary>The primary contacts; secondary contacts are read through their parent.</summary>
        public ContactList GetContacts(SortCriteria[] sort) =>
            Db.List<ContactList>(Db.Table(ActDb.TContact).Where(c => c.G<Guid>("PARENTID") == Guid.Empty), sort);
        public ContactList GetContactsByID(SortCriteria[] sort, params Guid[] ids) => Db.ByID<ContactList>(ActDb.TContact, sort, ids);
        public ContactList GetContactAsContactList(Contact contact) => Db.List<ContactList>(new[] { contact });
        public Contact GetMyRecord() => Db.MyRecord();
        public Contact CreateContact() => (Contact)Db.New(ActDb.TContact);
        public void DeleteContact(Contact contact) => Db.Remove(contact);
        public MutableEntityFieldDescriptor[] GetContactFieldDescriptors() => Db.Descriptors<MutableEntityFieldDescriptor>(ActDb.TContact);

        /// <summary>The secondary contacts of parent; AddNew on the list creates a new one for it.</summary>
        public ContactList GetSecondaryContacts(SortCriteria[] sort, Contact parent)
        {
            ContactList l = Db.List<ContactList>(Db.Table(ActDb.TContact).Where(c => c.G<Guid>("PARENTID") == parent.ID), sort);
            l.Creator = () =>
            {
                Entity c = Db.New(ActDb.TContact);
                c.Set("PARENTID", parent.ID);
                return c;
            };
            return l;
        }
    }
}

namespace Act.Framework.Companies
{
    public class Company : MutableEntity
    {
        public string Name { get { return G<string>("NAME"); } set { Set("NAME", value); } }

        public void SetParent(Company parent)
        {
            Set("PARENTID", parent.ID);
        }
    }

    public class CompanyList : DataList<Company> { }

    public class CompanyManager : DataManager
    {
        public CompanyList GetCompanies(SortCriteria[] sort) => Db.List<CompanyList>(Db.Table(ActDb.TCompany), sort);
        public CompanyList GetCompaniesByID(SortCriteria[] sort, params Guid[] ids) => Db.ByID<CompanyList>(ActDb.TCompany, sort, ids);
        public CompanyList GetCompanyAsCompanyList(Company company) => Db.List<CompanyList>(new[] { company });
        public Company GetParentCompany(Company company) => (Company)Db.Find(ActDb.TCompany, company.G<Guid>("PARENTID"));
        public Company CreateCompany() => (Company)Db.New(ActDb.TCompany);
        public void DeleteCompany(Company company) => Db.Remove(company);
        public MutableEntityFieldDescriptor[] GetCompanyFieldDescriptors() => Db.Descriptors<MutableEntityFieldDescriptor>(ActDb.TCompany);
    }
}

namespace Act.Framework.Groups
{
    public class Group : MutableEntity
    {
        public string Name { get { return G<string>("NAME"); } set { Set("NAME", value); } }

        public void SetParent(Group parent)
        {
            Set("PARENTID", parent.ID);
        }

        /// <summary>The static members of the group.</summary>
        public ContactList GetContacts(SortCriteria[] sort) => Links<ContactList>(ActDb.TContact, sort);

        public void AppendStaticContacts(ContactList contacts)
        {
            Relink(ActDb.TContact, contacts.Cast<Entity>().Select(c => c.ID).ToArray(), null);
        }
    }

    public class GroupList : DataList<Group> { }

    public class GroupManager : DataManager
    {
        public GroupList GetGroups(SortCriteria[] sort) => Db.List<GroupList>(Db.Table(ActDb.TGroup), sort);
        public GroupList GetGroupsByID(SortCriteria[] sort, params Guid[] ids) => Db.ByID<GroupList>(ActDb.TGroup, sort, ids);
        public GroupList GetGroupAsGroupList(Group group) => Db.List<GroupList>(new[] { group });
        public Group GetParentGroup(Group group) => (Group)Db.Find(ActDb.TGroup, group.G<Guid>("PARENTID"));
        public GroupList GetGroupsByStaticContact(Contact contact, SortCriteria[] sort) => Db.LinkedTo<GroupList>(ActDb.TGroup, contact, sort);
        public GroupList GetGroupsByStaticOpportunity(Opportunity opportunity, SortCriteria[] sort) => opportunity.Links<GroupList>(ActDb.TGroup, sort);

        /// <summary>This database keeps no query-based groups, so no contact belongs to one.</summary>
        public GroupList GetContactDynamicGroupMembership(Contact contact, SortCriteria[] sort) => new GroupList();
        public Group CreateGroup() => (Group)Db.New(ActDb.TGroup);
        public void DeleteGroup(Group group) => Db.Remove(group);
        public MutableEntityFieldDescriptor[] GetGroupFieldDescriptors() => Db.Descriptors<MutableEntityFieldDescriptor>(ActDb.TGroup);
    }
}

namespace Act.Framework.Opportunities
{
    public enum OpportunityStatus { Open, Won, Lost }

    public class Process
    {
        public string Name { get; internal set; }
        public Stage[] Stages { get; internal set; }
    }

    public class Stage
    {
        public string Name { get; internal set; }
        public Guid ID { get; internal set; }
        public Process Process { get; internal set; }
    }

    public class StageManager : DataManager
    {
        public Process[] ActiveProcesses => Db.Processes.ToArray();
    }

    public class Opportunity : MutableEntity
    {
        public string Name { get { return G<string>("NAME"); } set { Set("NAME", value); } }
        public OpportunityStatus Status { get { return (OpportunityStatus)G<int>("STATUSNUM"); } set { Set("STATUSNUM", (int)value); } }
        public Stage Stage { get { return Db.Stage(G<Guid>("STAGEID")); } set { Set("STAGEID", value?.ID); } }

        public ContactList GetContacts(SortCriteria[] sort) => Links<ContactList>(ActDb.TContact, sort);
        public CompanyList GetCompanies(SortCriteria[] sort) => Links<CompanyList>(ActDb.TCompany, sort);
        public HistoryList GetHistories() => Db.LinkedTo<HistoryList>(ActDb.THistory, this, null);
        public ActivityList GetActivities() => Db.LinkedTo<ActivityList>(ActDb.TActivity, this, null);
        public void UpdateContacts(Guid[] add, Guid[] remove) => Relink(ActDb.TContact, add, remove);
        public void UpdateCompanies(Guid[] add, Guid[] remove) => Relink(ActDb.TCompany, add, remove);
        public void UpdateGroups(Guid[] add, Guid[] remove) => Relink(ActDb.TGroup, add, remove);

        public void UpdateProducts(OpportunityProduct[] add, OpportunityProduct[] remove)
        {
            foreach (OpportunityProduct p in add ?? new OpportunityProduct[0])
            {
                p.Set("OPPORTUNITYID", ID);
                Db.Put(p);
            }
            foreach (OpportunityProduct p in remove ?? new OpportunityProduct[0])
                Db.Remove(p);
        }

        internal override object Get(string column)
        {
            switch (column)
            {
                case "PROCESS": return Stage?.Process.Name;
                case "STAGE": return Stage?.Name;
                case "COMPANY": return GetCompanies(null).Cast<Company>().FirstOrDefault()?.Name;
                case "CONTACT": return GetContacts(null).Cast<Contact>().FirstOrDefault()?.FullName;
                case "TOTALEXTENDEDAMT":
                    return Db.Table(ActDb.TOppProduct).Where(p => p.G<Guid>("OPPORTUNITYID") == ID).Sum(p => (decimal)p.Get("EXTENDEDAMT"));
            }
            return base.Get(column);
        }
    }

    public class OpportunityList : DataList<Opportunity> { }

    public class OpportunityManager : DataManager
    {
        public OpportunityList GetOpportunities(SortCriteria[] sort) => Db.List<OpportunityList>(Db.Table(ActDb.TOpportunity), sort);
        public OpportunityList GetOpportunities(Guid[] ids, SortCriteria[] sort) => Db.ByID<OpportunityList>(ActDb.TOpportunity, sort, ids);
        public OpportunityList GetOpportunitiesByID(SortCriteria[] sort, params Guid[] ids) => Db.ByID<OpportunityList>(ActDb.TOpportunity, sort, ids);
        public OpportunityList GetOpportunityAsOpportunityList(Opportunity opportunity) => Db.List<OpportunityList>(new[] { opportunity });
        public void DeleteMutableEntity(MutableEntity entity) => Db.Remove(entity);
        public MutableEntityFieldDescriptor[] GetMutableEntityFieldDescriptors() => Db.Descriptors<MutableEntityFieldDescriptor>(ActDb.TOpportunity);

        /// <summary>A new opportunity is open, dated today and at the first stage of the first sales process.</summary>
        public Opportunity CreateOpportunity()
        {
            var o = (Opportunity)Db.New(ActDb.TOpportunity);
            o.Status = OpportunityStatus.Open;
            o.Stage = Db.Processes[0].Stages.FirstOrDefault();
            o.Set("OPENDATE", DateTime.Today);
            return o;
        }
    }

    public class Product : Entity
    {
        public string Name { get { return G<string>("NAME"); } set { Set("NAME", value); } }
        public string ItemNumber { get { return G<string>("ITEMNUMBER"); } set { Set("ITEMNUMBER", value); } }
        public decimal Price { get { return G<decimal>("PRICE"); } set { Set("PRICE", value); } }
        public decimal Cost { get { return G<decimal>("COST"); } set { Set("COST", value); } }
    }

    public class ProductList : DataList<Product> { }

    /// <summary>A product line of an opportunity; the discount is a fraction of the price.</summary>
    public class OpportunityProduct : Entity
    {
        public string Name { get { return G<string>("NAME"); } set { Set("NAME", value); } }
        public string ItemNumber { get { return G<string>("ITEMCODE"); } set { Set("ITEMCODE", value); } }
        public Guid ProductID { get { return G<Guid>("PRODUCTID"); } set { Set("PRODUCTID", value); } }
        public decimal Quantity { get { return G<decimal>("QUANTITY"); } set { Set("QUANTITY", value); } }
        public decimal Price { get { return G<decimal>("UNITPRICE"); } set { Set("UNITPRICE", value); } }
        public decimal Cost { get { return G<decimal>("UNITCOST"); } set { Set("UNITCOST", value); } }
        public decimal Discount { get { return G<decimal>("DISCOUNT"); } set { Set("DISCOUNT", value); } }

        internal override object Get(string column)
        {
            switch (column)
            {
                case "DISCOUNTPRICE": return Price * (1 - Discount);
                case "EXTENDEDAMT": return Price * (1 - Discount) * Quantity;
            }
            return base.Get(column);
        }
    }
}

namespace Act.Framework.Products
{
    public class ProductManager : DataManager
    {
        public OpportunityProductManager OpportunityProductManager => new OpportunityProductManager { Db = Db };
        public ProductList GetProducts(SortCriteria[] sort) => Db.List<ProductList>(Db.Table(ActDb.TProduct), sort);
        public DBFieldDescriptor[] GetFieldDescriptors() => Db.Descriptors<DBFieldDescriptor>(ActDb.TProduct);

        public Product CreateProduct(string name, string itemNumber, decimal price, decimal cost)
        {
            var p = (Product)Db.New(ActDb.TProduct);
            p.Name = name;
            p.ItemNumber = itemNumber;
            p.Price = price;
            p.Cost = cost;
            p.Update();
            return p;
        }

        public void DeleteProducts(Product[] products)
        {
            foreach (Product p in products) Db.Remove(p);
        }
    }

    public class OpportunityProductManager : DataManager
    {
        public OpportunityProduct CreateCustomEntity() => (OpportunityProduct)Db.New(ActDb.TOppProduct);
        public DBFieldDescriptor[] GetFieldDescriptors() => Db.Descriptors<DBFieldDescriptor>(ActDb.TOppProduct);
    }
}
