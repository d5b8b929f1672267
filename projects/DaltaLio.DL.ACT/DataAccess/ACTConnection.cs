/*
 * Connects to an Act! database through ActFramework and builds DataTable schemas that describe its
 * entities for the DA mapping layer. _Open logs on, refuses databases whose schema version is
 * newer than the loaded version, and keeps the framework in ACTFM until _Close releases it. A
 * table builder such as AppendCompaniesTable calls AppendTable, which fetches field descriptors by
 * reflection and has an Init…Schema method put the main columns first through InitPreorderedSchema
 * and AddColumn. AppendTable then adds every other field and a record GUID column, and the builder
 * adds a primary key and link columns through AddMajorRelationships. Every method that reads ACTFM
 * needs an open connection, and the m_OMID_* fields decide whether link-by-DALTALIOID columns are
 * offered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;

using System.Windows.Forms;
using System.Runtime.InteropServices;

using EVRIVIK.Common;
using EVRIVIK.Reflection;
using SACS = Act.Shared.Collections;

using Act.Framework;
using Act.Framework.ComponentModel;
using Act.Framework.MetaData;
using Act.Framework.Users;
using Act.Framework.Activities;
using Act.Framework.Histories;
using Act.Framework.Opportunities;
using MEnt = Act.Framework.MutableEntities;
using Act.Framework.PickLists;
using AF = Act.Framework;

using ApplicationException = System.ApplicationException;

using DaltaLio.Support;
using MySupport = DaltaLio.Support;
using DaltaLio.DL.DataAccess;
using DA = DaltaLio.DL.DataAccess;

namespace DaltaLio.DL.ACT.DataAccess
{
    public partial class
        ACTConnection
        : DA.DAConnection
    {
        /// <summary>
        /// Names given to the built DataTables; AppendTable compares its strTableName against these
        /// to choose which preordered schema to apply first.
        /// </summary>
        private const string TableGroups = "Groups";
        private const string TableCompanies = "Companies";
        private const string TableContacts = "Contacts";
        private const string TableHistory = "History";
        private const string TableNotes = "Notes";
        private const string TableOpportunities = "Opportunities";
        private const string TableActivities = "Activities";
        private const string TableProducts = "Products";
        private const string TableSecContacts = "Secondary Contacts";
        private const string TableUsers = "Users";
        private const string TableOppProducts = "Products for Opportunities";
        private const string TableDeleteNotes = "Delete Notes";
        private const string TableDeleteHistory = "Delete History";
        private const string TableDeleteActivities = "Delete Activities";

        // history tables with note keys for companies/contacts:
        private const string TableCompanyHistories = "Histories for Companies";
        private const string TableCompanyNotes = "Notes for Companies";
        private const string TableContactHistories = "Histories for Contacts";
        private const string TableContactNotes = "Notes for Contacts";

        // These fields are added to all ACT! schemas:
        private const string constACTEntityIDField = "__RECORD_ID__";

        // The ACT! managers...
        private const string ACTManagerCompanies = "Companies";
        /// <summary>
        /// Each manager name must equal a public property name on ActFramework, because GetFields
        /// reads it with GetProperty, and a name with no matching property gives null and a
        /// NullReferenceException.
        /// </summary>
        private const string ACTManagerContacts = "Contacts";
        private const string ACTManagerActivities = "Activities";
        private const string ACTManagerHistories = "Histories";
        private const string ACTManagerOpportunities = "Opportunities";
        private const string ACTManagerGroups = "Groups";
        private const string ACTManagerNotes = "Notes";
        private const string ACTManagerProducts = "Products";
        private const string ACTManagerUsers = "Users";

        // the extra fields used for managing relationships:
        private const string LinkColumnContact_GUID = "RECORD_CONTACT_GUID";
        /// <summary>
        /// Column names that AddMajorRelationships adds to tables so records can point at contacts,
        /// companies, opportunities, groups and users by name, GUID or DALTALIOID.
        /// </summary>
        private const string LinkColumnContact_Name = "RECORD_CONTACT_NAME";
        private const string LinkColumnContact_OMID = "RECORD_CONTACT_ID";
        private const string LinkColumnCompany_GUID = "RECORD_COMPANY_GUID";
        private const string LinkColumnCompany_Name = "RECORD_COMPANY_NAME";
        private const string LinkColumnCompany_OMID = "RECORD_COMPANY_ID";
        private const string LinkColumnOpportunity_GUID = "RECORD_OPPORTUNITY_GUID";
        private const string LinkColumnOpportunity_Name = "RECORD_OPPORTUNITY_NAME";
        private const string LinkColumnOpportunity_OMID = "RECORD_OPPORTUNITY_ID";
        private const string LinkColumnGroup_GUID = "RECORD_GROUP_GUID";
        private const string LinkColumnGroup_Name = "RECORD_GROUP";
        private const string LinkColumnUser = "RECORD_USER";
        private const string LinkColumnProduct_GUID = "RECORD_PRODUCT_GUID";
        private const string LinkColumnProduct_Name = "RECORD_PRODUCT_NAME";
        private const string LinkColumnProduct_Item = "RECORD_PRODUCT_ITEM";
        private const string MembershipGroups = "__GROUPS__";


        private const string ExportFilterGroup = "DALTALIO_EXPORT";
        private const string ImportFilterGroup = "DALTALIO_IMPORT";

        // The ACT! SDK Descriptor calls...
        private const string ACTDescriptorsCompanies = "GetCompanyFieldDescriptors";
        /// <summary>
        /// Names of parameterless methods that GetFields invokes on the matching manager object;
        /// several managers share the generic GetFieldDescriptors name.
        /// </summary>
        private const string ACTDescriptorsContacts = "GetContactFieldDescriptors";
        private const string ACTDescriptorsActivities = "GetFieldDescriptors";  // generic for all ACTDataProxy managers instead...
        private const string ACTDescriptorsHistories = "GetFieldDescriptors"; // generic for all ACTDataProxy managers instead...
        private const string ACTDescriptorsOpportunities = "GetMutableEntityFieldDescriptors";
        private const string ACTDescriptorsGroups = "GetGroupFieldDescriptors";
        private const string ACTDescriptorsNotes = "GetFieldDescriptors";  // generic for all ACTDataProxy managers instead...
        private const string ACTDescriptorsProducts = "GetFieldDescriptors"; // generic for all ACTDataProxy managers instead...

        // Act! Table Names...
        private const string ACTTableCompanies = "TBL_COMPANY";
        private const string ACTTableContacts = "TBL_CONTACT";
        private const string ACTTableActivities = "TBL_ACTIVITY";
        private const string ACTTableHistories = "TBL_HISTORY";
        private const string ACTTableOpportunities = "TBL_OPPORTUNITY";
        private const string ACTTableGroups = "TBL_GROUP";
        private const string ACTTableNotes = "TBL_NOTES";
        private const string ACTTableProducts = "TBL_OPPORTUNITY_PRODUCT";

        // Native Act! Primary Keys Names ("ID", etc.)
        private const string ACTIDCompany = "ID";
        private const string ACTIDContact = "ID";
        private const string ACTIDActivity = "ActivityId";
        private const string ACTIDHistory = "ID";
        private const string ACTIDOpprtunity = "ID";
        private const string ACTIDNote = "ID";
        private const string ACTIDGroup = "ID";
        private const string ACTIDProduct = "ID";
        private const string ACTIDCustom = "ID";

        // #### for management of un-normalized columns...
        private const string ACTTableNameSeparator = "@";

        private const string CustomTablePrefix = "Custom";

        /// <summary>
        /// A null value means no DALTALIOID descriptor is known for that entity, and
        /// AddMajorRelationships then leaves out the matching link-by-DALTALIOID column.
        /// </summary>
        private ACTOMField m_OMID_Contact = null;
        private ACTOMField m_OMID_Company = null;
        private ACTOMField m_OMID_Opportunity = null;

        private const int SDKBUFFER = 100;

        /// <summary>
        /// Created and logged on in _Open and disposed and set to null in _Close; GetFields,
        /// GetMetaData and the picklist helpers dereference it, so they need an open connection.
        /// </summary>
        private ActFramework ACTFM;
        private Dictionary<Guid, User> _cachedUsers;
        private Dictionary<Guid, Product> _cachedProducts;

        /// <summary>
        /// Searches the descriptors for the one whose display name is "DALTALIOID", ignoring case,
        /// and the first match wins. If nothing matches, field is left exactly as passed in. If the
        /// match is not a mutable-entity descriptor, field is set to null.
        /// </summary>
        private void ResolveOMID(DBFieldDescriptor[] fields, ref ACTOMField field)
        {
            foreach (DBFieldDescriptor fd in fields)
            {
                if (fd.DisplayName.ToUpper() == "DALTALIOID")
                {
                    field = new ACTOMField();
                    field.FieldDescriptor = fd as MEnt.MutableEntityFieldDescriptor;
                    if (field.FieldDescriptor == null)
                    {
                        field = null;
                        return;
                    }
                    field.FullFieldName = fd.Name;
                    field.TableName = fd.TableName;
                    field.FullFieldName = fd.ColumnName;
                    return;
                }
            }
        }

        #region HistoryTypeConversion for Activities
        /// <summary>
        /// Shorthand that treats the activity as completed, so a Call maps to CallCompleted.
        /// </summary>
        private static SystemHistoryType ActivityType2HistoryType(StandardActivityType at)
        {
            return ActivityType2HistoryType(at, true);
        }
        private static SystemHistoryType ActivityType2HistoryType(
            StandardActivityType at,
            bool bComplete)
        {

            switch (at)
            {
                case StandardActivityType.Call:
                    return (bComplete) ? SystemHistoryType.CallCompleted : SystemHistoryType.CallAttempted;

                case StandardActivityType.Meeting:
                    return (bComplete) ? SystemHistoryType.MeetingHeld : SystemHistoryType.MeetingNotHeld;
                case StandardActivityType.ToDo:
                    return (bComplete) ? SystemHistoryType.ToDoDone : SystemHistoryType.ToDoNotDone;

                default:
                    return SystemHistoryType.ToDoDone;
            }
        }
        // Works equally for Histories:
        private static SystemHistoryType ActivityType2HistoryType(ActivityType at, bool bComplete)
        {
            // Custom types have no standard counterpart, so they are recorded as a to-do that is
            // done or not done according to bComplete.
            if (at.IsCustom)
            {
                return (bComplete) ? SystemHistoryType.ToDoDone : SystemHistoryType.ToDoNotDone;
            }
            else
            {
                return ActivityType2HistoryType((StandardActivityType)at.ActivityTypeId, bComplete);
            }
        }
        #endregion

        private string m_strOpportContactTableName = "";

        public ACTConnection(DA.DAConnectionInfo daConnectionInfo)
            : base(daConnectionInfo)
        {
        }

        /// <summary>
        /// Drops everything up to and including the first "@", so "TBL_CONTACT@FIRSTNAME" becomes
        /// "FIRSTNAME" and "a@b@c" becomes "b@c"; a name without "@" comes back unchanged.
        /// </summary>
        private string GetShortColumnName(string columnName)
        {
            if (columnName.Contains(ACTTableNameSeparator))
            {
                columnName = columnName.Substring(columnName.IndexOf(ACTTableNameSeparator) + 1);
            }
            return columnName;
        }

        protected override bool _Open()
        {
            // Closing first means a second _Open logs off and disposes any earlier framework
            // instance instead of leaving it held.
            _Close();

            this.ACTFM = new ActFramework();
            // ConnectionInfo must be an ActConnectionInfo, otherwise this cast throws
            // InvalidCastException before any log-on is tried.
            ActConnectionInfo connInfo = (ActConnectionInfo)ConnectionInfo;
            string dbName = connInfo.Database;
            string dbUser = connInfo.UserId;
            string dbPassword = connInfo.Password;
            
            // On a failed log-on the exception is sent to instrumentation, ACTFM is cleared so a
            // later _Close does not try to log off, and the exception is thrown again to the
            // caller.
            try
            {
                this.ACTFM.LogOn(dbName, dbUser, dbPassword);
            }
            catch (Exception connE)
            {
                MySupport.Instrumentation.Exception(connE, "");
                this.ACTFM = null;
                throw connE;
            }

            // Subscription licenses never check the ACT! version.
            if (MySupport.License.Current.SubscriptionMode == false)
            {
                // The database's schema version is compared with the version from Version.Load by
                // MajorMinorIndex; when the database's index is higher, the connection is closed
                // and an ApplicationException is thrown.
                EVRIVIK.Reflection.Version schemaVersion = new EVRIVIK.Reflection.Version(this.ACTFM.ActDatabase.SchemaVersion);
                EVRIVIK.Reflection.Version currentACT22 = EVRIVIK.Reflection.Version.Load();

                if (currentACT22.MajorMinorIndex < schemaVersion.MajorMinorIndex)
                {
                    _Close();
                    throw new ApplicationException(
                        "\r\nError 254.\r\n" +
                        "OAK!Merge cannot connect to this \r\n" +
                        "version of ACT! database.\r\n" +
                        "You may need to upgrade OAK!Merge.\r\n"
                        );
                }
            }

            // The result reflects the framework's actual logged-on state rather than assuming
            // success after LogOn returned.
            return this.ACTFM.IsLoggedOn;
        }

        protected override void _Close()
        {
            // Errors from LogOff are swallowed so that Dispose and the reset to null still run;
            // when ACTFM is already null the method does nothing.
            if (this.ACTFM != null)
            {
                try { this.ACTFM.LogOff(); }
                catch { }
                finally
                {
                    this.ACTFM.Dispose();
                    this.ACTFM = null;
                }
            }
        }

        public static string GetLastUsedDatabase()
        {
            // A temporary framework instance is used only to read the most-recently-used list and
            // is disposed by the using block; the first entry is returned, or an empty string when
            // the list is empty.
            using (ActFramework fm = new ActFramework())
            {
                Act.Shared.Windows.Forms.MostRecentlyUsed mru = fm.Preferences.GetMRU();
                if (mru.StringCollection.Count > 0)
                {
                    return mru.StringCollection[0];
                }
                else
                {
                    return "";
                }
            }
        }

        #region Method - GetFields

        private DBFieldDescriptor[] GetFields(string strManagerName, string strDescriptorsName)
        {
            // Reflection picks the manager property by name and the descriptor method by name; the
            // empty Type array selects the parameterless overload.
            object objMgr = this.ACTFM.GetType().GetProperty(strManagerName).GetValue(this.ACTFM, null);
            DBFieldDescriptor[] objDescriptors = (DBFieldDescriptor[])objMgr.GetType().GetMethod(strDescriptorsName, new Type[] { }).Invoke(objMgr, new object[] { });
            // The array is sorted in place with FieldComparer, so every column added later follows
            // that comparer's order unless a preordered list places it first.
            Array.Sort(objDescriptors, new FieldComparer());
            return objDescriptors;
        }

        private Column GetMetaData(DBFieldDescriptor fld)
        {
            // Descriptors without a table or column have no schema metadata; AddColumn then traces
            // "Meta data not found" and skips the string size and null settings.
            if (fld.ColumnName == null || fld.TableName == null)
            {
                return null;
            }
            string tname = fld.TableName.ToUpper();
            // The table name is upper-cased and cut after its last dot before the lookup, so
            // "x.tbl_contact" becomes "TBL_CONTACT".
            int ix = tname.LastIndexOf('.');
            if (ix != -1)
            {
                tname = tname.Substring(ix + 1);
            }
            Table t;
            t = (Table)this.ACTFM.SchemaMetaData.TableByName[tname];
            if (t == null)
            {
                return null;
            }
            // The column is looked up with the descriptor's ColumnName as given, not upper-cased;
            // AddColumn copes with a null result.
            Column c = (Column)t.ColumnByName[fld.ColumnName];
            return c;
        }

        /// <summary>
        /// Compares display names without regard to case and returns the Name of the first match,
        /// or an empty string when none matches.
        /// </summary>
        private string GetFieldNameByDisplayName(DBFieldDescriptor[] fields, string displayName)
        {
            foreach (DBFieldDescriptor fd in fields)
            {
                if (fd.DisplayName.ToUpper() == displayName.ToUpper())
                {
                    return fd.Name;
                }
            }
            return "";
        }

        #endregion

        #region AppendTable

        private DataTable AppendTable(
            string strManagerName,
            string strDescriptorsName,
            string strTableName
        )
        {
            // Reads the descriptors, then passes a null table so the second overload creates a new
            // one named strTableName.
            DBFieldDescriptor[] objFields = GetFields(strManagerName, strDescriptorsName);

            return AppendTable(null,
                objFields,
                strTableName);
        }

        private DataTable AppendTable(
            DataTable dt,
            DBFieldDescriptor[] objDescriptors,
            string strTableName)
        {
            // An existing table may be passed in to receive more columns; only a null argument
            // creates one.
            if (dt == null)
            {
                dt = new DataTable(strTableName);
            }

            // The table name is used as the trace category, so the trace output groups lines by
            // table.
            Trace.WriteLine("ADDING", strTableName);

            // here we preorder fields for the major required ones
            // (for Opportunities and Products this is how we require
            // the fields to be mapped by default).

            if (strTableName == TableCompanies)
            {
                // Preordered columns are added first because DataTable columns keep insertion
                // order; the general loop below then skips them since AddColumn ignores names
                // already present.
                this.InitCompaniesSchema(dt, objDescriptors);
            }
            else if (strTableName == TableContacts)
            {
                this.InitContactsSchema(dt, objDescriptors);
            }
            else if (strTableName == TableGroups)
            {
                this.InitGroupsSchema(dt, objDescriptors);
            }
            else if (strTableName == TableOpportunities)
            {
                this.InitOpportunitiesSchema(dt, objDescriptors);
            }
            else if (strTableName == TableProducts)
            {
                this.InitProductsSchema(dt, objDescriptors);
            }
            else if (strTableName == TableOppProducts)
            {
                this.InitOppProductsSchema(dt, objDescriptors);
            }

            // standard processing of all other fields:
            foreach (DBFieldDescriptor fld in objDescriptors)
            {
                // A null return means the field was skipped (duplicate, picture, Guid-typed or
                // design-time-only), and that is ignored here.
                AddColumn(dt, fld);
            }

            // The record GUID column is always the last one added, after all descriptor columns.
            AppendGUIDColumn(dt);

            return dt;
        }

        #endregion

        #region Columns

        /// <summary>
        /// Returns the new column, or null when the field is filtered out; nothing is added to dt
        /// in the null cases.
        /// </summary>
        private DataColumn AddColumn(DataTable dt, DBFieldDescriptor field)
        {
            string columnFieldName = field.ColumnName;

            // don't add the column if it already exists...
            if (dt.Columns.Contains(columnFieldName))
            {
                return null;
            }

            // do not export pictures
            if (field.ACTFieldType.ToString().ToLower() == "picture")
            {
                return null;
            }

            // do not export system fields...
            if (field.PropertyType.Equals(typeof(Guid)))
            {
                return null;
            }

            // or 'Design Time Only' fields (a weird one, like Regarding, can show up)
            if (field.DesignTimeOnly == true)
            {
                return null;
            }

            // The schema metadata is used only for the trace text and for the string length and
            // null rules below.
            Column m = GetMetaData(field);

            string s = string.Format("{0}.{1}({2})", field.TableName, field.ColumnName, field.DisplayName);
            if (m != null)
            {
                s += " MetaData: " + m.Name;
            }
            else
            {
                s += " Meta data not found.";
            }
            Trace.WriteLine(s, dt.TableName);

            // Add the column...
            DataColumn col = new DataColumn();
            col.ColumnName = columnFieldName;
            col.DataType = field.PropertyType;
            col.Caption = field.DisplayName;
            // OverrideColumn runs before the DA properties are set, so the forced type and length
            // for Opportunities STAGE and STATUSNUM are in place when the size and picklist checks
            // read col.DataType.
            col = OverrideColumn(col, dt.TableName);
            DA.DASchema.ColumnProperties colProps = DA.DASchema.AccessColumnProperties(col);

            colProps.IsReadOnly = field.IsReadOnly;

            // max length issues...
            if (col.DataType.Equals(typeof(string)) && m != null)
            {
                // Should not set Length=0
                if (m.Length > 0) colProps.FieldSize = m.Length;
                // Null and blank rules come from the schema only for string columns with metadata;
                // other types keep the DA defaults.
                colProps.IsNullAllowed = m.IsNullable;
                colProps.IsZeroLengthTextAllowed = m.IsAllowBlank;
                // No member for AllowUnicode...
            }

            // get the picklist values...
            List<string> objPLValues = GetPickListValues(field);
            // Only locked picklists (neither auto-insert nor editable) yield values, so a column
            // whose list is editable gets no PossibleValues and accepts free text.
            if (objPLValues.Count > 0)
            {
                DA.DASchema.AccessColumnProperties(col).PossibleValues = objPLValues;
            }

            // Read-only ones are excluded from mapping but stay exportable...
            // ... They are always added but specifically disabled so as to not confuse the ImportProcess...
            if (field.IsReadOnly)
            {
                colProps.ExcludeFromMapping = true;
                colProps.ExplicitelyExportable = true;
            }

            // The column's business usage is derived from the Act! field type through
            // GetColumnBusinessUsage.
            colProps.Usage = GetColumnBusinessUsage(field.ACTFieldType);

            // The column is attached only after all properties are set, so every early return
            // above leaves the table untouched.
            dt.Columns.Add(col);

            return col;
        }

        #endregion

        #region AppendGUIDColumn - Primary GUID Column

        // This returns an "ACT! primary key".
        private DataColumn AppendGUIDColumn(DataTable dt)
        {
            // DataColumnCollection.Add throws DuplicateNameException on an existing name, so this
            // may run only once per table; a second AppendTable on the same dt would reach it
            // again.
            DataColumn recIDField = dt.Columns.Add(constACTEntityIDField);
            recIDField.Caption = "Record ID (Act! GUID)";
            DA.DASchema.ColumnProperties cp = DA.DASchema.AccessColumnProperties(recIDField);
            // A writer in add-only mode excludes the GUID from mapping and matching; a writer in
            // other modes leaves it mappable; a reader marks it explicitly exportable.
            if (IsWriter)
            {
                if (DA.DASchema.AccessTableProperties(dt).AddOnlyMode == true)
                {
                    cp.ExcludeFromMapping = true;
                    cp.ExcludeFromMatching = true;
                }
            }
            else
            {
                cp.ExplicitelyExportable = true;
            }

            return recIDField;
        }

        #endregion

        #region PreorderedSchema

        /// <summary>
        /// A null array gives an empty list; otherwise each element's ToString is added in order.
        /// </summary>
        private List<string> ArrayToList(object[] ar)
        {
            List<string> list = new List<string>();
            if (ar != null)
                for (int z = 0; z < ar.Length; z++)
                    list.Add(ar[z].ToString());
            return list;
        }

        private void InitPreorderedSchema(
            DataTable dt,
            DBFieldDescriptor[] objDescriptors,
            string[] arrPreorderedColumns)
        {
            DataColumn col = null;
            // The order of arrPreorderedColumns sets the leading column order; a name with no
            // matching descriptor is skipped without notice.
            foreach (string colName in arrPreorderedColumns)
            {
                foreach (DBFieldDescriptor fld in objDescriptors)
                {
                    if (fld.ColumnName == colName)
                    {
                        col = this.AddColumn(dt, fld);
                        // When AddColumn filtered the field or the column already existed, there
                        // is nothing to adjust, so the search moves on to the next name.
                        if (col == null) break;
                        // AddColumn excludes read-only fields from mapping; resetting the flag
                        // here keeps preordered fields mappable even when they are read-only.
                        DA.DASchema.AccessColumnProperties(col).ExcludeFromMapping = false;
                        break;
                    }
                }
            }
        }

        #endregion

        #region Picklists

        /// <summary>
        /// Looks the picklist up by its list name instead of by field descriptor; the same
        /// locked-list rule applies.
        /// </summary>
        private List<string> GetPickListValues(string strListName)
        {
            PickList pl = this.ACTFM.PickLists.GetPickList(strListName);
            return GetPickListValues(pl);
        }

        private List<string> GetPickListValues(
            DBFieldDescriptor fd)
        {
            PickList pl = this.ACTFM.PickLists.GetPickList(fd);
            return GetPickListValues(pl);
        }

        /// <summary>
        /// Returns an empty list when pl is null or the list is auto-insert or editable, so callers
        /// can test Count instead of null.
        /// </summary>
        private List<string> GetPickListValues(PickList pl)
        {
            List<string> objPLValues = new List<string>();

            if (pl != null)
            {
                if (!pl.IsAutoInsert && !pl.IsEditable)
                {
                    foreach (PickListItem plv in pl.Items)
                    {
                        objPLValues.Add(plv.Value.ToString());
                    }
                }
            }

            return objPLValues;
        }

        // Catches changes to existing columns per table.
        private DataColumn OverrideColumn(DataColumn dc, string tableName)
        {
            // Only these two Opportunities columns are changed, to string with a 60-character
            // maximum; every other column comes back unchanged.
            if (tableName == TableOpportunities && dc.ColumnName == "STAGE")
            {
                // causes a crash if missing (err 15)
                dc.DataType = typeof(string);
                dc.MaxLength = 60;
            }
            else if (tableName == TableOpportunities && dc.ColumnName == "STATUSNUM")
            {
                // causes a crash if missing (err 15)
                dc.DataType = typeof(string);
                dc.MaxLength = 60;
            }

            return dc;
        }

        #endregion

        #region Custom Table (for List Export Formats)

        /// <summary>
        /// Adds one column per ManualDataField in array order with its caption, type, required
        /// status and possible values; fields marked Key together form the primary key.
        /// </summary>
        private void BuildManualTable(DataTable dt, ManualDataField[] fields)
        {
            List<DataColumn> keyColumns = new List<DataColumn>();

            foreach (ManualDataField mdf in fields)
            {
                DataColumn dc = new DataColumn();
                dc.ColumnName = mdf.FieldName;
                dc.Caption = mdf.DisplayName;
                dc.DataType = mdf.DataType;
                dt.Columns.Add(dc);
                DA.DASchema.AccessColumnProperties(dc).RequiredStatus = mdf.Required;
                DA.DASchema.AccessColumnProperties(dc).PossibleValues = mdf.PossibleValues;
                if (mdf.Key)
                    keyColumns.Add(dc);
            }

            if (keyColumns.Count > 0)
            {
                // The key columns keep their declaration order, so two key fields produce a
                // two-column composite key in that order.
                DataColumn[] key = new DataColumn[keyColumns.Count];
                for (int t = 0; t < key.Length; t++) key[t] = keyColumns[t];
                DA.DASchema.BuildPrimaryKey(key);
            }
            else
            {
                // With no key fields the table cannot match existing rows, so it is put in
                // add-only mode, the same flag AppendGUIDColumn reads.
                DA.DASchema.AccessTableProperties(dt).AddOnlyMode = true;
            }
        }

        #endregion

        #region AddMajorRelationships

        /// <summary>
        /// For each relationship that is not NotNeeded, adds name and GUID link columns, plus a
        /// DALTALIOID column where the entity has one resolved; each new column gets the
        /// relationship's required status and is marked application-specific.
        /// </summary>
        private void AddMajorRelationships(
            DataTable dt,
            RelationshipType relContact,
            RelationshipType relCompany,
            RelationshipType relOpportunity,
            RelationshipType relGroup,
            RelationshipType relUser,
            bool bExportableGroups
            )
        {
            // Groups are only exportable in ACT! if the permissions
            // say they must be.
            // However, they are always importable.
            bool bHideGroups = true;
            // Reading without bExportableGroups hides the group links; a writer always gets them.
            if (IsWriter == true || bExportableGroups == true)
                bHideGroups = false;

            if (relContact != RelationshipType.NotNeeded)
            {
                // The Contains checks let this method run more than once on a table without adding
                // duplicate link columns.
                if (!dt.Columns.Contains(LinkColumnContact_Name))
                {
                    DataColumn lcc = dt.Columns.Add(LinkColumnContact_Name);
                    lcc.Caption = "Link To: Contacts by Full Contact Name";
                    // The Tag of the RelationshipType enum element must hold a
                    // ColumnRequiredStatus, otherwise this cast throws InvalidCastException.
                    DA.DASchema.AccessColumnProperties(lcc).RequiredStatus = (DA.DASchema.ColumnRequiredStatus)relContact.ToEnumElement().Tag;
                    DA.DASchema.MarkAsApplicationSpecific(lcc);
                }
                if (!dt.Columns.Contains(LinkColumnContact_GUID))
                {
                    DataColumn lcgc = dt.Columns.Add(LinkColumnContact_GUID);
                    lcgc.Caption = "Link To: Contacts by Act! GUID";
                    DA.DASchema.AccessColumnProperties(lcgc).RequiredStatus = (DA.DASchema.ColumnRequiredStatus)relContact.ToEnumElement().Tag;
                    DA.DASchema.MarkAsApplicationSpecific(lcgc);
                }
                // The link by DaltaLioID is offered only if a DALTALIOID field was resolved for that
                // entity. Name and GUID links are always offered.
                if (m_OMID_Contact != null)
                {
                    if (!dt.Columns.Contains(LinkColumnContact_OMID))
                    {
                        DataColumn lcomc = dt.Columns.Add(LinkColumnContact_OMID);
                        lcomc.Caption = "Link To: Contacts by DaltaLioID";
                        DA.DASchema.AccessColumnProperties(lcomc).RequiredStatus = (DA.DASchema.ColumnRequiredStatus)relContact.ToEnumElement().Tag;
                        DA.DASchema.MarkAsApplicationSpecific(lcomc);
                    }
                }
            }

            if (relCompany != RelationshipType.NotNeeded)
            {
                if (!dt.Columns.Contains(LinkColumnCompany_Name))
                {
                    DataColumn lcc = dt.Columns.Add(LinkColumnCompany_Name);
                    lcc.Caption = "Link To: Companies by Company Name";
                    DA.DASchema.AccessColumnProperties(lcc).RequiredStatus = (DA.DASchema.ColumnRequiredStatus)relCompany.ToEnumElement().Tag;
                    DA.DASchema.MarkAsApplicationSpecific(lcc);
                }
                if (!dt.Columns.Contains(LinkColumnCompany_GUID))
                {
                    DataColumn lcgc = dt.Columns.Add(LinkColumnCompany_GUID);
                    lcgc.Caption = "Link To: Companies by Act! GUID";
                    DA.DASchema.AccessColumnProperties(lcgc).RequiredStatus = (DA.DASchema.ColumnRequiredStatus)relCompany.ToEnumElement().Tag;
                    DA.DASchema.MarkAsApplicationSpecific(lcgc);
                }
                if (m_OMID_Company != null)
                {
                    if (!dt.Columns.Contains(LinkColumnCompany_OMID))
                    {
                        DataColumn lcomc = dt.Columns.Add(LinkColumnCompany_OMID);
                        lcomc.Caption = "Link To: Companies by DaltaLioID";
                        DA.DASchema.AccessColumnProperties(lcomc).RequiredStatus = (DA.DASchema.ColumnRequiredStatus)relCompany.ToEnumElement().Tag;
                        DA.DASchema.MarkAsApplicationSpecific(lcomc);
                    }
                }
            }

            if (relOpportunity != RelationshipType.NotNeeded)
            {
                if (!dt.Columns.Contains(LinkColumnOpportunity_Name))
                {
                    DataColumn lcc = dt.Columns.Add(LinkColumnOpportunity_Name);
                    lcc.Caption = "Link To: Opportunities by Opportunity Name";
                    DA.DASchema.AccessColumnProperties(lcc).RequiredStatus = (DA.DASchema.ColumnRequiredStatus)relOpportunity.ToEnumElement().Tag;
                    DA.DASchema.MarkAsApplicationSpecific(lcc);
                }
                if (!dt.Columns.Contains(LinkColumnOpportunity_GUID))
                {
                    DataColumn lcgc = dt.Columns.Add(LinkColumnOpportunity_GUID);
                    lcgc.Caption = "Link To: Opportunities by Act! GUID";
                    DA.DASchema.AccessColumnProperties(lcgc).RequiredStatus = (DA.DASchema.ColumnRequiredStatus)relOpportunity.ToEnumElement().Tag;
                    DA.DASchema.MarkAsApplicationSpecific(lcgc);
                }
                if (m_OMID_Opportunity != null)
                {
                    if (!dt.Columns.Contains(LinkColumnOpportunity_OMID))
                    {
                        DataColumn lcomc = dt.Columns.Add(LinkColumnOpportunity_OMID);
                        lcomc.Caption = "Link To: Opportunities by DaltaLioID";
                        DA.DASchema.AccessColumnProperties(lcomc).RequiredStatus = (DA.DASchema.ColumnRequiredStatus)relOpportunity.ToEnumElement().Tag;
                        DA.DASchema.MarkAsApplicationSpecific(lcomc);
                    }
                }
            }

            // Groups link only by name and GUID. They have no DaltaLioID column.
            if (!bHideGroups)
            {
                if (relGroup != RelationshipType.NotNeeded)
                {
                    if (!dt.Columns.Contains(LinkColumnGroup_Name))
                    {
                        DataColumn lcc = dt.Columns.Add(LinkColumnGroup_Name);
                        lcc.Caption = "Link To: Groups by Group Name";
                        DA.DASchema.AccessColumnProperties(lcc).RequiredStatus = (DA.DASchema.ColumnRequiredStatus)relGroup.ToEnumElement().Tag;
                        DA.DASchema.MarkAsApplicationSpecific(lcc);
                    }
                    if (!dt.Columns.Contains(LinkColumnGroup_GUID))
                    {
                        DataColumn lcgc = dt.Columns.Add(LinkColumnGroup_GUID);
                        lcgc.Caption = "Link To: Groups by Act! GUID";
                        DA.DASchema.AccessColumnProperties(lcgc).RequiredStatus = (DA.DASchema.ColumnRequiredStatus)relGroup.ToEnumElement().Tag;
                        DA.DASchema.MarkAsApplicationSpecific(lcgc);
                    }
                }
            }

            // A single column identifies the record manager; per its caption, it accepts a name, a
            // login or a GUID.
            if (relUser != RelationshipType.NotNeeded)
            {
                if (!dt.Columns.Contains(LinkColumnUser))
                {
                    DataColumn lcc = dt.Columns.Add(LinkColumnUser);
                    lcc.Caption = "Record Manager (Name, Login or GUID)";
                    DA.DASchema.AccessColumnProperties(lcc).RequiredStatus = (DA.DASchema.ColumnRequiredStatus)relUser.ToEnumElement().Tag;
                    DA.DASchema.MarkAsApplicationSpecific(lcc);
                }
            }
        }

        #endregion

        #region Schemas

        /// <summary>
        /// The list fixes the leading column order of the Companies table; names absent from the
        /// descriptors are skipped.
        /// </summary>
        private void InitCompaniesSchema(DataTable dt, DBFieldDescriptor[] objDescriptors)
        {
            string[] arrPreorderedColumns = new string[]
                             {
                                "NAME",
                                "BUSINESS_PHONE",
                                "BUSINESS_SUFFIX",
                                "TOLL_FREE_PHONE",
                                "TOLL_FREE_SUFFIX",
                                "FAX_PHONE",
                                "FAX_SUFFIX",
                                "WEBADDRESS",
                                "REFERREDBY",
								"CATEGORY",
                                "BUSINESS_LINE1",
                                "BUSINESS_LINE2",
                                "BUSINESS_LINE3",
                                "BUSINESS_CITY",
                                "BUSINESS_STATE",
                                "BUSINESS_POSTALCODE",
                                "BUSINESS_COUNTRYNAME",
                                "BILLING_LINE1",
                                "BILLING_LINE2",
                                "BILLING_LINE3",
                                "BILLING_CITY",
                                "BILLING_STATE",
                                "BILLING_POSTALCODE",
                                "BILLING_COUNTRYNAME",
                                "SHIPPING_LINE1",
                                "SHIPPING_LINE2",
                                "SHIPPING_LINE3",
                                "SHIPPING_CITY",
                                "SHIPPING_STATE",
                                "SHIPPING_POSTALCODE",
                                "SHIPPING_COUNTRYNAME",
                                "DESCRIPTION",
								"INDUSTRY",
                                "TICKERSYMBOL",
                                "SICCODE",		// Industry
								"DIVISION",
                                "TERRITORY",
                                "REGION",
                                "NUMEMPLOYEES",
                                "REVENUE"
                             };
            this.InitPreorderedSchema(dt, objDescriptors, arrPreorderedColumns);
        }

        private DataTable AppendCompaniesTable()
        {
            DataTable dt = this.AppendTable(
                ACTManagerCompanies,
                ACTDescriptorsCompanies,
                TableCompanies
                );

            // NAME becomes both the primary key and a required column, so the descriptors must
            // include a NAME column.
            DataColumn nameCol = dt.Columns["NAME"];
            DA.DASchema.BuildPrimaryKey(nameCol);
            DA.DASchema.MarkAsRequired(nameCol);

            // Companies link optionally to companies and users; contact, opportunity and group
            // links are not added.
            AddMajorRelationships(dt,
                RelationshipType.NotNeeded,
                RelationshipType.NotRequired,
                RelationshipType.NotNeeded,
                RelationshipType.NotNeeded,
                RelationshipType.NotRequired,
                false);

            return dt;
        }

        /// <summary>
        /// The list fixes the leading column order of the Contacts table, starting with the name
        /// parts.
        /// </summary>
        private void InitContactsSchema(DataTable dt, DBFieldDescriptor[] objDescriptors)
        {
            string[] arrPreorderedColumns = new string[]
							{
							"NAMEPREFIX",
							"FIRSTNAME",
							"MIDDLENAME",
							"LASTNAME",
							"NAMESUFFIX",
							"SALUTATION",
							"FULLNAME",
							"COMPANYNAME",
							"DEPARTMENT",
							"JOBTITLE",
							"BUSINESS_LINE1",
							"BUSINESS_LINE2",
							"BUSINESS_LINE3",
							"BUSINESS_CITY",
							"BUSINESS_POSTALCODE",
							"BUSINESS_STATE",
							"BUSINESS_COUNTRYNAME",
							"BUSINESS_EMAIL",
							"BUSINESS_PHONE",
							"BUSINESS_SUFFIX",
							"FAX_PHONE",
							"FAX_SUFFIX",
							"MOBILE_PHONE",
							"PAGER_PHONE",
							"PAGER_SUFFIX",
							"ALTERNATE_PHONE",
							"ALTERNATE_SUFFIX",
							"HOME_PHONE",
							"HOME_SUFFIX",
							"CONTACTWEBADDRESS",
							"REFERREDBY",
						    "CATEGORY",
							"HOME_LINE1",
							"HOME_LINE2",
							"HOME_LINE3",
							"HOME_CITY",
							"HOME_POSTALCODE",
							"HOME_STATE",
							"HOME_COUNTRYNAME",
							"PERSONAL_EMAIL"
							};
            this.InitPreorderedSchema(dt, objDescriptors, arrPreorderedColumns);
        }

        private DataTable AppendContactsTable()
        {
            DataTable dt = this.AppendTable(ACTManagerContacts,
                ACTDescriptorsContacts,
                TableContacts);

            // FULLNAME is the key for contacts, but unlike the company NAME it is not marked
            // required.
            DA.DASchema.BuildPrimaryKey(dt.Columns["FULLNAME"]);

            // new "access" field
            DataColumn access = new DataColumn("__ACCESS_LEVEL__");
            // The access-level column is application-specific and excluded from mapping, so it is
            // never offered as a mapping target.
            access.DataType = typeof(string);
            access.Caption = "Access Level";
            dt.Columns.Add(access);
            DA.DASchema.MarkAsApplicationSpecific(access);
            DA.DASchema.AccessColumnProperties(access).ExcludeFromMapping = true;

            // new "group" field
            DataColumn group = new DataColumn(ACTConnection.MembershipGroups);
            // The group-membership column is kept out of mapping but stays explicitly exportable,
            // and unlike the access column it is not marked application-specific.
            group.DataType = typeof(string);
            group.Caption = "Groups";
            dt.Columns.Add(group);
            DA.DASchema.AccessColumnProperties(group).ExcludeFromMapping = true;
            DA.DASchema.AccessColumnProperties(group).ExplicitelyExportable = true;


            // Add the relationships

            AddMajorRelationships(dt,
                RelationshipType.NotNeeded,
                RelationshipType.NotRequired,
                RelationshipType.NotNeeded,
                RelationshipType.NotRequired,
                RelationshipType.NotRequired,
                false);

            // The table returned has optional company, group and user links; because
            // bExportableGroups is false, the group links appear only when the connection is a
            // writer.
            return dt;
        }

        #endregion
    }
}
