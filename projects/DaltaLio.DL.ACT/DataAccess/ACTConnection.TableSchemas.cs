/*
 * Builds the DataTable schemas that the mapping layer uses for each Act entity: groups,
 * opportunities, users, histories, activities, notes, products, opportunity products, custom
 * sub-entities and delete lists. Descriptor-based tables come from AppendTable, and their
 * Init*Schema methods pass an ordered list of field names to InitPreorderedSchema. Manual tables
 * come from ManualDataField arrays passed to BuildManualTable. Once the columns exist, each
 * builder sets DASchema column properties such as required status, possible values, mapping
 * exclusion and export flags. Some possible-value lists are read through ACTFM while the table is
 * built, so the connection must already be usable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using DevExpress.XtraEditors;

using EVRIVIK.Common;
using EVRIVIK.Reflection;

using DaltaLio.Support;

using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.ComponentModel;
using Act.Framework.CustomEntities;
using Act.Framework.GlobalData;
using Act.Framework.Histories;
using Act.Framework.Users;
using Act.Framework.Groups;
using Act.Framework.Opportunities;
using Act.Framework.Products;
using Act.Framework.Roles;
using Act.Shared;

using DaltaLio.DL.DataAccess;

namespace DaltaLio.DL.ACT.DataAccess
{
  public partial class ACTConnection: DAConnection
  {
    #region Marshalling
    /// <summary>
    /// Hands InitPreorderedSchema the Groups descriptors along with the field names below, in the
    /// order they are listed.
    /// </summary>
    void InitGroupsSchema(DataTable dt, Act.Framework.ComponentModel.DBFieldDescriptor[] objDescriptors)
    {
      // Only two names are listed, so any other group descriptor is left to InitPreorderedSchema
      // to handle.
      string[] fieldNames = new string[] {
        "NAME",
        "DESCRIPTION",
      };
      InitPreorderedSchema(dt, objDescriptors, fieldNames);
    }

    /// <summary>
    /// Builds the Groups table from its descriptors and makes NAME both the primary key and a
    /// required column, so groups are matched by name.
    /// </summary>
    DataTable AppendGroupsTable()
    {
      DataTable dt = AppendTable("Groups", ACTDescriptorsGroups, "Groups");
      // NAME must exist among the descriptor columns by this point, because the indexer returns
      // null for a missing column name.
      DASchema.BuildPrimaryKey(dt.Columns["NAME"]);
      DASchema.MarkAsRequired(dt.Columns["NAME"]);
      // Groups get no contact, company or opportunity link columns; only the fourth and fifth
      // relationship kinds are allowed, and even those are not required.
      AddMajorRelationships(dt, RelationshipType.NotNeeded, RelationshipType.NotNeeded, 
                            RelationshipType.NotNeeded, RelationshipType.NotRequired, RelationshipType.NotRequired, false);
      return dt;
    }

    /// <summary>
    /// Field order for Opportunities. It starts with the identifying and status fields, then the
    /// money and date fields, and ends with SOURCE and COMPETITOR.
    /// </summary>
    void InitOpportunitiesSchema(DataTable dt, Act.Framework.ComponentModel.DBFieldDescriptor[] objDescriptors)
    {
      string[] fieldNames = new string[] {
        "NAME",
        "STATUSNUM",
        "PROCESS",
        "STAGE",
        "PROBABILITYPCT",
        "DAYSOPEN",
        "ESTIMATEDCLOSEDATE",
        "GROSSMARGINAMT",
        "WEIGHTEDAMT",
        "ISPRIVATE",
        "DETAILS",
        "OPENDATE",
        "ACTUALCLOSEDATE",
        "CLOSEREASON",
        "CREATEDATE",
        "EDITDATE",
        "SOURCE",
        "COMPETITOR",
      };

      InitPreorderedSchema(dt, objDescriptors, fieldNames);
    }

    /// <summary>
    /// Sets the accepted values for STATUSNUM so that a status can be given either by name or by
    /// number. For example, an enum member whose value is 1 adds both its name and "1".
    /// </summary>
    private void HandleOpportunityPossibleValues(DataTable dt)
    {
      List<string> colValues = new List<string>();
      DataColumn col = dt.Columns["STATUSNUM"];

      // Enum.GetValues yields each defined member once, so each one adds exactly two entries: its
      // name and then its integer value.
      foreach (OpportunityStatus status in Enum.GetValues(typeof(OpportunityStatus)))
      {
        colValues.Add(status.ToString());
        colValues.Add(((int)status).ToString());
      }
      // These two names are added even though they are not produced by the enum loop above.
      colValues.Add("ClosedWon");
      colValues.Add("ClosedLost");
      DASchema.AccessColumnProperties(col).PossibleValues = colValues;
      // MaxLength is -1 for a DataColumn that has no length limit, and that value is copied into
      // FieldSize unchanged.
      DASchema.AccessColumnProperties(col).FieldSize = col.MaxLength;
    }

    /// <summary>
    /// Builds the Opportunities table. The steps are: descriptor columns, relationship columns,
    /// extra product columns that only this application uses, property tweaks, and finally
    /// STATUSNUM moved to the end with STATUSTXT after it.
    /// </summary>
    DataTable AppendOpportunitiesTable()
    {
      DataTable dt = AppendTable("Opportunities", ACTDescriptorsOpportunities, "Opportunities");

      // The second relationship kind is Optional here. For Groups every kind is NotNeeded or
      // NotRequired.
      AddMajorRelationships(dt, RelationshipType.NotRequired, RelationshipType.Optional, 
                            RelationshipType.NotNeeded, RelationshipType.NotRequired, 
                            RelationshipType.NotRequired, false);
      // COMPANY and CONTACT must already be present at this point, because
      // DataColumnCollection.Remove(string) throws ArgumentException when the name is missing.
      dt.Columns.Remove("COMPANY");
      dt.Columns.Remove("CONTACT");
      // The five __OPP_PROD... columns carry one product line (name, price, quantity, cost,
      // discount) alongside each opportunity row. They are marked application-specific instead of
      // being written as Act fields.
      DataColumn opp_prod = new DataColumn("__OPP_PROD__");
      opp_prod.DataType = typeof(string);
      opp_prod.Caption = "Opportunity Product";
      dt.Columns.Add(opp_prod); 
      DASchema.MarkAsApplicationSpecific(opp_prod);
      DataColumn opp_price = new DataColumn("__OPP_PRODPRICE__");
      opp_price.DataType = typeof(decimal);
      opp_price.Caption = "Opportunity Product Price";
      dt.Columns.Add(opp_price); 
      DASchema.MarkAsApplicationSpecific(opp_price);
      DataColumn opp_qty = new DataColumn("__OPP_PRODQTY__");
      opp_qty.DataType = typeof(decimal);
      opp_qty.Caption = "Opportunity Product Quantity";
      dt.Columns.Add(opp_qty); 
      DASchema.MarkAsApplicationSpecific(opp_qty);
      DataColumn opp_cost = new DataColumn("__OPP_PRODCOST__");
      opp_cost.DataType = typeof(decimal);
      opp_cost.Caption = "Opportunity Product Cost";
      dt.Columns.Add(opp_cost);
      DASchema.MarkAsApplicationSpecific(opp_cost);
      DataColumn opp_di = new DataColumn("__OPP_PRODDISCOUNT_");
      opp_di.DataType = typeof(decimal);
      opp_di.Caption = "Opportunity Product Discount";
      dt.Columns.Add(opp_di);
      DASchema.MarkAsApplicationSpecific(opp_di);

      // The total extended amount stays in the schema but is not offered for mapping.
      DASchema.AccessColumnProperties(dt.Columns["TOTALEXTENDEDAMT"]).ExcludeFromMapping = true;

      // NAME, PROCESS and STAGE are optionally required rather than required, which is a weaker
      // status than the Required used for Groups.NAME.
      DASchema.MarkAsOptionallyRequired(dt.Columns["NAME"]);
      DASchema.MarkAsOptionallyRequired(dt.Columns["PROCESS"]);
      DASchema.MarkAsOptionallyRequired(dt.Columns["STAGE"]);
      // Runs while STATUSNUM is still in its descriptor position, before the move below.
      HandleOpportunityPossibleValues(dt);
      // PROCESS and STAGE are explicitly set to writable after the properties above have been
      // applied.
      DASchema.AccessColumnProperties(dt.Columns["PROCESS"]).IsReadOnly = false;
      DASchema.AccessColumnProperties(dt.Columns["STAGE"]).IsReadOnly = false;

      // exclude unneeded columns from mapping
      string[] cols2Delete = {
        "CREATEDATE","EDITDATE"
      };
      foreach (string id in cols2Delete)
      {
        DASchema.AccessColumnProperties(dt.Columns[id]).ExcludeFromMapping = true;
      }
      // STATUSTXT is created without a DataType, so it defaults to string.
      DataColumn statusTxtCol = new DataColumn("STATUSTXT");
      DataColumn OrigStatus = dt.Columns["STATUSNUM"];
      // Removing the same DataColumn object and adding it back moves STATUSNUM to the last
      // position, so STATUSTXT lands directly after it.
      dt.Columns.Remove(OrigStatus.ColumnName);
      dt.Columns.Add(OrigStatus);
      dt.Columns.Add(statusTxtCol);
      // STATUSTXT cannot be mapped but is included in exports.
      DASchema.AccessColumnProperties(statusTxtCol).ExcludeFromMapping = true;
      DASchema.AccessColumnProperties(statusTxtCol).ExplicitelyExportable = true;

      // The MembershipGroups column follows the same pattern: it holds group names as text, is not
      // mapped, and is exported.
      DataColumn groups = new DataColumn(MembershipGroups);
      groups.DataType = typeof(string);
      groups.Caption = "Groups";
      dt.Columns.Add(groups);
      DASchema.AccessColumnProperties(groups).ExcludeFromMapping = true;
      DASchema.AccessColumnProperties(groups).ExplicitelyExportable = true;

      // NAME becomes the primary key, so opportunities are matched by name, the same way as
      // groups.
      DASchema.BuildPrimaryKey(new DataColumn[] { dt.Columns["NAME"] });

      return dt;
    }

    /// <summary>
    /// Builds the Users table by hand, since no descriptor list is used. Login and full name are
    /// always required; password, role and status are required only when inserting.
    /// </summary>
    DataTable AppendUsersTable()
    {
      // The final constructor argument is true only for USERLOGON.
      ManualDataField[] users = new ManualDataField[]
      {
        new ManualDataField("USERLOGON", "User Name", typeof(string), DASchema.ColumnRequiredStatus.Required,
                               true),
        new ManualDataField("PASSWORD", "Password", typeof(string), DASchema.ColumnRequiredStatus.RequiredIfInserting,
                               false),
        new ManualDataField("FULLNAME", "Contact Name", typeof(string), DASchema.ColumnRequiredStatus.Required,
                               false),
        new ManualDataField("ROLE", "Role", typeof(string), DASchema.ColumnRequiredStatus.RequiredIfInserting,
                               false),
        new ManualDataField("STATUS", "Status", typeof(string), DASchema.ColumnRequiredStatus.RequiredIfInserting,
                               false),
      };

      DataTable dt = new DataTable();
      dt.TableName = "Users";
      BuildManualTable(dt, users);

      List<string> colValues;
      colValues = new List<string>();
      // Status accepts the enum member names only. Unlike STATUSNUM, numeric forms are not added.
      foreach (Status val in Enum.GetValues(typeof(Status)))
        colValues.Add(val.ToString());
      DASchema.AccessColumnProperties(dt.Columns["STATUS"]).PossibleValues = colValues;

      colValues = new List<string>();
      // The role list is read from the open database each time the table is built, so it follows
      // whatever roles exist at that moment.
      foreach (Role role in ACTFM.Roles.GetRolesList())
        colValues.Add(role.Name);
      DASchema.AccessColumnProperties(dt.Columns["ROLE"]).PossibleValues = colValues;
      // AppendGUIDColumn runs last, so the GUID column comes after the manual user fields.
      AppendGUIDColumn(dt);

      return dt;
    }

    /// <summary>
    /// This is a special table, containing both history and activities
    /// </summary>
    DataTable AppendHistoryTable()
    {
      // HISTORY_TYPE must stay at index 0, because the code below fills history[0].PossibleValues.
      ManualDataField[] history = new ManualDataField[]
      {
        new ManualDataField("HISTORY_TYPE", "History Type (Result)", typeof(string), DASchema.ColumnRequiredStatus.Required,
                            false),
        new ManualDataField("REGARDING", "Regarding", typeof(string), DASchema.ColumnRequiredStatus.RequiredIfInserting,
                               false),
        new ManualDataField("DETAILS", "Details", typeof(string), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("START_TIME", "Start Time", typeof(DateTime), DASchema.ColumnRequiredStatus.Required,
                               false),
        new ManualDataField("END_TIME", "End Time", typeof(DateTime), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("ATTACHMENT_NAME", "Attachment Description", typeof(string), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("ATTACHMENT_FILENAME", "Attachment File Name", typeof(string), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("ATTACHMENT_SHORTCUT", "Attachment As Shortcut", typeof(bool), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("CREATEDATE", "Creation Date", typeof(DateTime), DASchema.ColumnRequiredStatus.Optional, false),
        new ManualDataField("EDITDATE", "Last Modified Date", typeof(DateTime), DASchema.ColumnRequiredStatus.Optional, false),
      };
      // History List
      history[0].PossibleValues = new List<string>();
      // Fetches the history types. The exact list depends on the two flags passed to the framework
      // call.
      HistoryType[] histTypes = ACTFM.Histories.GetHistoryTypes(true, false);
      // This stays empty unless a type with HistoryTypeId 8 passes the exclusion filter, and an
      // empty string is then stored as the default match.
      string defaultHistoryType = "";
      // History types with these exact names are dropped from the accepted values. They are the
      // erased-item records and library-attachment records.
      string[] DoNotImportHistoryTypes = new string[] { 
          "Call Erased",
          "Meeting Erased",
          "Personal Activity Erased",
          "Vacation Erased",
          "To-do Erased",
          "Erased",
          "Library Document Attached",
        };
      // Dumps the whole type list to the trace output so the available history types can be
      // inspected.
      Trace.WriteLine("History types:");
      Trace.WriteLine(ObjectDump.DumpDeep(histTypes));
      foreach (HistoryType histType in histTypes)
        if (! histType.Name.In(DoNotImportHistoryTypes))
        {
          // This Trace.WriteLine overload takes the activity type name as the category for the
          // message.
          Trace.WriteLine(histType.Name, histType.ActivityTypeName);
          history[0].PossibleValues.Add(histType.Name);
          if (histType.HistoryTypeId == 8)
            defaultHistoryType = histType.Name;
        }

      // Column order is relationship links first, then ACTIVITY_TYPE (for readers only), then the
      // manual fields, then the GUID.
      DataTable dt = new DataTable();
      dt.TableName = TableHistory;
      DataColumn actType;

      // Link records to the appropriate people & companies
      AddMajorRelationships(dt, RelationshipType.Optional, RelationshipType.NotRequired, RelationshipType.NotRequired, 
                            RelationshipType.NotRequired, RelationshipType.NotRequired, true);

      // ACTIVITY_TYPE is added only when the connection is not a writer, so history written to the
      // database has no activity type column. The column is untyped, so it holds strings.
      if (! IsWriter)
      {
        actType = dt.Columns.Add("ACTIVITY_TYPE");
        actType.Caption = "Activity Type (History)";
      }
      BuildManualTable(dt, history);

      AppendGUIDColumn(dt);

      // DETAILS is marked as memo text and ATTACHMENT_FILENAME as a file path. REGARDING is
      // limited to 255 characters.
      DASchema.AccessColumnProperties(dt.Columns["DETAILS"]).Usage = DASchema.ColumnBusinessUsage.Memo;
      DASchema.AccessColumnProperties(dt.Columns["ATTACHMENT_FILENAME"]).Usage = DASchema.ColumnBusinessUsage.Path;
      DASchema.AccessColumnProperties(dt.Columns["REGARDING"]).FieldSize = 255;
      // When imported values are matched against the history type list, this name is the one used
      // by default.
      DASchema.AccessColumnProperties(dt.Columns["HISTORY_TYPE"]).DefaultPossibleValueMatch = defaultHistoryType;

      // CREATEDATE and EDITDATE are exported but never mapped, which keeps the record timestamps
      // read-only.
      DASchema.AccessColumnProperties(dt.Columns["CREATEDATE"]).ExcludeFromMapping = true;
      DASchema.ColumnProperties cpCreationDate = DASchema.AccessColumnProperties(dt.Columns["CREATEDATE"]);
      cpCreationDate.ExplicitelyExportable = true;
      cpCreationDate.ExcludeFromMapping = true;
      DASchema.ColumnProperties cpLastUpdate = DASchema.AccessColumnProperties(dt.Columns["EDITDATE"]);
      cpLastUpdate.ExplicitelyExportable = true;
      cpLastUpdate.ExcludeFromMapping = true;
      return dt;
    }

    /// <summary>
    /// This is a special table, containing both history and activities
    /// </summary>
    DataTable AppendActivityTable()
    {
      // The PossibleValues code below refers to these entries by position: 0 is ACTIVITY_TYPE, 17
      // is PRIORITY and 19 is SOURCENUM. Inserting or removing an entry earlier in the array
      // therefore changes which column receives those lists.
      ManualDataField[] activities = new ManualDataField[]
      {
        new ManualDataField("ACTIVITY_TYPE", "Activity Type", typeof(string), DASchema.ColumnRequiredStatus.Required,
                               false),
        new ManualDataField("REGARDING", "Regarding", typeof(string), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("DETAILS", "Details", typeof(string), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("START_TIME", "Start Time", typeof(DateTime), DASchema.ColumnRequiredStatus.Required,
                               false),
        new ManualDataField("END_TIME", "End Time", typeof(DateTime), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("RECUR_PERIOD", "Recur Period", typeof(string), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("RECUR_START_TIME", "Recur Start Time", typeof(DateTime), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("RECUR_END_TIME", "Recur End Time", typeof(DateTime), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("EXTERNALID", "External Id", typeof(string), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("ISALARMED", "Is Alarmed", typeof(bool), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("ISCLEARED", "Is Cleared / Create history", typeof(bool), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("ISCOMPLETE", "Is Complete", typeof(bool), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("ISEVENT", "Event", typeof(bool), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("ISPRIVATE", "Private", typeof(bool), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("ISTIMELESS", "Timeless", typeof(bool), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("USEBANNER", "Use All Day Banner", typeof(bool), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("LEADMINUTES", "Lead Minutes", typeof(int), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("PRIORITY", "Priority", typeof(string), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("BANNERCOLOR", "Banner Color", typeof(string), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("SOURCENUM", "Source ID", typeof(string), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("LOCATION", "Location", typeof(string), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("ATTACHMENT_NAME", "Attachment Description", typeof(string), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("ATTACHMENT_FILENAME", "Attachment File Name", typeof(string), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("ATTACHMENT_SHORTCUT", "Attachment As Shortcut", typeof(bool), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("CREATEDATE", "Creation Date", typeof(DateTime), DASchema.ColumnRequiredStatus.Optional, false),
        new ManualDataField("EDITDATE", "Last Modified Date", typeof(DateTime), DASchema.ColumnRequiredStatus.Optional, false),
      };

      // activity types
      activities[0].PossibleValues = new List<string>();
      // Every activity type the framework returns is accepted. Unlike history types, none are
      // filtered out.
      ActivityType[] actTypes = ACTFM.Activities.GetActivityTypes(true);
      Trace.WriteLine("Activity types:");
      Trace.WriteLine(ObjectDump.DumpDeep(actTypes));
      string defaultActivityType = "";
      foreach (ActivityType actType in actTypes)
      {
        activities[0].PossibleValues.Add(actType.Name);
        // The type with ActivityTypeId 2 becomes the default match. If no such type exists, the
        // default stays an empty string.
        if (actType.ActivityTypeId == 2)
          defaultActivityType = actType.Name;
      }
      // PRIORITY (index 17) accepts the priority names read from the database.
      activities[17].PossibleValues = new List<string>();
      ActivityPriority[] actPriorities = ACTFM.Activities.GetActivityPriorities(false);
      foreach (ActivityPriority actPrio in actPriorities)
      {
        activities[17].PossibleValues.Add(actPrio.Name);
      }
      // SOURCENUM (index 19) accepts the ActivityRecordSource member names, even though the column
      // is typed as string.
      activities[19].PossibleValues = new List<string>();
      foreach (ActivityRecordSource ars in Enum.GetValues(typeof(ActivityRecordSource)))
      {
        activities[19].PossibleValues.Add(ars.ToString());
      }

      DataTable dt = new DataTable();
      dt.TableName = "Activities";

      // Link records to the appropriate people & companies
      AddMajorRelationships(dt, RelationshipType.Optional, RelationshipType.NotRequired, RelationshipType.NotRequired, 
                            RelationshipType.NotRequired, RelationshipType.NotRequired, true);

      // The relationship columns come first, the activity fields after them, and the GUID column
      // last, the same order as in the history table.
      BuildManualTable(dt, activities);
      AppendGUIDColumn(dt);

      DASchema.AccessColumnProperties(dt.Columns["DETAILS"]).Usage = DASchema.ColumnBusinessUsage.Memo;
      DASchema.AccessColumnProperties(dt.Columns["ATTACHMENT_FILENAME"]).Usage = DASchema.ColumnBusinessUsage.Path;
      DASchema.AccessColumnProperties(dt.Columns["REGARDING"]).FieldSize = 255;
      DASchema.AccessColumnProperties(dt.Columns["ACTIVITY_TYPE"]).DefaultPossibleValueMatch = defaultActivityType;

      // The recurrence columns and the two timestamps are exported but cannot be mapped.
      // Recurrence data can therefore be read out but not set through mapping.
      DASchema.ColumnProperties cpRecurPeriod = DASchema.AccessColumnProperties(dt.Columns["RECUR_PERIOD"]);
      DASchema.ColumnProperties cpRecurStart = DASchema.AccessColumnProperties(dt.Columns["RECUR_START_TIME"]);
      DASchema.ColumnProperties cpRecurEnd   = DASchema.AccessColumnProperties(dt.Columns["RECUR_END_TIME"]);
      DASchema.ColumnProperties cpCreationDate = DASchema.AccessColumnProperties(dt.Columns["CREATEDATE"]);
      DASchema.ColumnProperties cpLastUpdate = DASchema.AccessColumnProperties(dt.Columns["EDITDATE"]);

      cpRecurPeriod.ExplicitelyExportable = true;
      cpRecurPeriod.ExcludeFromMapping = true;
      cpRecurStart.ExplicitelyExportable = true;
      cpRecurStart.ExcludeFromMapping = true;
      cpRecurEnd.ExplicitelyExportable = true;
      cpRecurEnd.ExcludeFromMapping = true;
      cpCreationDate.ExplicitelyExportable = true;
      cpCreationDate.ExcludeFromMapping = true;
      cpLastUpdate.ExplicitelyExportable = true;
      cpLastUpdate.ExcludeFromMapping = true;

      return dt;
    }

    /// <summary>
    /// Builds the Notes table. The note text is the only required field, and its caption reads
    /// "Regarding".
    /// </summary>
    DataTable AppendNotesTable()
    {
      ManualDataField[] notes = new ManualDataField[]
      {
        new ManualDataField("NOTE_TEXT", "Regarding", typeof(string), DASchema.ColumnRequiredStatus.Required,
                               false),
        new ManualDataField("NOTE_TIME", "Note Time", typeof(DateTime), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("ATTACHMENT_NAME", "Attachment Description", typeof(string), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("ATTACHMENT_FILENAME", "Attachment File Name", typeof(string), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("ATTACHMENT_SHORTCUT", "Attachment As Shortcut", typeof(bool), DASchema.ColumnRequiredStatus.Optional,
                               false),
        new ManualDataField("CREATEDATE", "Creation Date", typeof(DateTime), DASchema.ColumnRequiredStatus.Optional, false),
        new ManualDataField("EDITDATE", "Last Modified Date", typeof(DateTime), DASchema.ColumnRequiredStatus.Optional, false),
      };

      DataTable dt = new DataTable();
      dt.TableName = "Notes";

      // Link records to the appropriate people & companies
      AddMajorRelationships(dt, RelationshipType.Optional, RelationshipType.NotRequired, RelationshipType.NotRequired,
                            RelationshipType.NotRequired, RelationshipType.NotRequired, true);
      // BuildManualTable is called after AddMajorRelationships, so the link columns come before
      // the note fields.
      BuildManualTable(dt, notes);
      AppendGUIDColumn(dt);

      // NOTE_TEXT is marked as memo text, so it is not limited like REGARDING is in histories and
      // activities.
      DASchema.AccessColumnProperties(dt.Columns["NOTE_TEXT"]).Usage = DASchema.ColumnBusinessUsage.Memo;
      DASchema.AccessColumnProperties(dt.Columns["ATTACHMENT_FILENAME"]).Usage = DASchema.ColumnBusinessUsage.Path;

      DASchema.ColumnProperties cpCreationDate = DASchema.AccessColumnProperties(dt.Columns["CREATEDATE"]);
      DASchema.ColumnProperties cpLastUpdate = DASchema.AccessColumnProperties(dt.Columns["EDITDATE"]);
      cpCreationDate.ExplicitelyExportable = true;
      cpCreationDate.ExcludeFromMapping = true;
      cpLastUpdate.ExplicitelyExportable = true;
      cpLastUpdate.ExcludeFromMapping = true;
      return dt;
    }

    /// <summary>
    /// Builds a table of GUIDs for records to delete under the given name. Its only column is the
    /// GUID column returned by AppendGUIDColumn.
    /// </summary>
    DataTable AppendDeleteEntriesTable(string tableName)
    {
      DataTable dt = new DataTable();
      dt.TableName = tableName;
      // Add-only mode means rows in this table are only ever appended.
      DASchema.AccessTableProperties(dt).AddOnlyMode = true;
      DataColumn col = AppendGUIDColumn(dt);
      DASchema.ColumnProperties cp = DASchema.AccessColumnProperties(col);
      // The GUID can be mapped but is left out of matching and export, so it only identifies which
      // records to remove.
      cp.ExcludeFromMapping = false;
      cp.ExcludeFromMatching = true;
      cp.ExplicitelyExportable = false;
      return dt;
    }

    /// <summary>
    /// Field order for Products. Name, item number, cost and price are listed first.
    /// </summary>
    void InitProductsSchema(DataTable dt, Act.Framework.ComponentModel.DBFieldDescriptor[] objDescriptors)
    {
      string[] fieldNames = new string[] {
        "NAME",
        "ITEMNUMBER",
        "COST",
        "PRICE",
      };

      InitPreorderedSchema(dt, objDescriptors, fieldNames);
    }

    DataTable AppendProductsTable()
    {
      // The second argument here is a literal string, while Groups and Opportunities pass a named
      // descriptor set.
      DataTable dt = AppendTable("Products", "GetFieldDescriptors", "Products");

      // exclude unneeded columns from mapping
      string[] cols2Delete = {
        "CREATEDATE","EDITDATE"
      };
      foreach (string id in cols2Delete)
      {
        DASchema.AccessColumnProperties(dt.Columns[id]).ExcludeFromMapping = true;
      }

      // TYPE cannot be mapped, and neither can the two timestamps.
      DASchema.AccessColumnProperties(dt.Columns["TYPE"]).ExcludeFromMapping = true;
      // Products are keyed by ITEMNUMBER, not by NAME, so two products may share a name but not an
      // item number.
      DASchema.BuildPrimaryKey(new DataColumn[] { dt.Columns["ITEMNUMBER"] });

      return dt;
    }

    /// <summary>
    /// Field order for opportunity products: name, item code, unit cost and unit price.
    /// </summary>
    void InitOppProductsSchema(DataTable dt, Act.Framework.ComponentModel.DBFieldDescriptor[] objDescriptors)
    {
      string[] fieldNames = new string[] {
        "NAME",
        "ITEMCODE",
        "UNITCOST",
        "UNITPRICE",
      };

      InitPreorderedSchema(dt, objDescriptors, fieldNames);
    }

    /// <summary>
    /// Builds the opportunity-product table. Its columns are the relationship links, then three
    /// ways to point at a product, then the sorted descriptor fields.
    /// </summary>
    DataTable AppendOppProductsTable()
    {
      DBFieldDescriptor[] fields = ACTFM.Products.OpportunityProductManager.GetFieldDescriptors();

      // The descriptors are sorted with FieldComparer before any column is created, so column
      // order follows that comparer.
      Array.Sort(fields, new FieldComparer());

      DataTable dt = new DataTable(TableOppProducts);

      // Only the third relationship kind is enabled (Optional). Every other kind is NotNeeded.
      AddMajorRelationships(dt, RelationshipType.NotNeeded, RelationshipType.NotNeeded, 
                            RelationshipType.Optional, RelationshipType.NotNeeded,
                            RelationshipType.NotNeeded, false);
      // Each of the three product link columns is required when inserting and is
      // application-specific. A row can name its product by name, by item number, or by GUID.
      DataColumn LinkColumProduct_Name_Col = dt.Columns.Add(LinkColumnProduct_Name);
      LinkColumProduct_Name_Col.Caption = "Link To: Products by Name";
      DASchema.AccessColumnProperties(LinkColumProduct_Name_Col).RequiredStatus = DASchema.ColumnRequiredStatus.RequiredIfInserting;
      DASchema.MarkAsApplicationSpecific(LinkColumProduct_Name_Col);
      DataColumn LinkColumProduct_Item_Col = dt.Columns.Add(LinkColumnProduct_Item);
      LinkColumProduct_Item_Col.Caption = "Link To: Products by Item Number";
      DASchema.AccessColumnProperties(LinkColumProduct_Item_Col).RequiredStatus = DASchema.ColumnRequiredStatus.RequiredIfInserting;
      DASchema.MarkAsApplicationSpecific(LinkColumProduct_Item_Col);
      DataColumn LinkColumProduct_Guid_Col = dt.Columns.Add(LinkColumnProduct_GUID);
      LinkColumProduct_Guid_Col.Caption = "Link To: Products by Act! GUID";
      DASchema.MarkAsApplicationSpecific(LinkColumProduct_Guid_Col);
      DASchema.AccessColumnProperties(LinkColumProduct_Guid_Col).RequiredStatus = DASchema.ColumnRequiredStatus.RequiredIfInserting;

      // This AppendTable overload adds the descriptor columns to the existing table, after the
      // link columns.
      AppendTable(dt, fields, TableOppProducts);

      // Rows are only appended. The entity id, the name, the item code and the derived amounts are
      // hidden from mapping, and the product is chosen through the link columns instead.
      DASchema.AccessTableProperties(dt).AddOnlyMode = true;
      DASchema.AccessColumnProperties(dt.Columns[constACTEntityIDField]).ExcludeFromMapping = true;
      DASchema.AccessColumnProperties(dt.Columns["NAME"]).ExcludeFromMapping = true;
      DASchema.AccessColumnProperties(dt.Columns["ITEMCODE"]).ExcludeFromMapping = true;
      DASchema.AccessColumnProperties(dt.Columns["EXTENDEDAMT"]).ExcludeFromMapping = true;
      DASchema.AccessColumnProperties(dt.Columns["DISCOUNTPRICE"]).ExcludeFromMapping = true;

      // Creation and last update fields are excluded from mapping
      DataColumn col;
      // The timestamps are excluded from mapping but, unlike in the history and notes tables, they
      // are not marked exportable.
      col = dt.Columns["CREATEDATE"];
      DASchema.AccessColumnProperties(col).ExcludeFromMapping = true;
      col = dt.Columns["EDITDATE"];
      DASchema.AccessColumnProperties(col).ExcludeFromMapping = true;

      return dt;
    }

    /// <summary>
    /// Joins the prefix and the sub-entity name with a single space. TableName2SubEntity relies on
    /// that one-character separator.
    /// </summary>
    string SubEntityToTableName(string strSubEntity)
    {
      return $"{CustomTablePrefix} {strSubEntity}";
    }

    string TableName2SubEntity(string strTable)
    {
      // Skips the prefix plus one character for the space. For example, with a 6-character prefix
      // the sub-entity name starts at index 7.
      return strTable.SafeSubstring(CustomTablePrefix.Length+1);
    }

    bool IsCustomTableName(string strTable)
    {
      // Only the prefix is checked. This overload of StartsWith uses the current culture's
      // comparison rules.
      return strTable.StartsWith(CustomTablePrefix);
    }

    /// <summary>
    /// Builds a table for one custom sub-entity. The table name is the prefixed form from
    /// SubEntityToTableName, so IsCustomTableName recognises it.
    /// </summary>
    DataTable AppendCustomTable(CustomEntityDescriptor ct)
    {
      DataTable dt = new DataTable(SubEntityToTableName(ct.Name));

      // The field descriptors come from the sub-entity manager and are sorted by FieldComparer,
      // then each one becomes a column through AddColumn.
      CustomEntityFieldDescriptor[] Fields = ACTFM.CustomEntities.GetSubEntityManager<CustomSubEntity>(ct).GetCustomEntityFieldDescriptors();
      Array.Sort(Fields, new FieldComparer());
      foreach (CustomEntityFieldDescriptor field in Fields)
        AddColumn(dt, field);

      // Link records to the appropriate entities
      AddMajorRelationships(dt, RelationshipType.Optional, RelationshipType.Optional, RelationshipType.Optional,
                            RelationshipType.Optional, RelationshipType.Optional, true);

      // Get proper PK
      AppendGUIDColumn(dt);
      return dt;
    }

    #endregion
  }
}
