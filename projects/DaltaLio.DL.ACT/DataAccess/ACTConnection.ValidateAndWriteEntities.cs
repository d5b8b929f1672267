/*
 * Validates and writes DataTable rows to an Act! database through the Act.Framework SDK.
 * _ValidateColumns lists the columns each table's row check reads, and _ValidateTableRow sends
 * each row by table name to a per-table check; that check reports issues, may fill default values,
 * and returns false to reject the row. _WriteTable clears the users cache and then sends the table
 * to a per-table writer. Each writer walks the added, deleted and modified rows, then finds,
 * creates or deletes the Act! entity, copies fields, sets links and saves it. An exception in a
 * row is logged and the loop goes on, while _WriteTracker reports progress and stops the loop when
 * progress reporting throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

using DaltaLio.DL;
using DaltaLio.DL.DataAccess;
using static DaltaLio.DL.DataAccess.DAValidation;
using DaltaLio.Support;
using Act.Framework.ComponentModel;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Groups;
using Act.Framework.Notes;
using Act.Framework.Opportunities;
using Act.Framework.Products;
using Act.Framework.Shared;
using Act.Framework.Shared.Collections;
using Act.Framework.Users;
using EVRIVIK;
using EVRIVIK.Common;
using EVRIVIK.DataAccess;
using EVRIVIK.Logging;
using Act.Framework.Support;
using Act.Framework.Activities;
using Act.Framework.CustomTables;
using Act.Framework.Investments;
using Act.Framework.Histories;

namespace DaltaLio.DL.ACT.DataAccess
{
    public partial class ACTConnection : DAConnection
    {
        /// <summary>
        /// Resolves the product from the first usable reference in the row: the GUID column if it
        /// holds a valid GUID, else the product name, else the item code. It returns null when all
        /// three are blank, and a non-GUID text in the GUID column falls through to the name check.
        /// </summary>
        private Act.Framework.Opportunities.Product GetProduct(DataRowAssistant dra)
        {
            if (!dra[LinkColumnProduct_GUID].IsBlank && dra[LinkColumnProduct_GUID].IsGuid)
            {
                return GetProduct(dra[LinkColumnProduct_GUID].GuidValue);
            }
            else if (!dra[LinkColumnProduct_Name].IsBlank)
            {
                return GetProductByName((string)dra[LinkColumnProduct_Name]);
            }
            else if (!dra[LinkColumnProduct_Item].IsBlank)
            {
                return GetProductByCode((string)dra[LinkColumnProduct_Item]);
            }
            return null;
        }

        /// <summary>
        /// Tables without a case here, and names that are not custom tables, are accepted unchanged
        /// by returning true. Table-name matching is exact, because it uses the switch on
        /// dt.TableName.
        /// </summary>
        protected override bool _ValidateTableRow(DataTable dt, IRow rowValidation, DaltaLio.DL.DataAccess.DAValidation.Action action)
        {
            switch (dt.TableName)
            {
                case "Contacts":
                    return ValidateContactRow(dt, rowValidation, action);
                case TableHistory:
                    return ValidateHistoryRow(dt, rowValidation, action);
                case "Activities":
                    return ValidateActivityRow(dt, rowValidation, action);
                case "Opportunities":
                    return ValidateOpportunitiesRow(dt, rowValidation, action);
                case TableOppProducts:
                    return ValidateOppProductsRow(dt, rowValidation, action);
                default:
                    if (IsCustomTableName(dt.TableName))
                    {
                        return ValidateCustomTableRow(dt, rowValidation, action);
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// The entity ID column is always first, and the table's validation columns are appended
        /// after it. Activities has no case here, so it gets only the ID column.
        /// </summary>
        protected override List<string> _ValidateColumns(DataTable dt)
        {
            List<string> coreColumns = new List<string> { constACTEntityIDField };
            switch (dt.TableName)
            {
                case "Contacts":
                    _CollectValidateColumnsForContacts(coreColumns);
                    break;
                case TableHistory:
                    _CollectValidateColumnsForHistory(coreColumns);
                    break;
                case "Opportunities":
                    _CollectValidateColumnsForOpportunities(coreColumns);
                    break;
                case TableOppProducts:
                    _CollectValidateColumnsForOppProducts(coreColumns);
                    break;
                default:
                    if (IsCustomTableName(dt.TableName))
                    {
                        _CollectValidateColumnsForCustomTables(coreColumns);
                    }
                    break;
            }
            return coreColumns;
        }

        /// <summary>
        /// These are the name parts that ValidateContactRow tests, plus COMPANYNAME.
        /// </summary>
        private void _CollectValidateColumnsForContacts(List<string> list)
        {
            list.Add("FULLNAME");
            list.Add("FIRSTNAME");
            list.Add("LASTNAME");
            list.Add("MIDDLENAME");
            list.Add("COMPANYNAME");
        }
        private void _CollectValidateColumnsForHistory(List<string> list)
        {
            list.Add("START_TIME");
            list.Add("END_TIME");
        }

        /// <summary>
        /// Of these columns, ValidateOpportunitiesRow reads only PROCESS and STAGE.
        /// </summary>
        private void _CollectValidateColumnsForOpportunities(List<string> list)
        {
            list.Add("NAME");
            list.Add(LinkColumnContact_Name);
            list.Add(LinkColumnContact_OMID);
            list.Add(LinkColumnCompany_Name);
            list.Add(LinkColumnCompany_OMID);
            list.Add(LinkColumnGroup_Name);
            list.Add(LinkColumnUser);
            list.Add("PROCESS");
            list.Add("STAGE");
            list.Add("STATUSNUM");
            list.Add("__OPP_PROD__");
            list.Add("__OPP_PRODQTY__");
            list.Add("__OPP_PRODPRICE__");
            list.Add("__OPP_PRODCOST__");
            list.Add("__OPP_PRODDISCOUNT_");
        }
        /// <summary>
        /// These opportunity and product references match what ValidateOppProductsRow checks for
        /// blanks on Add.
        /// </summary>
        private void _CollectValidateColumnsForOppProducts(List<string> list)
        {
            list.Add(LinkColumnOpportunity_GUID);
            list.Add(LinkColumnOpportunity_Name);
            list.Add(LinkColumnOpportunity_OMID);
            list.Add(LinkColumnProduct_GUID);
            list.Add(LinkColumnProduct_Name);
            list.Add(LinkColumnProduct_Item);
        }

        /// <summary>
        /// These are link columns for custom-table rows. The contact, company and opportunity GUID
        /// columns that ValidateCustomTableRow also reads are not in this list.
        /// </summary>
        private void _CollectValidateColumnsForCustomTables(List<string> list)
        {
            list.Add(LinkColumnContact_Name);
            list.Add(LinkColumnContact_OMID);
            list.Add(LinkColumnCompany_Name);
            list.Add(LinkColumnCompany_OMID);
            list.Add(LinkColumnOpportunity_Name);
            list.Add(LinkColumnOpportunity_OMID);
            list.Add(LinkColumnGroup_Name);
            list.Add(LinkColumnUser);
        }

        /// <summary>
        /// Acts only on Add rows whose four name parts are all blank; updates and rows with any
        /// name part pass. For example, with FIRSTNAME mapped and LASTNAME not, the row gets a
        /// warning on FIRSTNAME, FIRSTNAME is set to ".", and the row is accepted.
        /// </summary>
        private bool ValidateContactRow(DataTable dt, IRow rowValidation, DaltaLio.DL.DataAccess.DAValidation.Action action)
        {
            ValueAssistant vaFullName = rowValidation["FULLNAME"].Value;
            ValueAssistant vaFirstName = rowValidation["FIRSTNAME"].Value;
            ValueAssistant vaMiddleName = rowValidation["MIDDLENAME"].Value;
            ValueAssistant vaLastName = rowValidation["LASTNAME"].Value;

            if (action == DaltaLio.DL.DataAccess.DAValidation.Action.Add &&
                vaFullName.IsBlank && vaFirstName.IsBlank && vaLastName.IsBlank && vaMiddleName.IsBlank)
            {
                // FULLNAME counts as the lone name source only when neither FIRSTNAME nor LASTNAME
                // is mapped. If FULLNAME is mapped together with either part, the next branch
                // handles the row.
                if (rowValidation["FULLNAME"].Mapped &&
                    !rowValidation["FIRSTNAME"].Mapped &&
                    !rowValidation["LASTNAME"].Mapped)
                {
                    rowValidation.ReportIssue("FULLNAME", ValidationIssueSeverity.Warning, "Contact name cannot be blank - Contact is blank.", "");
                    rowValidation.AssignValue("FULLNAME", new StringValue("."));
                    return true;
                }
                else if (rowValidation["FIRSTNAME"].Mapped || rowValidation["LASTNAME"].Mapped)
                {
                    if (rowValidation["FIRSTNAME"].Mapped)
                        rowValidation.ReportIssue("FIRSTNAME", ValidationIssueSeverity.Warning, "Contact name cannot be blank - FirstName is blank.", "");
                    if (rowValidation["MIDDLENAME"].Mapped)
                        rowValidation.ReportIssue("MIDDLENAME", ValidationIssueSeverity.Warning, "Contact name cannot be blank - MiddleName is blank.", "");
                    if (rowValidation["LASTNAME"].Mapped)
                        rowValidation.ReportIssue("LASTNAME", ValidationIssueSeverity.Warning, "Contact name cannot be blank - LastName is blank.", "");
                    // The "." placeholder goes into LASTNAME when it is mapped, else into
                    // FIRSTNAME, so a mapped name column always ends up non-blank.
                    if (rowValidation["LASTNAME"].Mapped)
                        rowValidation.AssignValue("LASTNAME", new StringValue("."));
                    else
                        rowValidation.AssignValue("FIRSTNAME", new StringValue("."));
                    return true;
                }
                else
                {
                    // No name column is mapped at all, so nothing can be filled in and the row is
                    // rejected.
                    rowValidation.ReportIssue("FULLNAME", ValidationIssueSeverity.Error, "Contact name cannot be blank." , "");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// On Add, the process comes from PROCESS or the default process name, and the stage is
        /// then defaulted or checked against that process. On Update, the check runs only when
        /// STAGE has a value. Any other action returns true.
        /// </summary>
        private bool ValidateOpportunitiesRow(DataTable dt, IRow rowValidation, DaltaLio.DL.DataAccess.DAValidation.Action action)
        {
            bool bResult = true;
            const string ProcessColumn = "PROCESS";
            const string StageColumn = "STAGE";
            ValueAssistant valProcess = rowValidation[ProcessColumn].Value;
            ValueAssistant valStage = rowValidation[StageColumn].Value;
            OpportunityProcess process = null;

            if (action == DaltaLio.DL.DataAccess.DAValidation.Action.Add)
            {
                if (valProcess.IsBlank)
                {
                    string processName = OpportunityProcess.DefaultProcessName;
                    // An empty default process name leaves process null, so the stage checks below
                    // are skipped and only this error is reported.
                    if (processName.Length == 0)
                    {
                        rowValidation.ReportIssue(ProcessColumn, ValidationIssueSeverity.Error, "Needs to specify the sales process.", "");
                        bResult = false;
                    }
                    else
                    {
                        // The process name is written to the row and a warning is logged even if
                        // GetProcess returns null; in that case the stage block below is skipped.
                        process = OpportunityProcess.GetProcess(processName);
                        rowValidation.AssignValue(ProcessColumn, StringValue.Get(processName));
                        rowValidation.ReportIssue(ProcessColumn, ValidationIssueSeverity.Warning, "Assigning Act! default sales process.", processName);
                    }
                }
                else
                {
                    // A non-blank PROCESS that matches no existing process rejects the row, and
                    // its stage is then not checked.
                    process = OpportunityProcess.GetProcess((string)valProcess);
                    if (process == null)
                    {
                        rowValidation.ReportIssue(ProcessColumn, ValidationIssueSeverity.Error, "Sales process must match existing processes.", (string)valProcess);
                        bResult = false;
                    }
                }

                if (process != null)
                {
                    if (valStage.IsBlank)
                    {
                        // A blank stage gets the process's default stage, with a warning whose
                        // detail names both, for example "Process:Sales.Stage:Lead".
                        rowValidation.AssignValue(StageColumn, StringValue.Get(process.DefaultStage.Name));
                        rowValidation.ReportIssue(StageColumn, ValidationIssueSeverity.Warning, "Assigning default sales stage for the selected process.", string.Format("Process:{0}.Stage:{1}", process.Name, process.DefaultStage.Name));
                    }
                    else if (!process.StageExists((string)valStage))
                    {
                        rowValidation.ReportIssue(StageColumn, ValidationIssueSeverity.Error, "Sales stage must match stages in the selected process.", string.Format("Process:{0}.Stage:{1}", process.Name, valStage));
                        bResult = false;
                    }
                }
            }
            else if (action == DaltaLio.DL.DataAccess.DAValidation.Action.Update)
            {
                // On Update, a blank STAGE means nothing is checked here, even if PROCESS changes.
                if (!valStage.IsBlank)
                {
                    if (!valProcess.IsBlank)
                    {
                        process = OpportunityProcess.GetProcess((string)valProcess);
                    }
                    // An unknown or blank PROCESS falls back to the default process without an
                    // issue. For example, PROCESS "X" (unknown) with STAGE "Lead" has "Lead"
                    // checked against the default process.
                    if (process == null)
                    {
                        process = OpportunityProcess.DefaultProcess;
                    }
                    if (process == null)
                    {
                        // This is reached only when neither the named process nor a default
                        // process exists.
                        rowValidation.ReportIssue(ProcessColumn, ValidationIssueSeverity.Error, "Cannot resolve sales process for the existing record.", (string)valProcess);
                        bResult = false;
                    }
                    if (process != null && !process.StageExists((string)valStage))
                    {
                        rowValidation.ReportIssue(StageColumn, ValidationIssueSeverity.Error, "Sales stage must match stages in the selected process.", string.Format("Process:{0}.Stage:{1}", process.Name, valStage));
                        bResult = false;
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// On Add, a row needs at least one opportunity reference and one product reference. Both
        /// checks always run, so a row can get two errors. The product columns are the same three
        /// that GetProduct tries in order.
        /// </summary>
        private bool ValidateOppProductsRow(DataTable dt, IRow rowValidation, DaltaLio.DL.DataAccess.DAValidation.Action action)
        {
            bool bResult = true;
            if (action == DaltaLio.DL.DataAccess.DAValidation.Action.Add)
            {
                ValueAssistant vaOppGUID = rowValidation[LinkColumnOpportunity_GUID].Value;
                ValueAssistant vaOppName = rowValidation[LinkColumnOpportunity_Name].Value;
                ValueAssistant vaOppID = new NullValue();

                // The OMID column is read only when the table has it; otherwise the NullValue
                // above counts as blank.
                if (dt.Columns.Contains(LinkColumnOpportunity_OMID))
                {
                    vaOppID = rowValidation[LinkColumnOpportunity_OMID].Value;
                }
                if (vaOppGUID.IsBlank && vaOppName.IsBlank && vaOppID.IsBlank)
                {
                    rowValidation.ReportIssue(LinkColumnOpportunity_Name, ValidationIssueSeverity.Error, "Opportunity reference is required but missing.", "");
                    bResult = false;
                }
                ValueAssistant vaProdGUID = rowValidation[LinkColumnProduct_GUID].Value;
                ValueAssistant vaProdName = rowValidation[LinkColumnProduct_Name].Value;
                ValueAssistant vaProdItem = rowValidation[LinkColumnProduct_Item].Value;
                if (vaProdGUID.IsBlank && vaProdName.IsBlank && vaProdItem.IsBlank)
                {
                    rowValidation.ReportIssue(LinkColumnProduct_Name, ValidationIssueSeverity.Error, "Product reference is required but missing.", "");
                    bResult = false;
                }
            }
            return bResult;
        }

        /// <summary>
        /// On Add, a custom-table row must carry at least one of ten link values (contact, company
        /// or opportunity GUID, name or OMID, or group name). Updates always pass.
        /// </summary>
        private bool ValidateCustomTableRow(DataTable dt, IRow rowValidation, DaltaLio.DL.DataAccess.DAValidation.Action action)
        {
            bool bResult = true;
            ValueAssistant vaContactGUID = rowValidation[LinkColumnContact_GUID].Value;
            ValueAssistant vaContactName = rowValidation[LinkColumnContact_Name].Value;
            // A table without the OMID column gets a NullValue, which counts as blank in the Add
            // check below; the same pattern is used for company and opportunity.
            ValueAssistant vaContactOMID = dt.Columns.Contains(LinkColumnContact_OMID) ? rowValidation[LinkColumnContact_OMID].Value : new NullValue();
            ValueAssistant vaCompanyGUID = rowValidation[LinkColumnCompany_GUID].Value;
            ValueAssistant vaCompanyName = rowValidation[LinkColumnCompany_Name].Value;
            ValueAssistant vaCompanyOMID = dt.Columns.Contains(LinkColumnCompany_OMID) ? rowValidation[LinkColumnCompany_OMID].Value : new NullValue();
            ValueAssistant vaOppGUID = rowValidation[LinkColumnOpportunity_GUID].Value;
            ValueAssistant vaOppName = rowValidation[LinkColumnOpportunity_Name].Value;
            ValueAssistant vaOppOMID = dt.Columns.Contains(LinkColumnOpportunity_OMID) ? rowValidation[LinkColumnOpportunity_OMID].Value : new NullValue();
            ValueAssistant vaGroupName = rowValidation[LinkColumnGroup_Name].Value;
            if (action == DaltaLio.DL.DataAccess.DAValidation.Action.Add)
            {
                ValueAssistant[] arrValues = new ValueAssistant[] { vaContactGUID, vaContactName, vaContactOMID, vaCompanyGUID, vaCompanyName, vaCompanyOMID, vaOppGUID, vaOppName, vaOppOMID, vaGroupName };
                bool bNotBlank = false;
                foreach (ValueAssistant va in arrValues)
                {
                    if (va.IsNotBlank)
                    {
                        bNotBlank = true;
                        break;
                    }
                }
                if (!bNotBlank)
                {
                    // The error is reported on both the contact and company name columns, so it
                    // shows against either link the user may have meant to map.
                    rowValidation.ReportIssue(LinkColumnContact_Name, ValidationIssueSeverity.Error, "Custom table record should be assigned to a contact or company or group or opportunity.", "");
                    rowValidation.ReportIssue(LinkColumnCompany_Name, ValidationIssueSeverity.Error, "Custom table record should be assigned to a contact or company or group or opportunity.", "");
                    bResult = false;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Applies to every action: a blank START_TIME rejects the row. When END_TIME is earlier
        /// than START_TIME, the row is rejected on Add or when END_TIME came from the source;
        /// otherwise END_TIME is cleared and the row passes with a warning.
        /// </summary>
        private bool ValidateHistoryRow(DataTable dt, IRow rowValidation, DaltaLio.DL.DataAccess.DAValidation.Action action)
        {
            bool bResult = true;
            ColumnValue cStart = rowValidation["START_TIME"];
            if (cStart.Value.IsBlank)
            {
                bResult = false;
                rowValidation.ReportIssue("START_TIME", ValidationIssueSeverity.Error, "Start date is blank.", "");
            }
            ColumnValue cEnd = rowValidation["END_TIME"];
            if (!cEnd.Value.IsBlank)
            {
                DateTime dtStart = (DateTime)cStart.Value;
                DateTime dtEnd = (DateTime)cEnd.Value;
                if (dtEnd < dtStart)
                {
                    string szOldNew = string.Format("START_TIME: {0:MM/dd/yyyy HH:mm:ss}; END_TIME: {1:MM/dd/yyyy HH:mm:ss}", dtStart, dtEnd);
                    // For example, an update that sets START_TIME to 10:00 while the stored
                    // END_TIME of 09:00 did not come from the source takes the else branch.
                    // END_TIME is set to null and the row is kept.
                    if (action == DaltaLio.DL.DataAccess.DAValidation.Action.Add || cEnd.IsComingFromSource)
                    {
                        rowValidation.ReportIssue("END_TIME", ValidationIssueSeverity.Error, "End date is less than start date.", szOldNew);
                        bResult = false;
                    }
                    else
                    {
                        rowValidation.ReportIssue("START_TIME", ValidationIssueSeverity.Warning, "Start date appears to be greater than current end date.  The end date will be adjusted.", szOldNew);
                        rowValidation.AssignValue("END_TIME", new NullValue());
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// Non-boolean ISCLEARED or ISCOMPLETE values are cleared with a warning instead of
        /// rejecting the row. A missing "Schedule With" contact produces only a recommendation.
        /// bResult is never set false, so this always returns true.
        /// </summary>
        private bool ValidateActivityRow(DataTable dt, IRow rowValidation, DaltaLio.DL.DataAccess.DAValidation.Action action)
        {
            bool bResult = true;

            ColumnValue cIsCleared = rowValidation["ISCLEARED"];
            if (!cIsCleared.Value.IsBlank && !cIsCleared.Value.IsBool)
            {
                rowValidation.ReportIssue("ISCLEARED", ValidationIssueSeverity.Warning, "Field Cleared should contain Yes/No or True/False value.", "");
                rowValidation.AssignValue("ISCLEARED", new NullValue());
            }
            ColumnValue cIsComplete = rowValidation["ISCOMPLETE"];
            if (!cIsComplete.Value.IsBlank && !cIsComplete.Value.IsBool)
            {
                rowValidation.ReportIssue("ISCOMPLETE", ValidationIssueSeverity.Warning, "Field Completed should contain Yes/No or True/False value.", "");
                rowValidation.AssignValue("ISCOMPLETE", new NullValue());
            }

            ColumnValue cScheduleWithGUID = null;
            // HasColumn is checked before reading each contact link, so a row without one of these
            // columns leaves its reference null instead of reading an absent column.
            if (rowValidation.HasColumn(LinkColumnContact_GUID))
            {
                cScheduleWithGUID = rowValidation[LinkColumnContact_GUID];
            }

            ColumnValue cScheduleWithName = null;
            if (rowValidation.HasColumn(LinkColumnContact_Name))
            {
                cScheduleWithName = rowValidation[LinkColumnContact_Name];
            }
            ColumnValue cScheduleWithOMID = null;
            if (rowValidation.HasColumn(LinkColumnContact_OMID))
            {
                cScheduleWithOMID = rowValidation[LinkColumnContact_OMID];
            }
            // The recommendation is raised only when each of the three references is either absent
            // or blank.
            if (cScheduleWithGUID == null || cScheduleWithGUID.Value.IsBlank)
                if (cScheduleWithName == null || cScheduleWithName.Value.IsBlank)
                    if (cScheduleWithOMID == null || cScheduleWithOMID.Value.IsBlank)
                        rowValidation.ReportIssue(LinkColumnContact_Name, ValidationIssueSeverity.Recommendation, "The 'Schedule With' contact reference is expected for the activity", "");
            return bResult;
        }

        /// <summary>
        /// Progress is counted in blocks, because _WriteTracker calls UpdateWritingProgress(1) once
        /// per SDKBUFFER rows. For example, a base scope of 1000 with an SDKBUFFER of 50 gives 20
        /// steps, and integer division drops any remainder.
        /// </summary>
        protected override int WriteScope(DataTable dt)
        {
            return base.WriteScope(dt) / SDKBUFFER;
        }

        /// <summary>
        /// iR is the 1-based count of rows already processed. At each multiple of SDKBUFFER, this
        /// logs the table and count, advances progress by one, and pumps UI messages. An exception
        /// from UpdateWritingProgress is treated as cancellation, and the false return makes the
        /// caller break out of its row loop. Rows between multiples can never cancel.
        /// </summary>
        private bool _WriteTracker(DataTable dt, int iR)
        {
            bool bCanceled = false;
            if (iR % SDKBUFFER == 0)
            {
                DaltaLio.Support.Instrumentation.Trace.Write(LoggingLevel.Debug, "Writing", string.Format("{0} - {1}", dt.TableName, iR), "");
                try
                {
                    UpdateWritingProgress(1);
                }
                catch
                {
                    bCanceled = true;
                }
                // Application.DoEvents processes pending window messages, so the UI stays
                // responsive during a long write.
                System.Windows.Forms.Application.DoEvents();
            }
            return !bCanceled;
        }

        /// <summary>
        /// The users cache is cleared before each table, so user lookups during this write start
        /// from fresh data. A table name that matches no case and is not a custom table is not
        /// written.
        /// </summary>
        protected override void _WriteTable(DataTable dt, List<string> columns)
        {
            ResetUsersCache();
            switch (dt.TableName)
            {
                case "Groups":
                    WriteGroups(dt, columns);
                    break;
                case "Companies":
                    WriteCompanies(dt, columns);
                    break;
                case "Contacts":
                    WriteContacts(dt, columns);
                    break;
                case TableHistory:
                    WriteHistory(dt, columns);
                    break;
                case "Notes":
                    WriteNotes(dt, columns);
                    break;
                case "Activities":
                   WriteActivities(dt, columns);
                    break;
                case "Opportunities":
                    WriteOpportunities(dt, columns);
                    break;
                case "Products":
                    WriteProducts(dt, columns);
                    break;
                case TableOppProducts:
                    WriteOppProducts(dt, columns);
                    break;
                case TableSecContacts:
                    WriteSecContacts(dt, columns);
                    break;
                case "Users":
                    WriteUsers(dt, columns);
                    break;
                case TableDeleteHistory:
                    WriteDeleteHistories(dt, columns);
                    break;
                case TableDeleteNotes:
                    WriteDeleteNotes(dt, columns);
                    break;
                default:
                    if (IsCustomTableName(dt.TableName))
                    {
                        WriteCustomTable(dt, columns);
                    }
                    break;
            }
        }

        /// <summary>
        /// The view holds only added, deleted and modified rows. Each row becomes a new, deleted or
        /// updated Act! group. The group's parent is set to the first group found by LookupGroups,
        /// and its record manager to the user from GetUser, when either is found.
        /// </summary>
        private void WriteGroups(DataTable dt, List<string> columns)
        {
            DataView dv = new DataView(dt, "", "", DataViewRowState.Added | DataViewRowState.Deleted | DataViewRowState.ModifiedCurrent);
            int iRow = 0;
            DBFieldDescriptor[] fields = GetFields("Groups", ACTDescriptorsGroups);
            foreach (DataRowView drv in dv)
            {
                try
                {
                    DataRow dr = drv.Row;
                    DataRowAssistant draRecord = dr;
                    DataRowAssistant draView = drv;

                    // A continue inside the try skips the ++iRow and the tracker call below. Rows
                    // that leave through continue, such as deleted ones, therefore do not advance
                    // the progress count.
                    if (dr.RowState == DataRowState.Unchanged)
                    {
                        continue;
                    }
                    Group g = null;
                    if (dr.RowState == DataRowState.Modified || dr.RowState == DataRowState.Deleted)
                    {
                        // The ID is read through the DataRowView rather than the DataRow. For a
                        // deleted row the view exposes the original version, while reading the
                        // row's current values would throw.
                        Guid guidGroup = (Guid)GuidValue.Get((string)draView[constACTEntityIDField]);
                        g = ACTFM.Groups.GetGroupsByID(null, new Guid[] { guidGroup })[0];
                        if (dr.RowState == DataRowState.Deleted)
                        {
                            ACTFM.Groups.DeleteGroup(g);
                            continue;
                        }
                    }
                    else if (dr.RowState == DataRowState.Added)
                    {
                        // An added row gets a new group here. A row in any other state leaves g
                        // null, and the null dereference below is caught and logged.
                        g = ACTFM.Groups.CreateGroup();
                    }

                    // Mapped columns are copied before the parent and manager are set, and
                    // g.Update() then saves everything in one call.
                    UpdateEntity(dr, columns, g, fields);

                    List<Group> lstParent = LookupGroups(draRecord);
                    if (lstParent != null && lstParent.Count > 0)
                    {
                        g.SetParent(lstParent[0]);
                    }

                    User u = GetUser(draRecord);
                    if (u != null)
                    {
                        g.SetRecordManager(u);
                    }
                    g.Update();
                }
                catch (Exception ex)
                {
                    // A failing row is logged and the loop goes on, so one bad row does not stop
                    // the rest of the table.
                    DaltaLio.Support.Instrumentation.Exception(ex, "");
                }
                // Rows that reach this point are counted whether they succeeded or were caught by
                // the exception handler.
                ++iRow;
                if (!_WriteTracker(dt, iRow))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Uses the same row flow as WriteGroups, with Act! companies and a parent company taken
        /// from the first match of LookupCompanies.
        /// </summary>
        private void WriteCompanies(DataTable dt, List<string> columns)
        {
            DataView dv = new DataView(dt, "", "", DataViewRowState.Added | DataViewRowState.Deleted | DataViewRowState.ModifiedCurrent);
            int iRow = 0;
            DBFieldDescriptor[] fields = GetFields("Companies", ACTDescriptorsCompanies);
            foreach (DataRowView drv in dv)
            {
                try
                {
                    DataRow dr = drv.Row;
                    DataRowAssistant draRecord = dr;
                    DataRowAssistant draView = drv;

                    if (dr.RowState == DataRowState.Unchanged)
                    {
                        continue;
                    }
                    Company c = null;
                    if (dr.RowState == DataRowState.Modified || dr.RowState == DataRowState.Deleted)
                    {
                        Guid guidCompany = (Guid)GuidValue.Get((string)draView[constACTEntityIDField]);
                        // The ID comes through the view, so deleted rows read their original
                        // values, as in WriteGroups.
                        c = ACTFM.Companies.GetCompaniesByID(null, new Guid[] { guidCompany })[0];
                        if (dr.RowState == DataRowState.Deleted)
                        {
                            ACTFM.Companies.DeleteCompany(c);
                            continue;
                        }
                    }
                    else if (dr.RowState == DataRowState.Added)
                    {
                        c = ACTFM.Companies.CreateCompany();
                    }

                    UpdateEntity(dr, columns, c, fields);

                    List<Company> lstParent = LookupCompanies(draRecord);
                    if (lstParent != null && lstParent.Count > 0)
                    {
                        c.SetParent(lstParent[0]);
                    }

                    User u = GetUser(draRecord);
                    if (u != null)
                    {
                        c.SetRecordManager(u);
                    }
                    c.Update();
                }
                catch (Exception ex)
                {
                    DaltaLio.Support.Instrumentation.Exception(ex, "");
                }
                ++iRow;
                if (!_WriteTracker(dt, iRow))
                {
                    break;
                }
            }

        }

        /// <summary>
        /// Uses the same row flow as WriteGroups for Act! contacts. When FULLNAME is blank, it
        /// first builds the full name from the name parts. After the contact is saved, it adds the
        /// contact to every group that LookupGroups returns.
        /// </summary>
        private void WriteContacts(DataTable dt, List<string> columns)
        {
            DataView dv = new DataView(dt, "", "", DataViewRowState.Added | DataViewRowState.Deleted | DataViewRowState.ModifiedCurrent);
            int iRow = 0;

            DBFieldDescriptor[] fields = GetFields("Contacts", ACTDescriptorsContacts);

            foreach (DataRowView drv in dv)
            {
                try
                {
                    DataRow dr = drv.Row;
                    DataRowAssistant draRecord = dr;
                    DataRowAssistant draView = drv;

                    if (dr.RowState == DataRowState.Unchanged)
                    {
                        continue;
                    }
                    Contact c = null;
                    if (dr.RowState == DataRowState.Modified || dr.RowState == DataRowState.Deleted)
                    {
                        Guid guidContact = (Guid)GuidValue.Get((string)draView[constACTEntityIDField]);
                        c = ACTFM.Contacts.GetContactsByID(null, new Guid[] { guidContact })[0];
                        if (dr.RowState == DataRowState.Deleted)
                        {
                            ACTFM.Contacts.DeleteContact(c);
                            continue;
                        }
                    }
                    else if (dr.RowState == DataRowState.Added)
                    {
                        c = ACTFM.Contacts.CreateContact();
                    }

                    // This adds FULLNAME to the caller's columns list, so it stays there for later
                    // rows and tables, and UpdateEntity then writes the name built below.
                    if (!columns.Contains("FULLNAME"))
                    {
                        columns.Add("FULLNAME");
                    }
                    ValueAssistant fulName = draRecord["FULLNAME"];
                    ValueAssistant firstName = draRecord["FIRSTNAME"];
                    ValueAssistant midName = draRecord["MIDDLENAME"];
                    ValueAssistant lastName = draRecord["LASTNAME"];
                    ValueAssistant namePrefix = draRecord["NAMEPREFIX"];
                    ValueAssistant nameSuffix = draRecord["NAMESUFFIX"];
                    ValueAssistant salution = draRecord["SALUTATION"];
                    if (fulName.IsBlank)
                    {
                        string szName;
                        if (!namePrefix.IsBlank && !firstName.IsBlank)
                        {
                            szName = namePrefix.TextValue + " " + firstName.TextValue;
                        }
                        else
                        {
                            szName = firstName.TextValue;
                        }
                        // A blank SALUTATION defaults to the first name. It is written into the
                        // DataRow so that UpdateEntity can carry it over when SALUTATION is among
                        // the columns.
                        if (!firstName.IsBlank && salution.IsBlank)
                        {
                            dr["SALUTATION"] = firstName.TextValue;
                        }
                        if (!midName.IsBlank)
                        {
                            if (szName.Length > 0)
                            {
                                szName = szName + " ";
                            }
                            szName = szName + midName.TextValue;
                        }
                        if (!lastName.IsBlank)
                        {
                            if (szName.Length > 0)
                            {
                                szName = szName + " ";
                            }
                            if (!namePrefix.IsBlank && firstName.IsBlank)
                            {
                                szName = namePrefix.TextValue + " " + lastName.TextValue;
                            }
                            else
                            {
                                szName = szName + lastName.TextValue;
                            }
                        }
                        // Only new rows get the "." placeholder for an empty name; a modified row
                        // keeps an empty FULLNAME. The suffix is appended only when some name was
                        // built.
                        if (szName.Length == 0)
                        {
                            if (dr.RowState == DataRowState.Added)
                            {
                                szName = ".";
                            }
                        }
                        else
                        {
                            if (!nameSuffix.IsBlank)
                            {
                                szName = szName + " " + nameSuffix.TextValue;
                            }
                        }
                        dr["FULLNAME"] = szName;
                        // ResetCache is called right after FULLNAME and SALUTATION are written
                        // into dr.
                        draRecord.ResetCache();
                        // The name parts are trimmed before SetNameParts receives them, but the
                        // composed full name passes through as built.
                        c.ContactFields.SetNameParts(szName, firstName.TextValue.Trim(), midName.TextValue.Trim(), lastName.TextValue.Trim());
                    }

                    ValueAssistant val = draRecord["__ACCESS_LEVEL__"];
                    if (val.IsNotBlank)
                    {
                        bool bIsPublic = val.TextValue == "$PUBLIC$" || val.TextValue == "$LIMITED$";
                        string[] additional = val.TextValue.Split("|".ToCharArray());
                    }

                    UpdateEntity(dr, columns, c, fields);

                    List<Company> lstCompany = LookupCompanies(draRecord);
                    if (lstCompany != null && lstCompany.Count > 0)
                    {
                        // The existing company link is cleared before the first company found is
                        // set, so the contact keeps only one company link.
                        c.ClearCompanyLink();
                        c.SetCompanyLink(lstCompany[0]);
                    }

                    User u = GetUser(draRecord);
                    if (u != null)
                    {
                        c.SetRecordManager(u);
                    }
                    c.Update();

                    // Group membership is handled after c.Update(). A null list skips this block,
                    // and each matching group gets the contact appended and is saved on its own.
                    List<Group> lstGroups = LookupGroups(draRecord);
                    if (lstGroups != null)
                    {
                        ContactList lstContact = ACTFM.Contacts.GetContactAsContactList(c);
                        foreach (Group g in lstGroups)
                        {
                            g.AppendStaticContacts(lstContact);
                            g.Update();
                        }
                    }
                }
                catch (Exception ex)
                {
                    DaltaLio.Support.Instrumentation.Exception(ex, "");
                }

                // This is the same progress count and cancel check as in the other writers.
                ++iRow;
                if (!_WriteTracker(dt, iRow))
                {
                    break;
                }
            }
        }
    }
}
