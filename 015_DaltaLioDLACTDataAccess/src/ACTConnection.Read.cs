/*
 * Fills a DataTable from the ACT framework based on its table name: _ReadTable routes each known
 * name to a reader, sends the three delete tables to no reader, and treats any other name as a
 * custom table. The history, note and activity readers walk either the contacts returned by
 * ReadingFilter or, when that list is null or empty, every company, contact, group and
 * opportunity. Each parent's item list goes to a handler together with the parent object, and the
 * handler turns items into rows and writes link columns. A failure while reading one parent is
 * swallowed, and a failing item drops its own row. The lookup helpers at the end find contacts by
 * full name, first and last name, or the m_OMID_Contact field, and can narrow the result by
 * company name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.ComponentModel;
using Act.Framework.Companies;
using Act.Framework.BaseObjects;

using Act.Framework.Contacts;
using Act.Framework.CustomEntities;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.Lookups;
using Act.Framework.Notes;
using Act.Framework.Opportunities;
using Act.Framework.Roles;
using Act.Framework.Serialization;
using Act.Framework.Users;
using Act.Support;

using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataStorage;
using DaltaLio.Support;

using EVRIVIK.Common;
using EVRIVIK.Graphics.ExtendedComponents;

namespace DaltaLio.DL.ACT.DataAccess
{
    public partial class ACTConnection : DAConnection
    {
        /// <summary>
        /// Reads histories parent by parent and leaves the row building to handler, which receives
        /// the table, the column list, one parent's HistoryList and that parent object.
        /// </summary>
        private void ReadHistory(DataTable dt, List<string> columns, Action<DataTable, List<string>, HistoryList, Object> handler)
        {
            DBFieldDescriptor[] flds = GetFields(ACTManagerHistories, "GetFieldDescriptors");
            DBFieldDescriptor fldSort = null;
            // Looks for the CREATEDATE descriptor so that each parent's histories come back in
            // ascending creation order.
            foreach (DBFieldDescriptor fld in flds)
            {
                if (fld.ColumnName == "CREATEDATE")
                {
                    fldSort = fld;
                    break;
                }
            }
            // With no CREATEDATE column the first descriptor is the sort key instead; an empty
            // descriptor array makes flds[0] throw before any parent is read.
            if (fldSort == null)
                fldSort = flds[0];
            HistorySortCriteria[] sort = new HistorySortCriteria[] { new HistorySortCriteria(fldSort as HistoryFieldDescriptor, ListSortDirection.Ascending) };

            // A non-empty filter list limits the read to those contacts, and companies, groups and
            // opportunities are not visited in that case.
            ContactList lstClientsAndProspects = ReadingFilter();
            if (lstClientsAndProspects != null && lstClientsAndProspects.Count > 0)
            {
                foreach (Contact con in lstClientsAndProspects)
                {
                    // The empty catch means a failure for one contact skips only that contact's
                    // histories and the loop moves on to the next.
                    try
                    {
                        HistoryList activities = ACTFM.Histories.GetHistories(sort, con);
                        handler(dt, columns, activities, con);
                    }
                    catch
                    {
                    }
                }
            }
            else
            {

                // In this branch one history linked to several parents can reach the handler once
                // for each of them, each time with a different parent object.
                foreach (Company com in ACTFM.Companies.GetCompanies(null))
                {
                    try
                    {

                        HistoryList activities = ACTFM.Histories.GetHistories(sort, com, AggregationType.None, null, false);
                        handler(dt, columns, activities, com);

                    }
                    catch
                    {
                    }
                }
                foreach (Contact con in ACTFM.Contacts.GetContacts(null))
                {
                    try
                    {
                        HistoryList activities = ACTFM.Histories.GetHistories(sort, con);
                        handler(dt, columns, activities, con);
                    }
                    catch
                    {
                    }
                }
                foreach (Group gro in ACTFM.Groups.GetGroups(null))
                {
                    try
                    {
                        HistoryList activities = ACTFM.Histories.GetHistories(sort, gro, AggregationType.None, null, false);
                        handler(dt, columns, activities, gro);
                    }
                    catch
                    {
                    }
                }
                foreach (Opportunity opp in ACTFM.Opportunities.GetOpportunities(null))
                {
                    try
                    {
                        // Opportunities use opp.GetHistories(), so the CREATEDATE sort built above
                        // is not applied to their lists.
                        HistoryList activities = opp.GetHistories();
                        handler(dt, columns, activities, opp);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Adds one row per note in lst; when objParent is given, link columns are filled only for
        /// that parent, and a row is dropped if the note is not linked to it.
        /// </summary>
        private void PopulateNotesTable(DataTable dt, List<string> columns, NoteList lst , Object objParent)
        {
            // A null or empty list adds no rows and does not touch the table.
            if ((lst == null) || (lst.Count == 0))
                return;

            IEnumerator itnotes = lst.GetEnumerator();
            while (itnotes.MoveNext())
            {

                // The row is created outside the try so that the finally block can still add it
                // after a failed column assignment.
                DataRow dr = dt.NewRow();

                bool isInvalid = false;

                try
                {

                    Note n = (Note)itnotes.Current;

                    dr["NOTE_TEXT"] = n.NoteText;
                    dr["NOTE_TIME"] = n.DisplayDate;

                    // With no attachment the three attachment columns stay at their default value.
                    if (n.Attachment != null)
                    {
                        dr["ATTACHMENT_NAME"] = n.Attachment.DisplayName;
                        dr["ATTACHMENT_FILENAME"] = n.Attachment.FileName;
                        dr["ATTACHMENT_SHORTCUT"] = n.Attachment.Shortcut;
                    }

                    dr[constACTEntityIDField] = n.ID;

                    // Only when IsReader is true are the user and link columns filled; otherwise
                    // the row holds the note's own fields and ID.
                    if (this.IsReader)
                    {

                        // The user lookup has its own empty catch, so a failing GetUser leaves
                        // LinkColumnUser unset but keeps the row valid.
                        try
                        {
                            User u = this.GetUser(n.ManageUserID);
                            if (u != null)
                            {
                                dr[ LinkColumnUser ] = u.UserLogOn;
                            }
                        }
                        catch
                        {
                        }

                        Contact c = null;
                        Company co = null;
                        Group gr = null;
                        Opportunity op = null;
                        
                        // Only the cast that matches the parent's runtime type gives a non-null
                        // value, so a row gets link columns for the one parent it was read under.
                        if (objParent != null)
                        {
                            c = objParent as Contact;
                            co = objParent as Company;
                            gr = objParent as Group;
                            op = objParent as Opportunity;
                        }
                        else
                        {
                            // Without a parent the first entry of each of the note's lists is
                            // used, so a note with contacts A and B links to A only.
                            if (n.ContactList.Count > 0)
                            {
                                c = n.ContactList[0];
                            }
                            if (n.CompanyList.Count > 0)
                            {
                                co = n.CompanyList[0];
                            }
                            if (n.OpportunityList.Count > 0)
                            {
                                op = n.OpportunityList[0];
                            }
                            if (n.GroupList.Count > 0)
                            {
                                gr = n.GroupList[0];
                            }
                        }
    
                        // Example: a note read under contact X whose ContactList does not hold X
                        // is marked invalid and later removed instead of being linked to X.
                        if (c != null)
                        {
                            if ((n.ContactList != null) && n.ContactList.Contains(c))
                            {
                                dr[LinkColumnContact_GUID] = c.ID;
                                dr[LinkColumnContact_Name] = c.FullName;
                                if (m_OMID_Contact != null)
                                {
                                    // A null value from GetValue makes ToString throw, and the
                                    // outer catch then marks the whole row invalid.
                                    dr[LinkColumnContact_OMID] = m_OMID_Contact.GetValue(c).ToString();
                                }
                            }
                            else
                            {
                                isInvalid = true;
                            }
                        }
                        if (co != null)
                        {
                            if ((n.CompanyList != null) && n.CompanyList.Contains(co))
                            {
                                dr[LinkColumnCompany_GUID] = co.ID;
                                dr[LinkColumnCompany_Name] = co.Name;
                                if (m_OMID_Company != null)
                                {
                                    dr[LinkColumnCompany_OMID] = m_OMID_Company.GetValue(co).ToString();
                                }
                            }
                            else
                            {
                                isInvalid = true;
                            }
                        }
                        if (op != null)
                        {
                            if ((n.OpportunityList != null) && n.OpportunityList.Contains(op))
                            {
                                dr[LinkColumnOpportunity_GUID] = op.ID;
                                dr[LinkColumnOpportunity_Name] = op.Name;
                                if (m_OMID_Opportunity != null)
                                {
                                    dr[LinkColumnOpportunity_OMID] = m_OMID_Opportunity.GetValue(op).ToString();
                                }
                            }
                            else
                            {
                                isInvalid = true;
                            }
                        }
                        // Groups have no OMID column, so only GUID and name are written for them.
                        if (gr != null)
                        {
                            if ((n.GroupList != null) && n.GroupList.Contains(gr))
                            {
                                dr[LinkColumnGroup_GUID] = gr.ID;
                                dr[LinkColumnGroup_Name] = gr.Name;
                            }
                            else
                            {
                                isInvalid = true;
                            }
                        }
                    }
                }
                catch (Exception exd)
                {
                    // Any exception, including a column name missing from dt, drops the row and
                    // writes the exception text to the trace listeners.
                    isInvalid = true;
                    Trace.WriteLine(exd.ToString());
                }
                finally
                {
                    // The row is added first and then deleted; Delete on a row still in the Added
                    // state removes it from dt, so an invalid note leaves no row behind.
                    dt.Rows.Add(dr);
                    if (isInvalid)
                    {
                        dr.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// Default form, which uses PopulateNotesTable as the handler.
        /// </summary>
        private void ReadNotes(DataTable dt, List<string> columns)
        {
            ReadNotes(dt, columns, PopulateNotesTable);
        }
        
        /// <summary>
        /// Walks the same parents in the same order as ReadHistory, but asks the notes manager for
        /// each parent's notes.
        /// </summary>
        private void ReadNotes(DataTable dt, List<string> columns, Action<DataTable, List<string>, NoteList, Object> handler)
        {
            // CREATEDATE is chosen as the sort field in the same way as for histories, with the
            // same fallback to the first descriptor.
            DBFieldDescriptor[] flds = GetFields("Notes", "GetFieldDescriptors");
            DBFieldDescriptor fldSort = null;
            foreach (DBFieldDescriptor fld in flds)
            {
                if (fld.ColumnName == "CREATEDATE")
                {
                    fldSort = fld;
                    break;
                }
            }
            if (fldSort == null)
                fldSort = flds[0];
            NoteSortCriteria[] sort = new NoteSortCriteria[] { new NoteSortCriteria(fldSort as NoteFieldDescriptor, ListSortDirection.Ascending) };

            ContactList lstClientsAndProspects = ReadingFilter();
            // A non-empty filter list reads notes only for the filtered contacts.
            if (lstClientsAndProspects != null && lstClientsAndProspects.Count > 0)
            {
                foreach (Contact con in lstClientsAndProspects)
                {
                    try
                    {
                        NoteList notes = ACTFM.Notes.GetNotes(sort, con);
                        handler(dt, columns, notes, con);
                    }
                    catch
                    {
                    }
                }
            }
            else
            {

                foreach (Company com in ACTFM.Companies.GetCompanies(null))
                {
                    try
                    {
                        NoteList notes = ACTFM.Notes.GetNotes(sort, com, AggregationType.None, null, false);
                        handler(dt, columns, notes, com);
                    }
                    catch
                    {
                    }
                }
                foreach (Contact con in ACTFM.Contacts.GetContacts(null))
                {
                    try
                    {
                        NoteList notes = ACTFM.Notes.GetNotes(sort, con);
                        handler(dt, columns, notes, con);
                    }
                    catch
                    {
                    }
                }
                foreach (Group gro in ACTFM.Groups.GetGroups(null))
                {
                    try
                    {
                        NoteList notes = ACTFM.Notes.GetNotes(sort, gro, AggregationType.None, null, false);
                        handler(dt, columns, notes, gro);
                    }
                    catch
                    {
                    }
                }
                foreach (Opportunity opp in ACTFM.Opportunities.GetOpportunities(null))
                {
                    try
                    {
                        // Opportunities pass through the notes manager here, so, unlike histories,
                        // their notes get the CREATEDATE sort.
                        NoteList notes = ACTFM.Notes.GetNotes(sort, opp, null, false);
                        handler(dt, columns, notes, opp);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Adds one row per activity. The column and link rules match PopulateNotesTable, except
        /// that the contact link is not checked against the activity.
        /// </summary>
        private void PopulateActivitiesTable(DataTable dt, List<string> columns, ActivityList lst, Object objParent)
        {
            if ((lst == null) || (lst.Count == 0))
                return;

            IEnumerator itact = lst.GetEnumerator();
            while (itact.MoveNext())
            {
                DataRow dr = dt.NewRow();

                bool isInvalid = false;

                try
                {
                    Activity act = (Activity)itact.Current;

                    // Enum, priority, color, source and recurrence values are stored as strings;
                    // the flags and times keep their own types.
                    dr["ACTIVITY_TYPE"] = act.Type.ToString();
                    dr["REGARDING"] = act.Regarding;
                    dr["DETAILS"] = act.Details;
                    dr["START_TIME"] = act.OccurTime;
                    dr["END_TIME"] = act.OccurEndTime;
                    dr["EXTERNALID"] = act.ExternalId;
                    dr["ISALARMED"] = act.IsAlarmed;
                    dr["ISCLEARED"] = act.IsCleared;
                    // ISCOMPLETE copies the ISCLEARED value already in the row, so within this
                    // method the two columns always hold the same value.
                    dr["ISCOMPLETE"] = dr["ISCLEARED"];
                    dr["ISEVENT"] = act.IsEvent;
                    dr["ISPRIVATE"] = act.IsPrivate;
                    dr["ISTIMELESS"] = act.IsTimeless;
                    dr["USEBANNER"] = act.UseAllDayBanner;
                    dr["LEADMINUTES"] = act.LeadMinutes;
                    dr["PRIORITY"] = act.Priority.Name;
                    dr["BANNERCOLOR"] = act.BannerColor.ToString();
                    dr["SOURCENUM"] = act.SourceId.ToString();
                    dr["LOCATION"] = act.Location;
                    // The recurrence columns come from StartTime and EndTime, while START_TIME and
                    // END_TIME come from OccurTime and OccurEndTime.
                    dr["RECUR_START_TIME"] = act.StartTime;
                    dr["RECUR_END_TIME"] = act.EndTime;
                    dr["RECUR_PERIOD"] = act.RecurPeriod.ToString();

                    if (act.Attachment != null)
                    {
                        dr["ATTACHMENT_NAME"] = act.Attachment.DisplayName;
                        dr["ATTACHMENT_FILENAME"] = act.Attachment.FileName;
                        dr["ATTACHMENT_SHORTCUT"] = act.Attachment.Shortcut;
                    }
              
                    // The row's entity ID is ActivityId, not ID as for notes.
                    dr[constACTEntityIDField] = act.ActivityId;

                    if (this.IsReader)
                    {

                        try
                        {
                            // The user column is taken from the activity's ScheduledFor value.
                            User u = this.GetUser(act.ScheduledFor);
                            if (u != null)
                            {
                                dr[LinkColumnUser] = u.UserLogOn;
                            }
                        }
                        catch
                        {
                        }

                        Contact c = null;
                        Company co = null;
                        Group gr = null;
                        Opportunity op = null;

                        // These lists are fetched before the parent branch because they serve both
                        // as the fallback source and as the membership check further down.
                        CompanyList cl = act.GetCompanies();
                        OpportunityList ol = act.GetOpportunities();
                        GroupList gl = act.GetGroups();

                        if (objParent != null)
                        {
                            c = objParent as Contact;
                            co = objParent as Company;
                            gr = objParent as Group;
                            op = objParent as Opportunity;
                        }
                        else
                        {
                            // Without a parent the contact is taken from the key of the first
                            // ActivityContacts entry and passed to LookupContact.
                            if ((act.ActivityContacts != null) && (act.ActivityContacts.Count > 0))
                            {
                                Guid idContact = act.ActivityContacts[0].Key;
                                c = LookupContact(idContact);
                            }
                            if ((cl != null) && (cl.Count > 0))
                            {
                                co = cl[0];
                            }
                            if ((ol != null) && (ol.Count > 0))
                            {
                                op = ol[0];
                            }
                            if ((gl != null) && (gl.Count > 0))
                            {
                                gr = gl[0];
                            }
                        }

                        // The contact link is written without a membership check, so an activity
                        // read under a contact parent always carries that contact's link.
                        if (c != null)
                        {
                            dr[LinkColumnContact_GUID] = c.ID;
                            dr[LinkColumnContact_Name] = c.FullName;
                            if (m_OMID_Contact != null)
                            {
                                dr[LinkColumnContact_OMID] = m_OMID_Contact.GetValue(c).ToString();
                            }
                        }
                        if (co != null)
                        {
                            if ((cl != null) && cl.Contains(co))
                            {
                                dr[LinkColumnCompany_GUID] = co.ID;
                                dr[LinkColumnCompany_Name] = co.Name;
                                if (m_OMID_Company != null)
                                {
                                    dr[LinkColumnCompany_OMID] = m_OMID_Company.GetValue(co).ToString();
                                }
                            }
                            else
                            {
                                // A company parent that is not in the activity's company list
                                // marks the row invalid, just as with notes.
                                isInvalid = true;
                            }
                        }
                        if (op != null)
                        {
                            if ((ol != null) && (ol.Contains(op)))
                            {
                                dr[LinkColumnOpportunity_GUID] = op.ID;
                                dr[LinkColumnOpportunity_Name] = op.Name;
                                if (m_OMID_Opportunity != null)
                                {
                                    dr[LinkColumnOpportunity_OMID] = m_OMID_Opportunity.GetValue(op).ToString();
                                }
                            }
                            else
                            {
                                isInvalid = true;
                            }
                        }
                        if (gr != null)
                        {
                            if ((gl != null) && (gl.Contains(gr)))
                            {
                                dr[LinkColumnGroup_GUID] = gr.ID;
                                dr[LinkColumnGroup_Name] = gr.Name;
                            }
                            else
                            {
                                isInvalid = true;
                            }
                        }
                    }
                }
                catch (Exception exd)
                {
                    isInvalid = true;
                    Trace.WriteLine(exd.ToString());
                }
                finally
                {
                    // As with notes, an invalid row is added and then deleted, so it is not kept
                    // in dt.
                    dt.Rows.Add(dr);
                    if (isInvalid)
                    {
                        dr.Delete();
                    }
                }
            }
        }

        private void ReadActivities(DataTable dt, List<string> columns)
        {
            ReadActivities(dt, columns, PopulateActivitiesTable);
        }

        /// <summary>
        /// Walks the parents in the same order as the notes and histories readers but passes
        /// FirstInstanceRestriction.Restrict and no sort criteria.
        /// </summary>
        private void ReadActivities(DataTable dt, List<string> columns, Action<DataTable, List<string>, ActivityList, Object> handler)
        {
            DBFieldDescriptor[] flds = GetFields("Activities", "GetFieldDescriptors");

             ContactList lstClientsAndProspects = ReadingFilter();
            if (lstClientsAndProspects != null && lstClientsAndProspects.Count > 0)
            {
                foreach (Contact con in lstClientsAndProspects)
                {
                    try
                    {
                        ActivityList activities = ACTFM.Activities.GetActivitiesForContact(con, FirstInstanceRestriction.Restrict);
                        handler(dt, columns, activities, con);
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                
                foreach (Company com in ACTFM.Companies.GetCompanies(null))
                {
                    try
                    {
                        ActivityList activities = ACTFM.Activities.GetActivitiesForCompany(com, FirstInstanceRestriction.Restrict);
                        handler(dt, columns, activities, com);
                    }
                    catch
                    {
                    }
                }

                foreach (Contact con in ACTFM.Contacts.GetContacts(null))
                {
                    try
                    {
                        ActivityList activities = ACTFM.Activities.GetActivitiesForContact(con, FirstInstanceRestriction.Restrict);
                        handler(dt, columns, activities, con);
                    }
                    catch
                    {
                    }
                }

                foreach (Group gro in ACTFM.Groups.GetGroups(null))
                {
                    try
                    {
                        // Groups go through GetActivitiesForGroups, and opportunities use
                        // opp.GetActivities() below.
                        ActivityList activities = ACTFM.Activities.GetActivitiesForGroups(gro, FirstInstanceRestriction.Restrict);
                        handler(dt, columns, activities, gro);
                    }
                    catch
                    {
                    }
                }
                foreach (Opportunity opp in ACTFM.Opportunities.GetOpportunities(null))
                {
                    try
                    {
                        ActivityList activities = opp.GetActivities();
                        handler(dt, columns, activities, opp);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the product cache on every call and adds one row per cached product.
        /// </summary>
        private void ReadProducts(DataTable dt, List<string> columns)
        {
            DBFieldDescriptor[] flds = GetFields("Products", "GetFieldDescriptors");

            // Reset comes before build, so the rows reflect the cache state at this call and not
            // an earlier one.
            this.ResetProductsCache();
            this.BuildProductsCache();

            foreach (Product prod in _cachedProducts.Values)
            {
                // Each product passes through PopulateEntity with the product descriptors, "ID" as
                // the key name and no extra row callback.
                PopulateEntity(dt, columns, prod, flds, "ID", null);
            }
        }

        /// <summary>
        /// Rebuilds the user cache and writes one row per cached user; the loop variable holds a
        /// User despite its name.
        /// </summary>
        private void ReadUsers(DataTable dt, List<string> columns)
        {
            this.ResetUsersCache();
            this.BuildUsersCache();

            foreach (User prod in _cachedUsers.Values)
            {
                DataRow dr = dt.NewRow();

                dr["USERLOGON"] = prod.UserLogOn;
                // PASSWORD is always written as an empty string, so no password value reaches the
                // table.
                dr["PASSWORD"] = "";
                // FULLNAME and ROLE stay unset when the user has no contact or no role.
                if (prod.Contact != null)
                {
                    dr["FULLNAME"] = prod.Contact.FullName;
                }
                if ( prod.Role != null )
                {
                    dr["ROLE"] = prod.Role.Name;
                }
                dr["STATUS"] = prod.Status.ToString();

                dr[constACTEntityIDField] = prod.ID;

                // There is no try here, so an exception stops the read, and rows already added for
                // earlier users remain.
                dt.Rows.Add(dr);
            }
        }

        /// <summary>
        /// Reads every entity of a custom sub-entity whose name is derived from the table name.
        /// </summary>
        private void ReadCustomTable(DataTable dt, List<string> columns)
        {
            // Names that IsCustomTableName rejects stop here with an ArgumentException that
            // carries the table name.
            if (!this.IsCustomTableName(dt.TableName))
                throw new ArgumentException("The table [" + dt.TableName + "] is not a custom table");
            CustomEntityDescriptor ced = ACTFM.CustomEntities.GetCustomEntityDescriptor(this.TableName2SubEntity(dt.TableName));
            // The descriptor resolved from the table name selects the sub-entity manager, and that
            // manager supplies both the entities and their field descriptors.
            CustomSubEntityManager<CustomSubEntity> csem = ACTFM.CustomEntities.GetSubEntityManager<CustomSubEntity>(ced);

            CustomEntityList<CustomSubEntity> lstCustom = csem.GetCustomEntities(null);
            CustomEntityFieldDescriptor[] cedf = csem.GetCustomEntityFieldDescriptors();

            // The custom entities go through PopulateTable with "ID" as the key name and no row
            // callback.
            PopulateTable(dt, columns, lstCustom, cedf, "ID", null);
        }

        /// <summary>
        /// Adds rows for the secondary contacts in lst and links every row to parent, the primary
        /// contact they were read under.
        /// </summary>
        private void PopulateSecContactsTable(DataTable dt, List<string> columns, ContactList lst, Contact parent)
        {
            // The field descriptors come from the Contacts table using ACTDescriptorsContacts.
            DBFieldDescriptor[] flds = GetFields("Contacts", ACTDescriptorsContacts);

            PopulateTable(dt, columns, lst, flds, "ID", delegate(Object sc, DataRow dr)
                {
                    Contact c = (Contact)sc;
                    // The link columns hold parent's ID, full name and OMID, not the secondary
                    // contact's own values.
                    dr[LinkColumnContact_GUID] = parent.ID;
                    dr[LinkColumnContact_Name] = parent.FullName;
                    if (m_OMID_Contact != null)
                    {
                        dr[LinkColumnContact_OMID] = m_OMID_Contact.GetValue(parent).ToString();
                    }
                }
            );
        }

        /// <summary>
        /// Reads secondary contacts for the filtered contacts, or for every contact when the filter
        /// list is null or empty.
        /// </summary>
        private void ReadSecContacts(DataTable dt, List<string> columns)
        {
            ContactList lst = null;
            ContactList lstsel = ReadingFilter();
            if (lstsel != null && lstsel.Count > 0)
            {
                lst = lstsel;
            }
            else
            {
                lst = ACTFM.Contacts.GetContacts(null);
            }

            foreach(Contact con in lst )
            {
                try
                {
                    // A failure for one primary contact is swallowed, so only that contact's
                    // secondary contacts are missing from the result.
                    ContactList lstSecondaryContacts = ACTFM.Contacts.GetSecondaryContacts(null, con);
                    PopulateSecContactsTable(dt, columns, lstSecondaryContacts, con);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reading this table throws InvalidOperationException.
        /// </summary>
        private void ReadOppProducts(DataTable dt, List<string> columns)
        {
            throw new InvalidOperationException("Reading virtual tables is not supported.");
        }

        /// <summary>
        /// Chooses a reader by table name; the delete tables leave dt unchanged, and every other
        /// unmatched name goes to ReadCustomTable.
        /// </summary>
        protected override void _ReadTable(DataTable dt, List<string> columns)
        {
            switch (dt.TableName)
            {
                case "Groups":
                    ReadGroups(dt, columns);
                    break;
                case "Companies":
                    ReadCompanies(dt, columns);
                    break;
                case "Contacts":
                    ReadContacts(dt, columns);
                    break;
                case TableHistory:
                    ReadHistory(dt, columns);
                    break;
                case "Notes":
                    ReadNotes(dt, columns);
                    break;
                case "Activities":
                    ReadActivities(dt, columns);
                    break;
                case "Opportunities":
                    ReadOpportunities(dt, columns);
                    break;
                case "Products":
                    ReadProducts(dt, columns);
                    break;
                case TableSecContacts:
                    ReadSecContacts(dt, columns);
                    break;
                case "Users":
                    ReadUsers(dt, columns);
                    break;
                case TableOppProducts:
                    ReadOppProducts(dt, columns);
                    break;
                // These three names return without adding any rows.
                case TableDeleteNotes:       // Virtual tables cannot be read
                    break;
                case TableDeleteHistory:     // Virtual tables cannot be read
                    break;
                case TableDeleteActivities:  // Virtual tables cannot be read
                    break;
                // An unmatched name that is not a custom table reaches the ArgumentException in
                // ReadCustomTable.
                default:
                    ReadCustomTable(dt, columns);
                    break;
            }
        }


        
        /// <summary>
        /// Wraps LookupContact(id) in a one-item list, or returns null when that lookup gives null.
        /// </summary>
        private List<Contact> LookupContacts( Guid id )
        {
            return LookupContacts(LookupContact(id));
        }

        private List<Contact> LookupContactsByFullName(String strFullName)
        {
            return LookupContactsByFullName(strFullName, null );
        }


        /// <summary>
        /// Finds contacts whose FULLNAME equals strFullName, optionally narrowed by company name; a
        /// null or empty name returns null without a query.
        /// </summary>
        private List<Contact> LookupContactsByFullName(String strFullName, String strCompanyName )
        {
            if (StringExtender.IsNullOrEmpty(strFullName))
                return null;

            Lookups lookups = ACTFM.Lookups;
            Criteria[] cras = new Criteria[]
                {
                    new Criteria(LogicalOperator.And, 0, 0, lookups.GetCriteriaColumn(ACTTableContacts, "FULLNAME", true), OperatorEnum.Equals, strFullName ),
                    
                };

             return LookupContacts( cras, strCompanyName );
        }

        private List<Contact> LookupContactsByName(String strFirstName, String strLastName)
        {
            return LookupContactsByName(strFirstName, strLastName, null );
        }


        /// <summary>
        /// Matches on first and last name together, optionally narrowed by company name.
        /// </summary>
        private List<Contact> LookupContactsByName(String strFirstName, String strLastName, String strCompanyName )
        {
            // Null is returned only when both names are null or empty; one name on its own is
            // enough to run the query.
            if (((strFirstName == null) || (strFirstName.Length == 0))
                && ((strLastName == null) || (strLastName.Length == 0)))
            {
                return null;
            }

            Lookups lookups = ACTFM.Lookups;
            // Both criteria are joined with And and both are always included, so first "Ann" with
            // an empty last name also requires LASTNAME to equal that empty value.
            Criteria[] cras = new Criteria[]
                {
                    new Criteria(LogicalOperator.And, 0, 0, lookups.GetCriteriaColumn(ACTTableContacts, "FIRSTNAME", true), OperatorEnum.Equals, strFirstName ),
                    new Criteria(LogicalOperator.And, 0, 0, lookups.GetCriteriaColumn(ACTTableContacts, "LASTNAME", true), OperatorEnum.Equals, strLastName )
                };

            return LookupContacts(cras,strCompanyName);
        }

        /// <summary>
        /// Finds contacts by the m_OMID_Contact field and returns null when that field is not set
        /// up or strOMID is null or empty.
        /// </summary>
        private List<Contact> LookupContactsByOMID(String strOMID)
        {
            if (m_OMID_Contact == null)
            {
                return null;
            }
            if ((strOMID == null) || (strOMID.Length == 0))
            {
                return null;
            }

            Lookups lookups = ACTFM.Lookups;
            // The criteria column comes from the OMID field's FD, and there is no company filter
            // for this lookup.
            Criteria[] cra = new Criteria[]
                {
                    new Criteria( LogicalOperator.And, 0, 0, lookups.GetCriteriaColumn(m_OMID_Contact.FD), OperatorEnum.Equals, strOMID )
                };

            return LookupContacts(cra, null);
        }

        /// <summary>
        /// Runs the criteria through LookupContactsReplace and copies the matches into a new list,
        /// keeping only those that pass the company filter.
        /// </summary>
        private List<Contact> LookupContacts(Criteria[] crit, String strCompanyName )
        {
            ContactList lstContacts = ACTFM.Lookups.LookupContactsReplace(crit, true, true).GetContacts(null);
            // A null contact list gives null, while a list with no matches gives an empty list, so
            // callers see two distinct empty results.
            if (lstContacts == null)
            {
                return null;
            }
            List<Contact> lstRVal = new List<Contact>();
            foreach (Contact c in lstContacts)
            {
                // With no company name every contact is kept. Otherwise contacts with no company
                // are kept as well: for "Acme", contacts with company "" and "Acme" are kept, and
                // "acme" and "Other" are dropped by the case-sensitive comparison.
                if (string.IsNullOrEmpty(strCompanyName))
                {
                    lstRVal.Add(c);
                }
                else if (string.IsNullOrEmpty(c.Company))
                {
                    lstRVal.Add(c);
                }
                else
                {
                    if (c.Company == strCompanyName)
                    {
                        lstRVal.Add(c);
                    }
                }
            }
            return lstRVal;
        }

        /// <summary>
        /// Turns a single contact into a one-item list and keeps null as null.
        /// </summary>
        private List<Contact> LookupContacts(Contact contact)
        {
            if (contact == null)
            {
                return null;
            }
            return new List<Contact>() {contact};
        }

        /// <summary>
        /// These methods pass the list from the matching list lookup to the LookupContact overload
        /// that takes a list.
        /// </summary>
        private Contact LookupContactByFullName(String strFullName)
        {
            return LookupContact(LookupContactsByFullName(strFullName));
        }

        private Contact LookupContactByFullName(String strFullName, String strCompanyName)
        {
            return LookupContact(LookupContactsByFullName(strFullName, strCompanyName));
        }

        private Contact LookupContactByName(String strFirstName, String strLastName)
        {
            return LookupContact(LookupContactsByName(strFirstName, strLastName ));
        }
    }
}
