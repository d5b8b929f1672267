/*
 * Reads CRM framework data into DataTables and resolves the records that rows refer to. _ReadTable
 * picks a reader from the table name. Secondary contacts are read one parent contact at a time and
 * linked back to that parent through link columns, and any unlisted name is read as a custom
 * sub-entity table. Lookup helpers find contacts, companies, groups and opportunities by GUID,
 * OMID field value or name through framework criteria lookups; each has a list form and a single
 * form that takes the first match. Users and products sit in lazily built dictionaries keyed by
 * ID: the Reset methods discard them, the Cache and Uncache methods edit them, and the name, logon
 * and code searches scan them.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using System.Data;
using EVRIVIK.DataAccess;

using EVRIVIK.Common;
using EVRIVIK.Logging;

using Act.Framework.ComponentModel;
using Act.Framework.ACTObject;
using Act.Framework.CustomEntities;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Groups;
using Act.Framework.Notes;
using Act.Framework.Histories;
using Act.Framework.Activities;
using Act.Framework.Opportunities;
using Act.Framework.Users;
using Act.Framework.Lookups;

using Act.Shared.Collections;

using DaltaLio.Support;
using DaltaLio.DL.DataAccess;

#endregion

namespace DaltaLio.DL.ACT.DataAccess
{
    public partial class ACTConnection
    // Read Raw Data
    {
        /// <summary>
        /// Loads every row of a custom sub-entity table. The name must pass IsCustomTableName, so a
        /// name that reaches here through the default branch of _ReadTable without being a custom
        /// table fails with ArgumentException before any framework call.
        /// </summary>
        private void ReadCustomTable(DataTable dt, List<string> columns)
        {
            if (!this.IsCustomTableName(dt.TableName))
                throw new ArgumentException("The table [" + dt.TableName + "] is not a custom table");

            Act.Framework.CustomEntities.CustomEntityDescriptor entityDescriptor;
            Act.Framework.CustomEntities.CustomSubEntityManager<Act.Framework.CustomEntities.CustomSubEntity> manager;

            // The table name is mapped to a sub-entity name before the descriptor lookup. That
            // descriptor yields the manager, and both the records and the field descriptors come
            // from it, so they describe the same entity.
            entityDescriptor = ACTFM.CustomEntities.GetCustomEntityDescriptor(TableName2SubEntity(dt.TableName));
            manager = ACTFM.CustomEntities.GetSubEntityManager<Act.Framework.CustomEntities.CustomSubEntity>(entityDescriptor);

            // A null sort array requests the entities unsorted, so row order follows whatever the
            // manager returns.
            CustomEntityList<CustomSubEntity> list = manager.GetCustomEntities((SortCriteria[])null);
            Act.Framework.CustomEntities.CustomEntityFieldDescriptor[] descriptors =
                                         manager.GetCustomEntityFieldDescriptors();
            PopulateTable(dt, columns, list, descriptors, "ID");
        }

        /// <summary>
        /// Fills rows for one parent's secondary contacts using the contact field descriptors. The
        /// callback writes the parent's ID and full name into the link columns of each row so the
        /// row can be tied back to its parent. parent is captured by the delegate, so each call
        /// links rows only to the contact it was given.
        /// </summary>
        private void PopulateSecContactsTable(DataTable dt, List<string> columns, ContactList lst, Contact parent)
        {
            Act.Framework.ComponentModel.DBFieldDescriptor[] descriptors = GetFields("Contacts", ACTDescriptorsContacts);
            PopulateTable(dt, columns, lst, descriptors, "ID",
                delegate(object child, DataRow dr, List<string> cols)
                {
                    Contact secondaryContact = (Contact)child;
                    AssignValue(dr, LinkColumnContact_GUID, parent.ID, cols);
                    AssignValue(dr, LinkColumnContact_Name, parent.FullName, cols);
                    // The OMID link column is written only when m_OMID_Contact is set; otherwise
                    // that column is not assigned here.
                    if (null != this.m_OMID_Contact)
                    {
                        // The value is converted with Convert.ToString, so an OMID value that is
                        // null for this parent is written as an empty string.
                        AssignValue(dr, LinkColumnContact_OMID, Convert.ToString(m_OMID_Contact.GetValue(parent)), cols);
                    }
                });
        }

        /// <summary>
        /// Builds the secondary-contacts table by walking parent contacts one at a time and
        /// appending each parent's secondaries into the same DataTable.
        /// </summary>
        private void ReadSecContacts(DataTable dt, List<string> columns)
        {
            ContactList parents = null;

            //Get the contacts that we need to read based on filtering
            ContactList lst = ReadingFilter();
            // A null or empty filter result means no filtering applies, so every contact becomes a
            // parent. An empty filter therefore reads all contacts rather than none.
            if (null != lst && lst.Count > 0)
                parents = lst;
            else
                parents = ACTFM.Contacts.GetContacts(null);

            foreach (Contact contact in parents)
            {
                // Failures are caught and logged per parent, so a contact whose secondaries can't
                // be read is skipped and the loop goes on. Rows already added for earlier parents
                // stay in the table.
                try
                {
                    ContactList secondaryContacts = ACTFM.Contacts.GetSecondaryContacts(null, contact);
                    PopulateSecContactsTable(dt, columns, secondaryContacts, contact);
                }
                catch (Exception exc)
                {
                    Instrumentation.Exception(exc, "");
                }
            }
        }

        /// <summary>
        /// Always throws, so asking _ReadTable for TableOppProducts fails. The exception passes
        /// through _ReadTable's catch, which logs it and rethrows it.
        /// </summary>
        private void ReadOppProducts(DataTable dt, List<string> columns)
        {
            throw new InvalidOperationException("Reading virtual tables is not supported.");
        }

        /// <summary>
        /// Chooses a reader from the DataTable's name and passes columns through to it. Built-in
        /// names go to their own readers, the three delete tables are accepted but left unread, and
        /// any other name is treated as a custom table.
        /// </summary>
        protected override void _ReadTable(DataTable dt, List<string> columns)
        {
            try
            {
                switch (dt.TableName)
                {
                    case "Groups": this.ReadGroups(dt, columns); break;
                    case "Companies": this.ReadCompanies(dt, columns); break;
                    case "Contacts": this.ReadContacts(dt, columns); break;

                    case TableHistory: this.ReadHistory(dt, columns); break;
                    case "Notes": this.ReadNotes(dt, columns); break;
                    case "Activities": this.ReadActivities(dt, columns); break;
                    case "Opportunities": this.ReadOpportunities(dt, columns); break;
                    case "Products": this.ReadProducts(dt, columns); break;
                    case TableSecContacts: this.ReadSecContacts(dt, columns); break;
                    case "Users": this.ReadUsers(dt, columns); break;

                    case TableOppProducts: this.ReadOppProducts(dt, columns); break;

                    // Delete tables produce no rows here. These cases exist so the names don't
                    // fall to the default branch, where ReadCustomTable would reject them as
                    // non-custom tables.
                    case TableDeleteNotes: break;
                    case TableDeleteHistory: break;
                    case TableDeleteActivities: break;

                    // Any unlisted name lands here and throws ArgumentException unless
                    // IsCustomTableName accepts it.
                    default:
                        this.ReadCustomTable(dt, columns);
                        break;
                }
                // The count is taken after the reader returns, so it is the total of rows in dt,
                // including any rows present before the call.
                Instrumentation.Trace.Write(LoggingLevel.DebugDetailedLevel1, "Reading", String.Format("Completing {0} - {1}", dt.TableName, dt.Rows.Count), "");
            }
            catch
            {
                // The trace call has its own empty catch so a logging failure can't replace the
                // original exception. The bare throw then rethrows that exception with its stack
                // trace intact.
                try { Instrumentation.Trace.Write(LoggingLevel.DebugDetailedLevel1, "Reading", String.Format("Exception for {0} - {1}", dt.TableName, dt.Rows.Count), ""); } catch { }
                throw;
            }
        }


        #region Lookup Contact

        /// <summary>
        /// Wraps the single GUID lookup in a list so the GUID, OMID and name lookups share a return
        /// type. An unknown GUID gives null rather than an empty list.
        /// </summary>
        private List<Contact> LookupContacts(Guid id)
        {
            return this.LookupContacts(LookupContact(id));
        }

        private List<Contact> LookupContactsByFullName(String strFullName)
        {
            return LookupContactsByFullName(strFullName, null);
        }

        /// <summary>
        /// Returns null without querying when the full name is null or empty. A company name, when
        /// given, filters the matches in LookupContacts(Criteria[], string).
        /// </summary>
        private List<Contact> LookupContactsByFullName(String strFullName, string strCompanyName)
        {
            if (strFullName.IsNullOrEmpty()) return null;

            Criteria[] crit = new Criteria[]{new Criteria(LogicalOperator.AND, 0, 0, ACTFM.Lookups.GetCriteriaColumn(ACTTableContacts,"FULLNAME", true), OperatorEnum.Equal, strFullName)};
            return this.LookupContacts(crit, strCompanyName);
        }

        private List<Contact> LookupContactsByName(String strFirstName, String strLastName)
        {
            return LookupContactsByName(strFirstName, strLastName, null);
        }

        /// <summary>
        /// Null is returned only when both names are empty. If just one is given, the other still
        /// takes part in the AND of the two equality criteria, with its empty or null value.
        /// </summary>
        private List<Contact> LookupContactsByName(String strFirstName, String strLastName, string strCompanyName)
        {
            if (strFirstName.IsNullOrEmpty() && strLastName.IsNullOrEmpty()) return null;

            Criteria[] crit = new Criteria[]{new Criteria(LogicalOperator.AND, 0, 0, ACTFM.Lookups.GetCriteriaColumn(ACTTableContacts,"FIRSTNAME", true), OperatorEnum.Equal, strFirstName),
                                             new Criteria(LogicalOperator.AND, 0, 0, ACTFM.Lookups.GetCriteriaColumn(ACTTableContacts,"LASTNAME", true), OperatorEnum.Equal, strLastName)
                                            };
            return this.LookupContacts(crit, strCompanyName);
        }

        /// <summary>
        /// Null means the OMID lookup could not run, either because m_OMID_Contact is not set or
        /// because the value is empty. A query that ran but found nothing gives an empty list
        /// instead, and the row-based lookups treat the two cases differently.
        /// </summary>
        private List<Contact> LookupContactsByOMID(String strOMID)
        {
            if (null == m_OMID_Contact) return null;
            if (strOMID.IsNullOrEmpty()) return null;

            Criteria[] crit = new Criteria[] { new Criteria(LogicalOperator.AND, 0, 0, ACTFM.Lookups.GetCriteriaColumn(m_OMID_Contact.FieldDescriptor), OperatorEnum.Equal, strOMID) };
            return this.LookupContacts(crit, null);
        }

        /// <summary>
        /// Runs the criteria lookup and copies the matches into a list. A contact is kept when no
        /// company filter is given, when the contact has no company, or when its company equals the
        /// filter exactly (case-sensitive). With filter "Acme", contacts with companies "", "Acme"
        /// and "ACME" give two kept and one dropped.
        /// </summary>
        private List<Contact> LookupContacts(Criteria[] crit, string strCompanyName)
        {
            ContactList lst = ACTFM.Lookups.LookupContactsReplace(crit, true, true).GetContacts(null);
            // A null list from the framework gives null, while a list where no contact passes the
            // filter gives an empty list.
            if (null == lst) return null;

            List<Contact> col = new List<Contact>();
            foreach (Contact item in lst)
            {
                if (string.IsNullOrEmpty(strCompanyName))
                {
                    col.Add(item);
                }
                else if (string.IsNullOrEmpty(item.Company))
                {
                    col.Add(item);
                }
                else if (item.Company == strCompanyName)
                {
                    col.Add(item);
                }
            }
            return col;
        }

        private List<Contact> LookupContacts(Contact contact)
        {
            if (null == contact) return null;
            return new List<Contact>() { contact };
        }

        private Contact LookupContactByFullName(String strFullName)
        {
            return this.LookupContact(LookupContactsByFullName(strFullName));
        }

        private Contact LookupContactByFullName(String strFullName, string strCompanyName)
        {
            return this.LookupContact(LookupContactsByFullName(strFullName, strCompanyName));
        }

        private Contact LookupContactByName(String strFirstName, String strLastName)
        {
            return this.LookupContact(LookupContactsByName(strFirstName, strLastName));
        }

        private Contact LookupContactByName(String strFirstName, String strLastName, string strCompanyName)
        {
            return this.LookupContact(LookupContactsByName(strFirstName, strLastName, strCompanyName));
        }

        private Contact LookupContactByOMID(String strOMID)
        {
            return this.LookupContact(LookupContactsByOMID(strOMID));
        }

        /// <summary>
        /// Takes the first match in the order the lookup returned and drops the rest, so with
        /// duplicate names the result depends on that order.
        /// </summary>
        private Contact LookupContact(List<Contact> lst)
        {
            if (null == lst || lst.Count == 0) return null;

            return lst[0];
        }

        /// <summary>
        /// The ID lookup returns a list, so null and empty both mean not found; otherwise the first
        /// entry is used.
        /// </summary>
        private Contact LookupContact(Guid guid)
        {
            ContactList con = ACTFM.Contacts.GetContactsByID(null, guid);
            if (null == con || con.Count == 0) return null;

            Contact contact = con[0];
            return contact;
        }
        #endregion

        #region Lookup Company
        private List<Company> LookupCompanies(Guid id)
        {
            return this.LookupCompanies(this.LookupCompany(id));
        }

        /// <summary>
        /// Looks up by the NAME column; an empty name returns null without querying.
        /// </summary>
        private List<Company> LookupCompanies(String strCompanyName)
        {
            return this.LookupCompanies("NAME", strCompanyName);
        }

        /// <summary>
        /// Same null-versus-empty distinction as the contact OMID lookup: null when m_OMID_Company
        /// is unset or the value is empty, otherwise the query result, which may be empty.
        /// </summary>
        private List<Company> LookupCompaniesByOMID(String strOMID)
        {
            if (null == m_OMID_Company) return null;
            if (strOMID.IsNullOrEmpty()) return null;

            Criteria[] crit = new Criteria[] { new Criteria(LogicalOperator.AND, 0, 0, ACTFM.Lookups.GetCriteriaColumn(m_OMID_Company.FieldDescriptor), OperatorEnum.Equal, strOMID) };
            return this.LookupCompanies(crit);
        }

        /// <summary>
        /// Builds a single equality criterion on the named company column. An empty value returns
        /// null without querying.
        /// </summary>
        private List<Company> LookupCompanies(String strField, String strValue)
        {
            if (strValue.IsNullOrEmpty()) return null;

            Criteria[] crit = new Criteria[]{new Criteria(LogicalOperator.AND, 0, 0, ACTFM.Lookups.GetCriteriaColumn(ACTTableCompanies, strField, true), OperatorEnum.Equal, strValue)};
            return this.LookupCompanies(crit);
        }

        /// <summary>
        /// Copies the results into a List. Unlike the contact lookup, no company filter applies
        /// here, and a null framework list gives null.
        /// </summary>
        private List<Company> LookupCompanies(Criteria[] crit)
        {
            Act.Framework.Companies.CompanyList ll = ACTFM.Lookups.LookupCompaniesReplace(crit).GetCompanies(null);
            if (null == ll) return null;

            List<Company> col = new List<Company>();
            foreach (Company item in ll)
            {
                col.Add(item);
            }

            return col;
        }

        private List<Company> LookupCompanies(Company company)
        {
            if (null == company) return null;
            return new List<Company>() { company };
        }

        private Company LookupCompany(Guid guid)
        {
            Act.Framework.Companies.CompanyList lst = ACTFM.Companies.GetCompaniesByID(null, guid);
            if (null == lst || lst.Count == 0) return null;

            Company company = lst[0];
            return company;
        }

        private Company LookupCompany(String strCompanyName)
        {
            List<Company> col = LookupCompanies(strCompanyName);
            return LookupCompany(col);
        }

        private Company LookupCompanyByOMID(String strOMID)
        {
            List<Company> col = LookupCompaniesByOMID(strOMID);
            return LookupCompany(col);
        }

        /// <summary>
        /// The loop returns on its first pass, so this yields the first company in the list, the
        /// same as index 0.
        /// </summary>
        private Company LookupCompany(List<Company> col)
        {
            if (null == col || col.Count == 0) return null;

            foreach (Company company in col)
            {
                return company;
            }
            return null;
        }
        #endregion

        #region Lookup Group

        private List<Group> LookupGroups(Guid id)
        {
            return LookupGroups(this.LookupGroup(id));
        }

        /// <summary>
        /// Exact equality on the group NAME column. An empty name returns null, and a null
        /// framework list also gives null.
        /// </summary>
        private List<Group> LookupGroups(string strGroupName)
        {
            if (strGroupName.IsNullOrEmpty()) return null;

            Criteria[] crit = new Criteria[]{new Criteria(LogicalOperator.AND, 0, 0, ACTFM.Lookups.GetCriteriaColumn(ACTTableGroups,"NAME", true), OperatorEnum.Equal, strGroupName)};

            GroupList ll = ACTFM.Lookups.LookupGroupsReplace(crit).GetGroups(null);
            if (null == ll) return null;

            List<Group> col = new List<Group>();
            foreach (Group item in ll)
            {
                col.Add(item);
            }
            return col;
        }

        private List<Group> LookupGroups(Group grp)
        {
            return new List<Group>() { grp };
        }

        /// <summary>
        /// First group with that name, or null when there is none.
        /// </summary>
        private Group LookupGroup(String strGroupName)
        {
            List<Group> col = LookupGroups(strGroupName);
            if (col == null || col.Count == 0) return null;

            return col[0];
        }

        private Group LookupGroup(Guid guid)
        {
            Act.Framework.Groups.GroupList lst = ACTFM.Groups.GetGroupsByID(null, guid);
            if (null == lst || lst.Count == 0) return null;

            return lst[0];
        }

        #endregion

        #region User

        /// <summary>
        /// Clearing the field makes the next user access rebuild the dictionary from the framework.
        /// </summary>
        private void ResetUsersCache() { _cachedUsers = null; }
        /// <summary>
        /// Fills the ID-keyed user dictionary once; while _cachedUsers is non-null, later calls
        /// return at once. The field is assigned before enumeration, so if enumeration or a
        /// duplicate ID throws, the exception is logged and the partly filled dictionary stays in
        /// place until ResetUsersCache.
        /// </summary>
        private void BuildUsersCache()
        {
            if (_cachedUsers != null) return;

            _cachedUsers = new Dictionary<System.Guid, Act.Framework.Users.User>();
            try
            {
                foreach (Act.Framework.Users.User user in ACTFM.Users.Users)
                {
                    _cachedUsers.Add(user.ID, user);
                }
            }
            catch (Exception exc)
            {
                Instrumentation.Exception(exc, "");
            }
        }

        /// <summary>
        /// Builds the cache first so the full user list is loaded before this entry goes in.
        /// Otherwise the dictionary would be created holding only this user, and BuildUsersCache
        /// would then skip loading the rest. An existing ID is overwritten with the passed object.
        /// </summary>
        private void CacheUser(Act.Framework.Users.User user)
        {
            this.BuildUsersCache();
            if (!_cachedUsers.ContainsKey(user.ID))
            {
                _cachedUsers.Add(user.ID, user);
            }
            else
            {
                _cachedUsers[user.ID] = user;
            }
        }

        /// <summary>
        /// Dictionary.Remove on an ID that isn't cached does nothing.
        /// </summary>
        private void UncacheUser(Act.Framework.Users.User user)
        {
            this.BuildUsersCache();
            _cachedUsers.Remove(user.ID);
        }
   
        /// <summary>
        /// Returns null when the ID isn't cached, because TryGetValue leaves user null on a miss.
        /// </summary>
        private Act.Framework.Users.User GetUser(System.Guid guid)
        {
             BuildUsersCache();
             Act.Framework.Users.User user = null;
             _cachedUsers.TryGetValue(guid, out user);
             return user;
        }

        private Act.Framework.Users.User GetUserByName(string name)
        {
            return this.GetUser(name, true, false);
        }

        private Act.Framework.Users.User GetUserByLogon(string logon)
        {
            return this.GetUser(logon, false, true);
        }
        /// <summary>
        /// Logon takes priority: the name is tried only when no user has a matching logon.
        /// </summary>
        private Act.Framework.Users.User GetUser(string logon, string name)
        {
            Act.Framework.Users.User user = this.GetUserByLogon(logon);
            if (null != user) return user;
            return this.GetUserByName(name);
        }

        /// <summary>
        /// The value is converted to StringValue. If that reports a GUID, only the ID lookup runs,
        /// with no fallback to logon or name; otherwise both logon and name are compared.
        /// </summary>
        private Act.Framework.Users.User GetUser(string lookupValue)
        {//Assumes logon and name values

            StringValue sv = lookupValue;
            if (sv.IsGuid) return this.GetUser(sv.GuidValue);
            return this.GetUser(lookupValue, true, true);
        }

        /// <summary>
        /// Scans the cached users one by one, comparing trimmed values case-sensitively. For each
        /// user the logon is checked before the name, and the first hit in dictionary enumeration
        /// order wins. A null lookupValue makes Trim throw; that is caught and logged, so the
        /// result is null.
        /// </summary>
        private Act.Framework.Users.User GetUser(string lookupValue, bool bUseName, bool bUseLogon)
        {
            BuildUsersCache(); 
            try
            {
                foreach (Act.Framework.Users.User user in _cachedUsers.Values)
                {
                    if (bUseLogon && user.UserLogOn.Trim() == lookupValue.Trim()) return user;
                    // Users without a contact are never matched by name.
                    if (bUseName && user.Contact != null && user.Contact.FullName.Trim() == lookupValue.Trim()) return user;
                }
            }
            catch (Exception exc)
            {
                Instrumentation.Exception(exc, "");
            }
            return null;
        }
        #endregion

        #region Product
        
        /// <summary>
        /// Clearing the field makes the next product access reload every product from the
        /// framework.
        /// </summary>
        private void ResetProductsCache() { _cachedProducts = null; }
        /// <summary>
        /// Same lazy pattern as users, but without a catch. An exception from GetProducts or a
        /// duplicate ID propagates after _cachedProducts has been assigned, so later calls keep
        /// whatever entries were added.
        /// </summary>
        private void BuildProductsCache()
        {
            if (_cachedProducts != null) return;

            _cachedProducts = new Dictionary<System.Guid, Act.Framework.Opportunities.Product>();
            Act.Framework.Opportunities.ProductList prods = ACTFM.Products.GetProducts(null);
            foreach (Act.Framework.Opportunities.Product product in prods)
            {
                _cachedProducts.Add(product.ID, product);
            }
        }

        /// <summary>
        /// Builds the full cache before inserting, for the same reason as CacheUser, then adds or
        /// replaces the entry under the product's ID.
        /// </summary>
        private void CacheProduct(Act.Framework.Opportunities.Product prod)
        {
            this.BuildProductsCache();
            if (!_cachedProducts.ContainsKey(prod.ID))
            {
                _cachedProducts.Add(prod.ID, prod);
            }
            else
            {
                _cachedProducts[prod.ID] = prod;
            }
        }

        private void UncacheProduct(Act.Framework.Opportunities.Product prod)
        {
            this.BuildProductsCache();
            _cachedProducts.Remove(prod.ID);
        }
   
        private Act.Framework.Opportunities.Product GetProduct(System.Guid id)
        {
            BuildProductsCache();
            Act.Framework.Opportunities.Product prod = null;
            _cachedProducts.TryGetValue(id, out prod);
            return prod;
        }
        /// <summary>
        /// The code is consulted only when no product name matches; the result is null when neither
        /// matches.
        /// </summary>
        private Act.Framework.Opportunities.Product GetProduct(string name, string code)
        {
            Act.Framework.Opportunities.Product prod = null;
            prod = this.GetProductByName(name);
            if (null != prod) return prod;
            prod = this.GetProductByCode(code);
            if (null != prod) return prod;
            return prod;
        }

        /// <summary>
        /// A GUID value is matched by ID only; any other value is compared against both name and
        /// item number.
        /// </summary>
        private Act.Framework.Opportunities.Product GetProduct(string lookupValue)
        {
            StringValue sv = lookupValue;
            if (sv.IsGuid) return this.GetProduct(sv.GuidValue);
            return this.GetProduct(lookupValue, true, true);
        }

        private Act.Framework.Opportunities.Product GetProductByName(string name)
        {
            return this.GetProduct(name, true, false);
        }

        private Act.Framework.Opportunities.Product GetProductByCode(string code)
        {
            return this.GetProduct(code, false, true);
        }

        /// <summary>
        /// Lowercases and trims both sides, so " Widget " matches "widget". For each product the
        /// name is checked before the item number, and the first hit in enumeration order wins.
        /// There is no catch here, so a null lookupValue, Name or ItemNumber throws
        /// NullReferenceException to the caller.
        /// </summary>
        private Act.Framework.Opportunities.Product GetProduct(string lookupValue, bool bUseName, bool bUseCode)
        {
            BuildProductsCache();
            foreach (Act.Framework.Opportunities.Product product in _cachedProducts.Values)
            {
               if (bUseName && product.Name.ToLower().Trim() == lookupValue.ToLower().Trim()) return product;
               if (bUseCode && product.ItemNumber.ToLower().Trim() == lookupValue.ToLower().Trim()) return product;
            }
            return null;
        }
        #endregion

        #region Lookup Opportunity
        private List<Opportunity> LookupOpportunities(Guid guid)
        {
            return this.LookupOpportunities(this.LookupOpportunity(guid));
        }

        private List<Opportunity> LookupOpportunities(string strOpportunityName)
        {
            return this.LookupOpportunities("NAME", strOpportunityName);
        }

        /// <summary>
        /// Returns null when m_OMID_Opportunity is unset or the value is empty, otherwise the query
        /// result, which may be an empty list.
        /// </summary>
        private List<Opportunity> LookupOpportunitiesByOMID(String strOMID)
        {
            if (null == m_OMID_Opportunity) return null;
            if (strOMID.IsNullOrEmpty()) return null;

            Criteria[] crit = new Criteria[] { new Criteria(LogicalOperator.AND, 0, 0, ACTFM.Lookups.GetCriteriaColumn(m_OMID_Opportunity.FieldDescriptor), OperatorEnum.Equal, strOMID) };
            return this.LookupOpportunities(crit);
        }

        /// <summary>
        /// Exact equality on the named opportunity column. An empty value returns null without
        /// querying.
        /// </summary>
        private List<Opportunity> LookupOpportunities(String strField, string strValue)
        {
            if (strValue.IsNullOrEmpty()) return null;

            Criteria[] crit = new Criteria[]{new Criteria(LogicalOperator.AND, 0, 0, ACTFM.Lookups.GetCriteriaColumn(ACTTableOpportunities, strField, true), OperatorEnum.Equal, strValue)};
            return this.LookupOpportunities(crit);
        }
        private List<Opportunity> LookupOpportunities(Criteria[] crit)
        {
            OpportunityList ll = ACTFM.Lookups.LookupOpportunitiesReplace(crit).GetOpportunities(null);
            if (null == ll) return null;

            List<Opportunity> col = new List<Opportunity>();
            foreach (Opportunity item in ll)
            {
                col.Add(item);
            }
            return col;
        }

        private List<Opportunity> LookupOpportunities(Opportunity opp)
        {
            return new List<Opportunity>() { opp };
        }

        private Opportunity LookupOpportunity(Guid guid)
        {
            Act.Framework.Opportunities.OpportunityList lst = ACTFM.Opportunities.GetOpportunitiesByID(null, guid);
            if (null == lst || lst.Count == 0) return null;

            Opportunity opp = lst[0];
            return opp;
        }

        private Opportunity LookupOpportunity(string strOpportunityName)
        {
            List<Opportunity> col = LookupOpportunities(strOpportunityName);
            return LookupOpportunity(col);
        }

        private Opportunity LookupOpportunityBYOMID(string strOpportunityOMID)
        {
            List<Opportunity> col = LookupOpportunitiesByOMID(strOpportunityOMID);
            return LookupOpportunity(col);
        }
        /// <summary>
        /// First opportunity in lookup order, or null for a null or empty list.
        /// </summary>
        private Opportunity LookupOpportunity(List<Opportunity> col)
        {
            if (null == col || col.Count == 0) return null;
            return col[0];
        }

        #endregion

        #region Lookups from a data row assistent

        /// <summary>
        /// Chooses the key in this order: a GUID in the GUID link column, then the OMID column,
        /// then the full name filtered by company name. A GUID that finds nothing returns null
        /// without trying the other keys, while a non-GUID value in that column falls through to
        /// them.
        /// </summary>
        private List<Contact> LookupContacts(DataRowAssistant dra)
        {
            List<Contact> col = null;
            if (!dra[LinkColumnContact_GUID].IsBlank && dra[LinkColumnContact_GUID].IsGuid)
                return this.LookupContacts(dra[LinkColumnContact_GUID].GuidValue);
            // The column is checked for presence because the OMID column is optional, whereas the
            // GUID and name columns are read without that check. Any non-null OMID result is
            // returned, even an empty list, so name matching runs only when the OMID lookup could
            // not run.
            if (dra.ContainsColumn(LinkColumnContact_OMID) && !dra[LinkColumnContact_OMID].IsBlank)
            {
                col = LookupContactsByOMID(dra[LinkColumnContact_OMID]);
                if (null != col) return col;
            }
            // The company name narrows the name matches but still keeps contacts that have no
            // company.
            return LookupContactsByFullName(dra[LinkColumnContact_Name], dra[LinkColumnCompany_Name]);
        }

        /// <summary>
        /// Same GUID, OMID, name order as contacts, but the final step matches the company NAME
        /// column with no further filter.
        /// </summary>
        private List<Company> LookupCompanies(DataRowAssistant dra)
        {
            List<Company> col = null;
            if (!dra[LinkColumnCompany_GUID].IsBlank && dra[LinkColumnCompany_GUID].IsGuid)
                return this.LookupCompanies(dra[LinkColumnCompany_GUID].GuidValue);
            if (dra.ContainsColumn(LinkColumnCompany_OMID) && !dra[LinkColumnCompany_OMID].IsBlank)
            {
                col = LookupCompaniesByOMID(dra[LinkColumnCompany_OMID]);
                if (null != col) return col;
            }
            return LookupCompanies(dra[LinkColumnCompany_Name].TextValue);
        }

        /// <summary>
        /// Same GUID, OMID, name order, ending with an exact match on the opportunity NAME column.
        /// </summary>
        private List<Opportunity> LookupOpportunities(DataRowAssistant dra)
        {
            List<Opportunity> col = null;
            if (!dra[LinkColumnOpportunity_GUID].IsBlank && dra[LinkColumnOpportunity_GUID].IsGuid)
                return this.LookupOpportunities(dra[LinkColumnOpportunity_GUID].GuidValue);
            if (dra.ContainsColumn(LinkColumnOpportunity_OMID) && !dra[LinkColumnOpportunity_OMID].IsBlank)
            {
                col = LookupOpportunitiesByOMID(dra[LinkColumnOpportunity_OMID]);
                if (null != col) return col;
            }
            return LookupOpportunities(dra[LinkColumnOpportunity_Name].TextValue);
        }

        /// <summary>
        /// Returns the first opportunity found by the row-based lookup, or null when that lookup
        /// finds none.
        /// </summary>
        private Opportunity GetOpportunity(DataRowAssistant dra)
        {
            List<Opportunity> col = LookupOpportunities(dra);
            if (col.IsNullOrEmpty(false)) return null;
            return col[0];
        }

        /// <summary>
        /// Groups have no OMID step: a GUID in the link column is used if present, otherwise the
        /// group name.
        /// </summary>
        private List<Group> LookupGroups(DataRowAssistant dra)
        {
            if (!dra[LinkColumnGroup_GUID].IsBlank && dra[LinkColumnGroup_GUID].IsGuid)
                return this.LookupGroups(dra[LinkColumnGroup_GUID].GuidValue);
            return LookupGroups(dra[LinkColumnGroup_Name].TextValue);
        }

        /// <summary>
        /// A blank user column returns null without building the cache. Otherwise the text goes
        /// through GetUser(string), which matches by ID for a GUID and by logon or name for
        /// anything else.
        /// </summary>
        private Act.Framework.Users.User GetUser(DataRowAssistant dra)
        {
            if (dra[LinkColumnUser].IsBlank) return null;
            return GetUser(dra[LinkColumnUser].TextValue);
        }


        #endregion

    }
}
