/*
 * Reads histories, notes, activities, products and users from the Act framework into DataTables,
 * one row per item. For histories, notes and activities, a Read method chooses which parent
 * records to visit. When ReadingFilter returns contacts, only those contacts are visited;
 * otherwise every company, contact, group and opportunity is visited. Each parent's items are
 * passed, with that parent, to a populate handler. The handler writes the item's own fields and,
 * when IsReader is set, the user and parent link columns, and it drops the row when the links
 * don't match. Products and users come instead from caches that are reset and rebuilt before the
 * loop.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

using Act.Framework;
using Act.Framework.Contacts;
using Act.Framework.Companies;
using Act.Framework.Groups;
using Act.Framework.Opportunities;
using Act.Shared.Collections;

using DaltaLio.DL.DataAccess;
using DaltaLio.Support;

namespace DaltaLio.DL.ACT.DataAccess
{
    public partial class ACTConnection
    {
        #region Histories

        /// <summary>
        /// Turns one parent's history list into rows of dt. objParent is the record the list was
        /// fetched for, or null when the links should come from each history itself. Every value
        /// goes through AssignValue together with the columns list. A row is removed again when an
        /// exception reaches the outer catch, or when the chosen parent is not among the history's
        /// own links.
        /// </summary>
        private void PopulateHistoriesTable(DataTable dt, List<string> columns, Act.Framework.Histories.HistoryList lst, object objParent)
        {
            // lst could be null, in which case we're done
            if (lst == null || lst.Count == 0) return;

            // The list is walked with the non-generic enumerator, so each element is cast to
            // History inside the try; a failed cast lands in the outer catch and drops only that
            // one row.
            IEnumerator lstEnum = lst.GetEnumerator();
            while (lstEnum.MoveNext())
            {
                // The row is created before the try so the finally block can add it whether
                // filling it succeeded or not; deleteRow decides afterwards whether it survives.
                DataRow dataline = dt.NewRow();
                bool deleteRow = false;
                try
                {
                    Act.Framework.Histories.History item = (Act.Framework.Histories.History)lstEnum.Current;

                    // The history type is stored by its Name string, not as an object or ID.
                    AssignValue(dataline, "HISTORY_TYPE", item.HistoryType.Name, columns);
                    // be SUPER sneaky for those databases that have this field because the history sync template was 
                    // by accident developed when this field was supported and hardcoded.
                    if (dataline.Table.Columns.Contains("ACTIVITY_TYPE"))
                        AssignValue(dataline, "ACTIVITY_TYPE", item.HistoryType.ActivityTypeName, columns);
                    // Regarding, details and the start and end times are written unconditionally;
                    // attachment fields are written only when an attachment exists and otherwise
                    // stay unset.
                    AssignValue(dataline, "REGARDING", item.Regarding, columns);
                    AssignValue(dataline, "DETAILS", item.Details, columns);
                    AssignValue(dataline, "START_TIME", item.StartTime, columns);
                    AssignValue(dataline, "END_TIME", item.EndTime, columns);
                    if (item.Attachment != null)
                    {
                        AssignValue(dataline, "ATTACHMENT_NAME", item.Attachment.DisplayName, columns);
                        AssignValue(dataline, "ATTACHMENT_FILENAME", item.Attachment.FileName, columns);
                        AssignValue(dataline, "ATTACHMENT_SHORTCUT", item.Attachment.Shortcut, columns);
                    }

                    // The audit dates and the history's ID follow; the ID goes into the column
                    // named by constACTEntityIDField.
                    AssignValue(dataline, "CREATEDATE", item.CreateDate, columns);
                    AssignValue(dataline, "EDITDATE", item.EditDate, columns);
                    AssignValue(dataline, constACTEntityIDField, item.ID, columns);

                    // Ownership and parent links are written only when IsReader is true; otherwise
                    // the row carries just the item's own fields and can be dropped only by an
                    // exception, never by a link mismatch.
                    if (this.IsReader)
                    {
                        // A failing user lookup is logged and swallowed here, so it never reaches
                        // the outer catch that would delete the whole row; the user column just
                        // stays unset.
                        try
                        {
                            Act.Framework.Users.User usr = GetUser(item.ManageUserID);
                            if (usr != null)
                                AssignValue(dataline, LinkColumnUser, usr.UserLogOn, columns);
                        }
                        catch (Exception e) { Instrumentation.Exception(e); }


                        // With a parent given, at most one of these four ends up non-null, because
                        // an object matches only one of the as casts. For example, when
                        // ReadHistory passes a Company, company is set and contact, group and opp
                        // stay null.
                        Contact contact = null;
                        Company company = null;
                        Group group = null;
                        Opportunity opp = null;
                        // Without a parent, each link is the first entry of the matching list on
                        // the history, so the Contains checks below find it and the row is kept.
                        if (objParent != null)
                        {
                            contact = objParent as Contact;
                            company = objParent as Company;
                            group = objParent as Group;
                            opp = objParent as Opportunity;
                        }
                        else
                        {
                            // contact
                            if (item.ContactList.Count > 0) contact = item.ContactList[0];

                            // company
                            if (item.CompanyList.Count > 0) company = item.CompanyList[0];

                            // opp
                            if (item.OpportunityList.Count > 0) opp = item.OpportunityList[0];

                            // group
                            if (item.GroupList.Count > 0) group = item.GroupList[0];
                        }

                        // contact
                        if (contact != null)
                        {
                            // The membership check is what filters rows. When the history's
                            // ContactList does not hold the contact this list was fetched for,
                            // deleteRow becomes true and the finally block removes the row instead
                            // of linking it.
                            if (item.ContactList != null && item.ContactList.Contains(contact))
                            {
                                AssignValue(dataline, LinkColumnContact_GUID, contact.ID, columns);
                                AssignValue(dataline, LinkColumnContact_Name, contact.FullName, columns);
                                if (m_OMID_Contact != null)
                                {
                                    // The OMID value is passed as a delegate capturing contact, so
                                    // m_OMID_Contact.GetValue runs only when AssignValue invokes
                                    // it, not at this line; the whole step is skipped when
                                    // m_OMID_Contact is null.
                                    AssignValue(dataline, LinkColumnContact_OMID, () => { return m_OMID_Contact.GetValue(contact).ToString(); }, columns);
                                }
                            }
                            else deleteRow = true;
                        }

                        // company
                        if (company != null)
                        {
                            // Same rule as for contacts: a company parent missing from the
                            // history's CompanyList, or a null CompanyList, flags the row for
                            // removal.
                            if (item.CompanyList != null && item.CompanyList.Contains(company))
                            {
                                AssignValue(dataline, LinkColumnCompany_GUID, company.ID, columns);
                                AssignValue(dataline, LinkColumnCompany_Name, company.Name, columns);
                                if (m_OMID_Company != null)
                                {
                                    // Lazy OMID lookup for the company, skipped when
                                    // m_OMID_Company is null.
                                    AssignValue(dataline, LinkColumnCompany_OMID, () => { return m_OMID_Company.GetValue(company).ToString(); }, columns);
                                }
                            }
                            else deleteRow = true;
                        }

                        // opp
                        if (opp != null)
                        {
                            // Opportunity links follow the same membership rule against
                            // OpportunityList.
                            if (item.OpportunityList != null && item.OpportunityList.Contains(opp))
                            {
                                AssignValue(dataline, LinkColumnOpportunity_GUID, opp.ID, columns);
                                AssignValue(dataline, LinkColumnOpportunity_Name, opp.Name, columns);
                                if (m_OMID_Opportunity != null)
                                {
                                    AssignValue(dataline, LinkColumnOpportunity_OMID, () => { return m_OMID_Opportunity.GetValue(opp).ToString(); }, columns);
                                }
                            }
                            else deleteRow = true;
                        }

                        // group
                        if (group != null)
                        {
                            // Groups are checked the same way but carry only GUID and name
                            // columns, with no OMID column.
                            if (item.GroupList != null && item.GroupList.Contains(group))
                            {
                                AssignValue(dataline, LinkColumnGroup_GUID, group.ID, columns);
                                AssignValue(dataline, LinkColumnGroup_Name, group.Name, columns);
                            }
                            else deleteRow = true;
                        }
                    }
                }
                catch (Exception e) { deleteRow = true; Instrumentation.Exception(e); }
                finally
                {
                    // This runs for every enumerated item. The row is always added first; when
                    // flagged, it is deleted straight away, and because it is still in the Added
                    // state, Delete removes it from the table instead of marking it. _ReadTracker
                    // receives dt once per item, dropped rows included.
                    dt.Rows.Add(dataline);
                    if (deleteRow) { dataline.Delete(); dataline.AcceptChanges(); }
                    _ReadTracker(dt);
                }
            }
        }

        /// <summary>
        /// Default entry point: reads histories with PopulateHistoriesTable as the row builder.
        /// </summary>
        private void ReadHistory(DataTable dt, List<string> columns)
        {
            ReadHistory(dt, columns, PopulateHistoriesTable);
        }

        /// <summary>
        /// Fetches histories parent by parent and hands each list, with its parent, to handler.
        /// Taking the handler as a parameter lets a different row builder reuse the same traversal
        /// and sort.
        /// </summary>
        private void ReadHistory(DataTable dt, List<string> columns, Action<DataTable, List<string>, Act.Framework.Histories.HistoryList, object> handler)
        {
            // get a sort criteria that gets the default field, which appears to be createDate because it doesn't sort on name
            Act.Framework.ComponentModel.DBFieldDescriptor[] fields = this.GetFields(ACTManagerHistories, "GetFieldDescriptors");
            Act.Framework.ComponentModel.DBFieldDescriptor defaultField = null;
            // it's not clear why, but this field seems to be the default sort field in act. So look for it, if found, use it because we don't know what field will be
            // first in the database
            foreach (Act.Framework.ComponentModel.DBFieldDescriptor fd in fields)
            {
                // The match is on the exact column name. Given descriptors [REGARDING, CREATEDATE,
                // DETAILS], the second is chosen and the loop stops; with no CREATEDATE, the first
                // descriptor is used instead.
                if (fd.ColumnName == "CREATEDATE")
                {
                    defaultField = fd;
                    break;
                }
            }
            // if not found, use first
            if (defaultField == null) defaultField = fields[0];
            // A single ascending criterion on the chosen field; the descriptor is converted with
            // as to HistoryFieldDescriptor, the type this constructor takes.
            Act.Framework.Histories.HistorySortCriteria[] sort = new Act.Framework.Histories.HistorySortCriteria[1] { new Act.Framework.Histories.HistorySortCriteria(defaultField as Act.Framework.Histories.HistoryFieldDescriptor, ListSortDirection.Ascending) };

            // A non-empty filter limits the read to those contacts, and no companies, groups or
            // opportunities are visited; a null or empty filter means every parent of all four
            // kinds is read.
            Act.Framework.Contacts.ContactList filter = ReadingFilter();
            // if we have a filter
            if (filter != null && filter.Count > 0)
            {
                foreach (Contact single in filter)
                {
                    // Each parent has its own try, so one failing fetch or handler call is logged
                    // and the loop moves on to the next parent.
                    try
                    {
                        // get all the history for the contact
                        Act.Framework.Histories.HistoryList history = ACTFM.Histories.GetHistories(sort, single as Contact);
                        // The contact is passed as objParent, so the handler keeps only histories
                        // that list this contact.
                        handler(dt, columns, history, single);
                    }
                    catch (Exception e) { Instrumentation.Exception(e); }
                }
            }
            else
            {
                // get all companies
                foreach (Company single in ACTFM.Companies.GetCompanies(null))
                {
                    // Companies and groups use the overload with AggregationType.NoAggregation. A
                    // history linked to more than one parent can be fetched on several of these
                    // passes and then yields one row under each parent.
                    try
                    {
                        // get all the history for the single company
                        Act.Framework.Histories.HistoryList history = ACTFM.Histories.GetHistories(sort, single as Company, Act.Framework.ComponentModel.AggregationType.NoAggregation, null, false);
                        handler(dt, columns, history, single);
                    }
                    catch (Exception e) { Instrumentation.Exception(e); }
                }
                // get all contacts
                foreach (Contact single in ACTFM.Contacts.GetContacts(null))
                {
                    try
                    {
                        // Same call as in the filtered branch, so contacts are read identically
                        // with or without a filter.
                        Act.Framework.Histories.HistoryList history = ACTFM.Histories.GetHistories(sort, single as Contact);
                        handler(dt, columns, history, single);
                    }
                    catch (Exception e) { Instrumentation.Exception(e); }
                }
                // get all groups
                foreach (Group single in ACTFM.Groups.GetGroups(null))
                {
                    // Group histories are fetched one group at a time with the same sort and no
                    // aggregation, and the group is passed as objParent.
                    try
                    {
                        // get all the history for the group
                        Act.Framework.Histories.HistoryList history = ACTFM.Histories.GetHistories(sort, single as Group, Act.Framework.ComponentModel.AggregationType.NoAggregation, null, false);
                        handler(dt, columns, history, single);
                    }
                    catch (Exception e) { Instrumentation.Exception(e); }
                }
                // get all opps
                foreach (Opportunity single in ACTFM.Opportunities.GetOpportunities(null))
                {
                    // Opportunities fetch through the opportunity's own GetHistories, without the
                    // sort criteria used for the other parents.
                    try
                    {
                        // get all the history for the opp
                        Act.Framework.Histories.HistoryList history = single.GetHistories();
                        handler(dt, columns, history, single);
                    }
                    catch (Exception e) { Instrumentation.Exception(e); }
                }
            }
        }

        #endregion Histories

        #region Notes

        /// <summary>
        /// Builds note rows under the same rules as PopulateHistoriesTable: the same removal on
        /// exceptions or link mismatch, the same user lookup through ManageUserID, and the same
        /// first-entry fallback when objParent is null.
        /// </summary>
        private void PopulateNotesTable(DataTable dt, List<string> columns, Act.Framework.Notes.NoteList lst, object objParent)
        {
            // lst could be null, in which case we're done
            if (lst == null || lst.Count == 0) return;

            // Notes are enumerated untyped and cast inside the try, so a bad element costs only
            // its own row.
            IEnumerator lstEnum = lst.GetEnumerator();
            while (lstEnum.MoveNext())
            {
                // Created before the try so the finally block can always add, and if needed
                // remove, the row.
                DataRow dataline = dt.NewRow();
                bool deleteRow = false;
                try
                {
                    Act.Framework.Notes.Note item = (Act.Framework.Notes.Note)lstEnum.Current;

                    AssignValue(dataline, "NOTE_TEXT", item.NoteText, columns);
                    // NOTE_TIME takes the note's DisplayDate, a separate value from the CREATEDATE
                    // written below.
                    AssignValue(dataline, "NOTE_TIME", item.DisplayDate, columns);
                    if (item.Attachment != null)
                    {
                        AssignValue(dataline, "ATTACHMENT_NAME", item.Attachment.DisplayName, columns);
                        AssignValue(dataline, "ATTACHMENT_FILENAME", item.Attachment.FileName, columns);
                        AssignValue(dataline, "ATTACHMENT_SHORTCUT", item.Attachment.Shortcut, columns);
                    }

                    AssignValue(dataline, "CREATEDATE", item.CreateDate, columns);
                    AssignValue(dataline, "EDITDATE", item.EditDate, columns);
                    // The note's ID fills the entity ID column, as for histories.
                    AssignValue(dataline, constACTEntityIDField, item.ID, columns);

                    // User and parent links are written only in reader mode; outside it no link
                    // check can drop the row.
                    if (this.IsReader)
                    {
                        // Swallowing a user lookup failure here keeps the row alive with an empty
                        // user column.
                        try
                        {
                            Act.Framework.Users.User usr = GetUser(item.ManageUserID);
                            if (usr != null)
                                AssignValue(dataline, LinkColumnUser, usr.UserLogOn, columns);
                        }
                        catch (Exception e) { Instrumentation.Exception(e); }



                        Contact contact = null;
                        Company company = null;
                        Group group = null;
                        Opportunity opp = null;
                        // A given parent sets exactly the one variable whose type it matches;
                        // without one, the first entry of each of the note's link lists is used.
                        if (objParent != null)
                        {
                            contact = objParent as Contact;
                            company = objParent as Company;
                            group = objParent as Group;
                            opp = objParent as Opportunity;
                        }
                        else
                        {
                            // contact
                            if (item.ContactList.Count > 0) contact = item.ContactList[0];

                            // company
                            if (item.CompanyList.Count > 0) company = item.CompanyList[0];

                            // opp
                            if (item.OpportunityList.Count > 0) opp = item.OpportunityList[0];

                            // group
                            if (item.GroupList.Count > 0) group = item.GroupList[0];
                        }

                        // contact
                        if (contact != null)
                        {
                            // A note fetched for a contact but not listing that contact is flagged
                            // and removed in the finally block.
                            if (item.ContactList != null && item.ContactList.Contains(contact))
                            {
                                AssignValue(dataline, LinkColumnContact_GUID, contact.ID, columns);
                                AssignValue(dataline, LinkColumnContact_Name, contact.FullName, columns);
                                if (m_OMID_Contact != null)
                                {
                                    // Delegate form: m_OMID_Contact.GetValue runs only if
                                    // AssignValue invokes it.
                                    AssignValue(dataline, LinkColumnContact_OMID, () => { return m_OMID_Contact.GetValue(contact).ToString(); }, columns);
                                }
                            }
                            else deleteRow = true;
                        }

                        // company
                        if (company != null)
                        {
                            // Company parents must appear in the note's CompanyList, or the row is
                            // dropped.
                            if (item.CompanyList != null && item.CompanyList.Contains(company))
                            {
                                AssignValue(dataline, LinkColumnCompany_GUID, company.ID, columns);
                                AssignValue(dataline, LinkColumnCompany_Name, company.Name, columns);
                                if (m_OMID_Company != null)
                                {
                                    AssignValue(dataline, LinkColumnCompany_OMID, () => { return m_OMID_Company.GetValue(company).ToString(); }, columns);
                                }
                            }
                            else deleteRow = true;
                        }

                        // opp
                        if (opp != null)
                        {
                            // Opportunity parents must appear in the note's OpportunityList, or
                            // the row is dropped.
                            if (item.OpportunityList != null && item.OpportunityList.Contains(opp))
                            {
                                AssignValue(dataline, LinkColumnOpportunity_GUID, opp.ID, columns);
                                AssignValue(dataline, LinkColumnOpportunity_Name, opp.Name, columns);
                                if (m_OMID_Opportunity != null)
                                {
                                    AssignValue(dataline, LinkColumnOpportunity_OMID, () => { return m_OMID_Opportunity.GetValue(opp).ToString(); }, columns);
                                }
                            }
                            else deleteRow = true;
                        }

                        // group
                        if (group != null)
                        {
                            // Group parents must appear in the note's GroupList; groups write no
                            // OMID column.
                            if (item.GroupList != null && item.GroupList.Contains(group))
                            {
                                AssignValue(dataline, LinkColumnGroup_GUID, group.ID, columns);
                                AssignValue(dataline, LinkColumnGroup_Name, group.Name, columns);
                            }
                            else deleteRow = true;
                        }
                    }
                }
                catch (Exception e) { deleteRow = true; Instrumentation.Exception(e); }
                finally
                {
                    // The row is always added, then removed at once when flagged, and the tracker
                    // is called for each note.
                    dt.Rows.Add(dataline);
                    if (deleteRow) { dataline.Delete(); dataline.AcceptChanges(); }
                    _ReadTracker(dt);
                }
            }
        }

        private void ReadNotes(DataTable dt, List<string> columns)
        {
            // Default entry point: reads notes with PopulateNotesTable as the row builder.
            ReadNotes(dt, columns, PopulateNotesTable);
        }

        /// <summary>
        /// Same traversal and sort choice as ReadHistory, except that descriptors come from the
        /// literal manager name "Notes", and opportunities use the GetNotes overload that takes an
        /// Opportunity.
        /// </summary>
        private void ReadNotes(DataTable dt, List<string> columns, Action<DataTable, List<string>, Act.Framework.Notes.NoteList, object> handler)
        {
            // get a sort criteria that gets the default field, which appears to be createDate because it doesn't sort on name
            Act.Framework.ComponentModel.DBFieldDescriptor[] fields = this.GetFields("Notes", "GetFieldDescriptors");
            Act.Framework.ComponentModel.DBFieldDescriptor defaultField = null;
            // it's not clear why, but this field seems to be the default sort field in act. So look for it, if found, use it because we don't know what field will be
            // first in the database
            foreach (Act.Framework.ComponentModel.DBFieldDescriptor fd in fields)
            {
                // CREATEDATE is preferred as the sort column; when it is absent, the first
                // descriptor is used.
                if (fd.ColumnName == "CREATEDATE")
                {
                    defaultField = fd;
                    break;
                }
            }
            // if not found, use first
            if (defaultField == null) defaultField = fields[0];
            // One ascending criterion, with the descriptor converted to NoteFieldDescriptor for
            // this constructor.
            Act.Framework.Notes.NoteSortCriteria[] sort = new Act.Framework.Notes.NoteSortCriteria[1] { new Act.Framework.Notes.NoteSortCriteria(defaultField as Act.Framework.Notes.NoteFieldDescriptor, ListSortDirection.Ascending) };

            // A non-empty filter restricts the read to those contacts; otherwise all four kinds of
            // parent are visited.
            Act.Framework.Contacts.ContactList filter = ReadingFilter();
            // if we have a filter
            if (filter != null && filter.Count > 0)
            {
                foreach (Contact single in filter)
                {
                    // Per-contact try: a failure is logged and the next contact is read.
                    try
                    {
                        // get all the notes for the contact
                        Act.Framework.Notes.NoteList notes = ACTFM.Notes.GetNotes(sort, single as Contact);
                        handler(dt, columns, notes, single);
                    }
                    catch (Exception e) { Instrumentation.Exception(e); }
                }
            }
            else
            {
                // get all companies
                foreach (Company single in ACTFM.Companies.GetCompanies(null))
                {
                    // Company notes use the no-aggregation overload; a note linked to several
                    // parents can give one row per parent.
                    try
                    {
                        // get all the notes for the single company
                        Act.Framework.Notes.NoteList notes = ACTFM.Notes.GetNotes(sort, single as Company, Act.Framework.ComponentModel.AggregationType.NoAggregation, null, false);
                        handler(dt, columns, notes, single);
                    }
                    catch (Exception e) { Instrumentation.Exception(e); }
                }
                // get all contacts
                foreach (Contact single in ACTFM.Contacts.GetContacts(null))
                {
                    // Contacts are read with the same call as in the filtered branch.
                    try
                    {
                        Act.Framework.Notes.NoteList notes = ACTFM.Notes.GetNotes(sort, single as Contact);
                        handler(dt, columns, notes, single);
                    }
                    catch (Exception e) { Instrumentation.Exception(e); }
                }
                // get all groups
                foreach (Group single in ACTFM.Groups.GetGroups(null))
                {
                    // Group notes are fetched one group at a time with no aggregation.
                    try
                    {
                        // get all the notes for the group
                        Act.Framework.Notes.NoteList notes = ACTFM.Notes.GetNotes(sort, single as Group, Act.Framework.ComponentModel.AggregationType.NoAggregation, null, false);
                        handler(dt, columns, notes, single);
                    }
                    catch (Exception e) { Instrumentation.Exception(e); }
                }
                // get all opps
                foreach (Opportunity single in ACTFM.Opportunities.GetOpportunities(null))
                {
                    // Opportunity notes go through the manager's Opportunity overload with the
                    // same sort.
                    try
                    {
                        // get all the notes for the opp
                        Act.Framework.Notes.NoteList notes = ACTFM.Notes.GetNotes(sort, single as Opportunity, null, false);
                        handler(dt, columns, notes, single);
                    }
                    catch (Exception e) { Instrumentation.Exception(e); }
                }
            }
        }

        #endregion Notes

        #region Activities

        /// <summary>
        /// Builds activity rows much like the history and note builders, with three differences.
        /// The scheduled-for user fills the user column. The fallback contact comes from
        /// ActivityContacts through LookupContact. The contact link is written without a membership
        /// check, so only company, opportunity or group mismatches drop a row.
        /// </summary>
        private void PopulateActivitiesTable(DataTable dt, List<string> columns, Act.Framework.Activities.ActivityList lst, object objParent)
        {
            // lst could be null, in which case we're done
            if (lst == null || lst.Count == 0) return;

            IEnumerator lstEnum = lst.GetEnumerator();
            while (lstEnum.MoveNext())
            {
                DataRow dataline = dt.NewRow();
                bool deleteRow = false;
                try
                {
                    Act.Framework.Activities.Activity item = (Act.Framework.Activities.Activity)lstEnum.Current;

                    // Type, priority, banner colour, source and recurrence period are stored as
                    // text: ToString for Type, BannerColor, SourceId and RecurPeriod, and the Name
                    // for Priority.
                    AssignValue(dataline, "ACTIVITY_TYPE", item.Type.ToString(), columns);
                    AssignValue(dataline, "REGARDING", item.Regarding, columns);
                    AssignValue(dataline, "DETAILS", item.Details, columns);
                    // START_TIME and END_TIME take the occurrence times, while the RECUR_ columns
                    // further down take StartTime and EndTime.
                    AssignValue(dataline, "START_TIME", item.OccurTime, columns);
                    AssignValue(dataline, "END_TIME", item.OccurEndTime, columns);

                    AssignValue(dataline, "EXTERNALID", item.ExternalId, columns);
                    AssignValue(dataline, "ISALARMED", item.IsAlarmed, columns);
                    AssignValue(dataline, "ISCLEARED", item.IsCleared, columns);
                    // ISCOMPLETE is read back from the row's ISCLEARED cell just written, so both
                    // columns hold the same value; this line has to stay after the ISCLEARED
                    // assignment, or it copies an unset cell.
                    AssignValue(dataline, "ISCOMPLETE", dataline["ISCLEARED"], columns);
                    AssignValue(dataline, "ISEVENT", item.IsEvent, columns);
                    AssignValue(dataline, "ISPRIVATE", item.IsPrivate, columns);
                    AssignValue(dataline, "ISTIMELESS", item.IsTimeless, columns);
                    AssignValue(dataline, "USEBANNER", item.UseAllDayBanner, columns);
                    AssignValue(dataline, "LEADMINUTES", item.LeadMinutes, columns);
                    AssignValue(dataline, "PRIORITY", item.Priority.Name, columns);
                    AssignValue(dataline, "BANNERCOLOR", item.BannerColor.ToString(), columns);
                    AssignValue(dataline, "SOURCENUM", item.SourceId.ToString(), columns);
                    AssignValue(dataline, "LOCATION", item.Location, columns);
                    AssignValue(dataline, "RECUR_START_TIME", item.StartTime, columns);
                    AssignValue(dataline, "RECUR_END_TIME", item.EndTime, columns);
                    AssignValue(dataline, "RECUR_PERIOD", item.RecurPeriod.ToString(), columns);

                    // Attachment columns are filled only when the activity has an attachment.
                    if (item.Attachment != null)
                    {
                        AssignValue(dataline, "ATTACHMENT_NAME", item.Attachment.DisplayName, columns);
                        AssignValue(dataline, "ATTACHMENT_FILENAME", item.Attachment.FileName, columns);
                        AssignValue(dataline, "ATTACHMENT_SHORTCUT", item.Attachment.Shortcut, columns);
                    }

                    AssignValue(dataline, "CREATEDATE", item.CreateDate, columns);
                    AssignValue(dataline, "EDITDATE", item.EditDate, columns);
                    // The entity ID column takes ActivityId here, where histories and notes use
                    // ID.
                    AssignValue(dataline, constACTEntityIDField, item.ActivityId, columns);

                    if (this.IsReader)
                    {
                        try
                        {
                            // The user comes from ScheduledFor, not from a manage user ID as for
                            // histories and notes.
                            Act.Framework.Users.User usr = GetUser(item.ScheduledFor);
                            if (usr != null)
                                AssignValue(dataline, LinkColumnUser, usr.UserLogOn, columns);
                        }
                        catch (Exception e) { Instrumentation.Exception(e); }


                        Contact contact = null;
                        Company company = null;
                        Group group = null;
                        Opportunity opp = null;
                        
                        // The linked companies, opportunities and groups are fetched once per
                        // activity and reused both for the fallback choice and for the membership
                        // checks below.
                        CompanyList companies = item.GetCompanies();

                        OpportunityList opps = item.GetOpportunities();

                        GroupList groups = item.GetGroups();

                        // if we've been told there is an preferred object
                        if (objParent != null)
                        {
                            // A given parent sets only the variable whose type it matches; the
                            // other three stay null.
                            contact = objParent as Contact;
                            company = objParent as Company;
                            group = objParent as Group;
                            opp = objParent as Opportunity;
                        }
                        else
                        {
                            // contact
                            if (item.ActivityContacts != null && item.ActivityContacts.Count > 0)
                            {
                                // Only the first ActivityContacts entry is used. Its Key is a Guid
                                // that LookupContact turns into a Contact, and a null result
                                // leaves the contact columns unset.
                                Guid id = item.ActivityContacts[0].Key;
                                contact = LookupContact(id);
                            }

                            // company
                            if (companies != null && companies.Count > 0) company = companies[0];

                            // opp
                            if (opps != null && opps.Count > 0) opp = opps[0];

                            // group
                            if (groups != null && groups.Count > 0) group = groups[0];
                        }
                        
                        // contact
                        if (contact != null)
                        {
                            // There is no Contains check for contacts: the chosen contact, whether
                            // objParent or the first activity contact, is written and never causes
                            // removal.
                            AssignValue(dataline, LinkColumnContact_GUID, contact.ID, columns);
                            AssignValue(dataline, LinkColumnContact_Name, contact.FullName, columns);
                            if (m_OMID_Contact != null)
                            {
                                AssignValue(dataline, LinkColumnContact_OMID, () => { return m_OMID_Contact.GetValue(contact).ToString(); }, columns);
                            }
                        }

                        // company
                        if (company != null)
                        {
                            // A company must appear in GetCompanies' result, and a null list also
                            // counts as a mismatch and drops the row.
                            if (companies != null && companies.Contains(company))
                            {
                                AssignValue(dataline, LinkColumnCompany_GUID, company.ID, columns);
                                AssignValue(dataline, LinkColumnCompany_Name, company.Name, columns);
                                if (m_OMID_Company != null)
                                {
                                    AssignValue(dataline, LinkColumnCompany_OMID, () => { return m_OMID_Company.GetValue(company).ToString(); }, columns);
                                }
                            }
                            else deleteRow = true;
                        }

                        // opp
                        if (opp != null)
                        {
                            // The same rule applies to opportunities against GetOpportunities.
                            if (opps != null && opps.Contains(opp))
                            {
                                AssignValue(dataline, LinkColumnOpportunity_GUID, opp.ID, columns);
                                AssignValue(dataline, LinkColumnOpportunity_Name, opp.Name, columns);
                                if (m_OMID_Opportunity != null)
                                {
                                    AssignValue(dataline, LinkColumnOpportunity_OMID, () => { return m_OMID_Opportunity.GetValue(opp).ToString(); }, columns);
                                }
                            }
                            else deleteRow = true;
                        }

                        // group
                        if (group != null)
                        {
                            // And to groups against GetGroups, with no OMID column for groups.
                            if (groups != null && groups.Contains(group))
                            {
                                AssignValue(dataline, LinkColumnGroup_GUID, group.ID, columns);
                                AssignValue(dataline, LinkColumnGroup_Name, group.Name, columns);
                            }
                            else deleteRow = true;
                        }
                    }
                }
                catch (Exception e) { deleteRow = true; Instrumentation.Exception(e); }
                finally
                {
                    // Same add-then-remove rule as the other builders, with the tracker called
                    // once per activity.
                    dt.Rows.Add(dataline);
                    if (deleteRow) { dataline.Delete(); dataline.AcceptChanges(); }
                    _ReadTracker(dt);
                }
            }
        }

        private void ReadActivities(DataTable dt, List<string> columns)
        {
            // Default entry point: reads activities with PopulateActivitiesTable as the row
            // builder.
            ReadActivities(dt, columns, PopulateActivitiesTable);
        }

        /// <summary>
        /// Traverses parents like ReadHistory but needs no sort criteria. Contacts, companies and
        /// groups are queried with FirstInstanceRestriction.OnlyFirstInstance.
        /// </summary>
        private void ReadActivities(DataTable dt, List<string> columns, Action<DataTable, List<string>, Act.Framework.Activities.ActivityList, object> handler)
        {
            Act.Framework.ComponentModel.DBFieldDescriptor[] fields = this.GetFields("Activities", "GetFieldDescriptors");

            Act.Framework.Contacts.ContactList filter = ReadingFilter();
            // if we have a filter
            if (filter != null && filter.Count > 0)
            {
                // Only filtered contacts are read when the filter is non-empty.
                foreach (Contact single in filter)
                {
                    try
                    {
                        // get all the activities for the contact
                        Act.Framework.Activities.ActivityList activities = ACTFM.Activities.GetActivitiesForContact(single as Contact, Act.Framework.Activities.FirstInstanceRestriction.OnlyFirstInstance);
                        handler(dt, columns, activities, single);
                    }
                    catch (Exception e) { Instrumentation.Exception(e); }
                }
            }
            else
            {
                // get all companies
                foreach (Company single in ACTFM.Companies.GetCompanies(null))
                {
                    // Company activities are fetched per company and tagged with that company as
                    // the parent.
                    try
                    {
                        // get all the activities for the single company
                        Act.Framework.Activities.ActivityList activities = ACTFM.Activities.GetActivitiesForCompany(single as Company, Act.Framework.Activities.FirstInstanceRestriction.OnlyFirstInstance);
                        handler(dt, columns, activities, single);
                    }
                    catch (Exception e) { Instrumentation.Exception(e); }
                }
                // get all contacts
                foreach (Contact single in ACTFM.Contacts.GetContacts(null))
                {
                    // Contacts are fetched with the same restriction as in the filtered branch.
                    try
                    {
                        Act.Framework.Activities.ActivityList activities = ACTFM.Activities.GetActivitiesForContact(single as Contact, Act.Framework.Activities.FirstInstanceRestriction.OnlyFirstInstance);
                        handler(dt, columns, activities, single);
                    }
                    catch (Exception e) { Instrumentation.Exception(e); }
                }
                // get all groups
                foreach (Group single in ACTFM.Groups.GetGroups(null))
                {
                    // Group activities come from GetActivitiesForGroups, one group at a time.
                    try
                    {
                        // get all the activities for the group
                        Act.Framework.Activities.ActivityList activities = ACTFM.Activities.GetActivitiesForGroups(single as Group, Act.Framework.Activities.FirstInstanceRestriction.OnlyFirstInstance);
                        handler(dt, columns, activities, single);
                    }
                    catch (Exception e) { Instrumentation.Exception(e); }
                }
                // get all opps
                foreach (Opportunity single in ACTFM.Opportunities.GetOpportunities(null))
                {
                    // Opportunities use the object's own GetActivities, which is called without an
                    // instance restriction.
                    try
                    {
                        // get all the activities for the opp
                        Act.Framework.Activities.ActivityList activities = single.GetActivities();
                        handler(dt, columns, activities, single);
                    }
                    catch (Exception e) { Instrumentation.Exception(e); }
                }
            }
        }

        #endregion Activities

        #region Products

        /// <summary>
        /// Products are not read per parent. The products cache is reset and rebuilt, and then each
        /// cached product becomes one row through PopulateEntity, with the product descriptors,
        /// "ID" and a null parent.
        /// </summary>
        private void ReadProducts(DataTable dt, List<string> columns)
        {
            Act.Framework.ComponentModel.DBFieldDescriptor[] fields = this.GetFields("Products", "GetFieldDescriptors");

            // build up the products cache
            ResetProductsCache();
            // Reset comes before Build, and both before the loop, because the loop enumerates
            // _cachedProducts.Values.
            BuildProductsCache();

            foreach (Act.Framework.Opportunities.Product prod in _cachedProducts.Values)
            {
                this.PopulateEntity(dt, columns, prod, fields, "ID", null);
            }
        }

        #endregion Products

        #region USERS

        /// <summary>
        /// Users are written through the row indexer instead of AssignValue, so dt must already
        /// contain every column named here or the indexer throws. Nothing here catches that
        /// exception, so one failing user ends the read.
        /// </summary>
        private void ReadUsers(DataTable dt, List<string> columns)
        {
            // build up the users cache
            this.ResetUsersCache();
            // The cache is reset and then built before _cachedUsers is enumerated below.
            this.BuildUsersCache();

            // spin through the users cache
            foreach (Act.Framework.Users.User usr in _cachedUsers.Values)
            {
                // create a new row
                DataRow row = dt.NewRow();

                row["USERLOGON"] = usr.UserLogOn;
                // PASSWORD is always written as an empty string; no password is read from the
                // user.
                row["PASSWORD"] = "";
                // FULLNAME and ROLE are set only when the user has a contact or a role; otherwise
                // those cells stay at the column default.
                if (usr.Contact != null) { row["FULLNAME"] = usr.Contact.FullName; }
                if (usr.Role != null) { row["ROLE"] = usr.Role.Name; }
                // Status is stored in its ToString form, and the user's ID goes into the entity ID
                // column.
                row["STATUS"] = usr.Status.ToString();
                row[constACTEntityIDField] = usr.ID;

                // Rows are added directly, with no tracker call and no removal path.
                dt.Rows.Add(row);
            }
        }

        #endregion USERS

    }
}
