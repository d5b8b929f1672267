/*
 * Pushes pending changes from DataTables into the Act framework. Custom sub-entities, secondary
 * contacts and users are created, updated or deleted according to each row's state. History and
 * note deletions are resolved by matching row IDs against records read back from Act. Each writer
 * walks its rows and maps column values onto the entity through UpdateEntity's descriptor loop,
 * then commits the entity. A per-row exception is logged without stopping the loop, and
 * _WriteTracker is called after each counted row, ending the loop early when it returns false.
 * Users are cached by the connection, so the user writer resets that cache first and keeps it in
 * step as users are added or deleted.
 */
using Act.Framework;
using Act.Framework.Companies;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.CustomEntities;
using Act.Framework.MutableEntities;
using Act.Framework.Notes;
using Act.Framework.Roles;
using Act.Framework.SupplementalFiles;
using Act.Framework.Users;
using Act.Shared.Collections;
using DaltaLio.DL.DataAccess;
using EVRIVIK.Common;
using EVRIVIK.DataAccess;
using static EVRIVIK.Reflection.EnumElement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Reflection;
using OM = DaltaLio.Support;
using OD = DaltaLio.DL.DataAccess;

namespace DaltaLio.DL.ACT.DataAccess
{
    public partial class ACTConnection : DAConnection
    {
        #region COMMON WRITE
        // Category: comment name={COMMON WRITE}
        
        private class ACTOMField
        {
            // Category: ACTOM WRITE variables

            public const string ACTOMIDFieldAlias = "DALTALIOID";
            public string FullFieldName;
            public string TableName;
            public string ColumnName;
            /// <summary>
            /// GetValue reads through this descriptor; if it is null or the read fails, GetValue
            /// yields an empty string.
            /// </summary>
            public MutableEntityFieldDescriptor FieldDescriptor;

            /// <summary>
            /// Returns the field's value on the given entity as text via AssistedObjectValue. Any
            /// exception during reading or conversion is swallowed and turns into an empty string,
            /// so a blank result can mean either an empty value or a failed read.
            /// </summary>
            public string GetValue(object entity)
            {
                try
                {
                    return AssistedValueExtenders.AssistedObjectValue(FieldDescriptor.GetValue(entity)).TextValue;
                }
                catch
                {
                    return "";
                }
            }

            // Category: end variables
        }

        // Category: COMMON WRITE methods

        delegate void PopulateEntityHandler(object entity, DataRow dr, List<string> columns);


        // Category: end methods
        #endregion

        #region WRITE CUSTOM TABLE
        // Category: comment name={Write Custom Table}

        private void WriteCustomTable(DataTable dt, List<string> columns)
        {
            // The table name is mapped to a custom sub-entity. Its descriptor supplies the parent
            // types the entity may link to, and its manager creates, loads and deletes the
            // entities below.
            var cesd = ACTFM.CustomEntities.GetCustomEntityDescriptor(TableName2SubEntity(dt.TableName));
            var manager = ACTFM.CustomEntities.GetSubEntityManager<CustomSubEntity>(cesd);

            // The state filter keeps only rows with pending inserts, deletes and edits. For
            // deleted rows the view exposes their original values, which is why the entity ID is
            // read through the view row rather than the DataRow.
            var dv = new DataView(dt, "", "", DataViewRowState.Added | DataViewRowState.Deleted | DataViewRowState.ModifiedCurrent);
            int nMisses = 0;
            // Field descriptors are fetched once and reused for every row.
            var ACTDescriptors = manager.GetCustomEntityFieldDescriptors();
            foreach (DataRowView drvItem in dv)
            {
                try
                {
                    var drItem = drvItem.Row;
                    DataRowAssistant item = drItem;
                    DataRowAssistant itemProxy = drvItem;
                    if (drItem.RowState == DataRowState.Unchanged)
                        continue;
                    CustomSubEntity ACTentity = null;
                    if (drItem.RowState == DataRowState.Added)
                    {
                        ACTentity = manager.CreateCustomEntity();
                    }
                    else if (drItem.RowState == DataRowState.Modified || drItem.RowState == DataRowState.Deleted)
                    {
                        // Existing rows carry the Act entity ID as a string in the
                        // constACTEntityIDField column; it is converted to a Guid and used to load
                        // the matching custom entity.
                        var nACTEntityID = (Guid)GuidValue.Get((string)((ValueCollectionAssistant)itemProxy)[constACTEntityIDField]);
                        ACTentity = manager.GetCustomEntitiesByID(null, new Guid[] { nACTEntityID })[0];
                        if (drItem.RowState == DataRowState.Deleted)
                        {
                            // Deleted entities are removed at once and the row ends via continue,
                            // which also bypasses the nMisses count and the tracker call below.
                            manager.DeleteCustomEntity(ACTentity);
                            continue;
                        }
                    }
                    var dr = drItem;
                    var cols = columns;
                    var e = ACTentity;
                    DBFieldDescriptor[] fds = ACTDescriptors;
                    // Copies every requested, writable column onto the new or loaded entity before
                    // links are set; nothing is saved until Update at the end of the row.
                    UpdateEntity(dr, cols, e, fds);
                    if (drItem.RowState != DataRowState.Deleted)
                    {
                        // First look for any contact, group, company or opportunity link defined in the connection
                        bool bSetToDefault = false;
                        // ParentEntity is a flag set, so each link kind is tried only if this
                        // custom entity type accepts that parent. Any non-empty lookup marks the
                        // row as linked.
                        if ((cesd.ParentEntity & MutableEntityTypes.Contact) == MutableEntityTypes.Contact)
                        {
                            var contacts = LookupContacts(item);
                            if (contacts != null && contacts.Count > 0)
                            {
                                bSetToDefault = true;
                                foreach (var contact in contacts)
                                    ACTentity.SetContacts(ACTFM.Contacts.GetContactAsContactList(contact));
                            }
                        }

                        if ((cesd.ParentEntity & MutableEntityTypes.Company) == MutableEntityTypes.Company)
                        {
                            var companies = LookupCompanies(item);
                            if (companies != null && companies.Count > 0)
                            {
                                bSetToDefault = true;
                                foreach (var company in companies)
                                    ACTentity.SetCompanies(ACTFM.Companies.GetCompanyAsCompanyList(company));
                            }
                        }

                        if ((cesd.ParentEntity & MutableEntityTypes.Group) == MutableEntityTypes.Group)
                        {
                            var groups = LookupGroups(item);
                            if (groups != null && groups.Count > 0)
                            {
                                bSetToDefault = true;
                                foreach (var group in groups)
                                    ACTentity.SetGroups(ACTFM.Groups.GetGroupAsGroupList(group));
                            }
                        }

                        if ((cesd.ParentEntity & MutableEntityTypes.Opportunity) == MutableEntityTypes.Opportunity)
                        {
                            var opportunities = LookupOpportunities(item);
                            if (opportunities != null && opportunities.Count > 0)
                            {
                                bSetToDefault = true;
                                foreach (var opportunity in opportunities)
                                    ACTentity.SetOpportunities(ACTFM.Opportunities.GetOpportunityAsOpportunityList(opportunity));
                            }
                        }

                        // Only when none of the lookups found anything and the type accepts
                        // contacts is the entity attached to the logged-in user's own contact
                        // record.
                        if (!bSetToDefault && (cesd.ParentEntity & MutableEntityTypes.Contact) == MutableEntityTypes.Contact)
                        {
                            // None defined.  Sets the entity to the logged user.
                            var myself = ACTFM.Contacts.GetMyRecord();
                            ACTentity.SetContacts(ACTFM.Contacts.GetContactAsContactList(myself));
                        }
                    }
                    // Commits the new or edited entity. An exception here or in any step above is
                    // logged and the loop continues with the next row.
                    ACTentity.Update();
                }
                catch (Exception ex)
                {
                    OM.Instrumentation.Exception(ex, "");
                }
                // Counts each row that reached this point, including rows whose write failed. When
                // _WriteTracker returns false for the running count, the remaining rows are
                // abandoned.
                nMisses++;
                if (!_WriteTracker(dt, nMisses))
                    break;
            }
        }

        // Category: end methods
        #endregion

        #region WRITE ACT SECCONTACTS
        // Category: comment name={Write Act SecContacts}

        private void WriteSecContacts(DataTable dt, List<string> columns)
        {
            int nMisses = 0;
            // Descriptors for the Contacts table are fetched once and reused for every row.
            var ACTDescriptors = GetFields("Contacts", ACTDescriptorsContacts);
            // Unlike the other writers, every row in the table is processed regardless of
            // RowState. Each row creates a new secondary contact; none is updated or deleted.
            foreach (DataRow drItem in dt.Rows)
            {
                try
                {
                    DataRowAssistant item = drItem;
                    Contact parentContact = null;
                    // The parent is the first contact the row's lookup finds; with no match the
                    // secondary contact is filed under the logged-in user's own record.
                    var parentContacts = LookupContacts(item);
                    if (parentContacts != null && parentContacts.Count > 0)
                        parentContact = parentContacts[0];
                    if (parentContact == null)
                        parentContact = ACTFM.Contacts.GetMyRecord();
                    // AddNew on the parent's secondary-contact list creates the new contact under
                    // that parent. It is saved by Update below, after its fields are filled.
                    Contact ACTentity = (Contact)((IBindingList)ACTFM.Contacts.GetSecondaryContacts(null, parentContact)).AddNew();
                    // If the row resolves to a user, that user becomes the record manager;
                    // otherwise no record manager is set here.
                    User el = GetUser(item);
                    if (el != null)
                        ACTentity.SetRecordManager(el);
                    UpdateEntity(drItem, columns, ACTentity, ACTDescriptors);
                    ACTentity.Update();
                }
                catch (Exception ex)
                {
                    OM.Instrumentation.Exception(ex, "");
                }
                nMisses++;
                if (!_WriteTracker(dt, nMisses))
                    break;
            }
        }

        // Category: end methods
        #endregion

        #region WRITE ACT USERS
        // Category: comment name={Write Act Users}

        private void WriteUsers(DataTable dt, List<string> columns)
        {
            // Ensure the cache is re-read
            ResetUsersCache();

            // Counts the rows passed to _WriteTracker. Deleted rows and rows whose user is not
            // found leave via continue and are not counted.
            int nSequence = 0;
            var dv = new DataView(dt, "", "", DataViewRowState.Added | DataViewRowState.Deleted | DataViewRowState.ModifiedCurrent);
            foreach (DataRowView drvItem in dv)
            {
                try
                {
                    var drItem = drvItem.Row;
                    DataRowAssistant item = drItem;
                    DataRowAssistant itemProxy = drvItem;
                    if (drItem.RowState == DataRowState.Unchanged)
                        continue;
                    User user = null;
                    if (drItem.RowState == DataRowState.Modified || drItem.RowState == DataRowState.Deleted)
                    {
                        // The ID is read as for custom tables: the row view supplies the Guid
                        // string even for deleted rows. A user that can't be found is skipped
                        // without error.
                        var nUserID = (Guid)GuidValue.Get((string)((ValueCollectionAssistant)itemProxy)[constACTEntityIDField]);
                        var u = GetUser(nUserID);
                        if (u == null)
                            continue;	// Already deleted or not existing
                        user = u;
                        if (user == null)
                            continue;
                        if (drItem.RowState == DataRowState.Deleted)
                        {
                            // The user is dropped from the cache before its records are deleted.
                            UncacheUser(user);
                            ACTFM.Users.DeleteUsersRecords(user);
                            continue;
                        }
                    }

                    var role = (Role)null;
                    // Role is matched by exact, case-sensitive comparison after trimming both
                    // names, and a blank or unmatched ROLE falls back to the standard role.
                    // Example: ' Manager ' matches a role named 'Manager', but 'manager' does not.
                    if (!((ValueCollectionAssistant)item)["ROLE"].IsBlank)
                    {
                        var roles = ACTFM.Roles.GetRolesList();
                        foreach (var r in roles)
                            if (r.Name.Trim() == ((ValueCollectionAssistant)item)["ROLE"].TextValue.Trim())
                            {
                                role = r;
                                break;
                            }
                    }
                    if (role == null)
                    {
                        role = ACTFM.Roles.Role_Standard;
                    }
                    // STATUS is converted with ToEnum, then overridden with default(Status) when
                    // blank. The value is used only when creating a user; the edit branch does not
                    // change status.
                    var status = ((ValueCollectionAssistant)item)["STATUS"].ToEnum<Status>();

                    if (((ValueCollectionAssistant)item)["STATUS"].IsBlank)
                        status = default(Status);

                    // FULLNAME is parsed into a ContactName, and its FullName feeds the display
                    // name on edit and the new user on create.
                    var fullname = new ContactName((string)((ValueCollectionAssistant)item)["FULLNAME"]);
                    if (drItem.RowState == DataRowState.Modified)
                    {
                        user.UserLogOn = (string)((ValueCollectionAssistant)item)["USERLOGON"];
                        user.Role = role;
                        user.DisplayName = fullname.FullName;
                        // A blank PASSWORD leaves the existing password as it is.
                        if (!((ValueCollectionAssistant)item)["PASSWORD"].IsBlank)
                            ACTFM.Users.ModifyUserPassword(user, (string)((ValueCollectionAssistant)item)["PASSWORD"]);
                        // The user's linked contact is reloaded by ID so its full name matches the
                        // new display name, then saved.
                        var contact = ACTFM.Contacts.GetContactsByID(null, new Guid[] { user.Contact.ID })[0];
                        contact.FullName = fullname.FullName;
                        contact.Update();
                    }
                    if (drItem.RowState == DataRowState.Added)
                    {
                        // New users get logon, password, role, parsed name and status from the
                        // row. A non-null result is added to the user cache so later lookups in
                        // this run find it.
                        user = ACTFM.Users.CreateUser((string)((ValueCollectionAssistant)item)["USERLOGON"], (string)((ValueCollectionAssistant)item)["PASSWORD"], role, fullname, status, false, false);
                        if (user != null)
                            CacheUser(user);
                    }
                }
                catch (Exception ex)
                {
                    OM.Instrumentation.Exception(ex, "");
                }
                nSequence++;
                if (!_WriteTracker(dt, nSequence))
                    break;
            }
        }

        #endregion

        #region COMMON WRITE
        // Method: UpdateEntity [array] => Method.UpdateEntity
        private void UpdateEntity(DataRow dr, List<string> columns, object entity, DBFieldDescriptor[] fields)
        {
            // Copies row values onto entity through its field descriptors. A field is written only
            // when its column is in the requested list, exists in the row's table and is not
            // read-only. A null entity writes nothing.
            DataRowAssistant item = dr;
            string strColumnName = "";
            if (entity != null)
            {
                foreach (var fd in fields)
                {
                    strColumnName = fd.ColumnName;
                    if (columns.Contains(strColumnName) && dr.Table.Columns.Contains(strColumnName))
                    {
                        var val = ((ValueCollectionAssistant)item)[strColumnName] as DataRowValue;
                        var column = val.Column;
                        var props = DASchema.AccessColumnProperties(column);
                        if (!props.IsReadOnly)
                        {
                            object input = ((ValueAssistant)val).Value;

                            // Blank values are mapped to what the column accepts. For null,
                            // non-string columns get null, and a string column that forbids null
                            // gets an empty string, or is skipped if empty text is also forbidden.
                            // For a blank value that is not null, if empty text is forbidden, null
                            // is used when allowed, otherwise the field is skipped.
                            if (((ValueAssistant)val).IsBlank)
                            {
                                if (((ValueAssistant)val).IsNull)
                                {
                                    if (!column.DataType.Equals(typeof(string)))
                                        input = null;
                                    else if (!props.IsNullAllowed)
                                    {
                                        if (!props.IsZeroLengthTextAllowed)
                                            continue;
                                        input = "";
                                    }
                                }
                                else
                                {
                                    if (!props.IsZeroLengthTextAllowed)
                                    {
                                        if (!props.IsNullAllowed)
                                            continue;
                                        input = null;
                                    }
                                }
                            }
                            else if (column.DataType.Equals(typeof(string)) && props.FieldSize > 0)
                                input = input.ToString().SafeSubstring(0, props.FieldSize);
                            // Non-blank strings have already been cut to FieldSize characters when
                            // FieldSize is positive, e.g. 'Hello world' with FieldSize 5 becomes
                            // 'Hello'. A failing SetValue is logged with the column name and the
                            // loop moves on to the next field.
                            try
                            {
                                fd.SetValue(entity, input);
                            }
                            catch (Exception ex)
                            {
                                string strMessage = string.Format("Field {0} failed to be set", fd.ColumnName);
                                OM.Instrumentation.Exception(ex, strMessage);
                            }
                        }
                    }
                }
            }
        }

        // Category: end methods
        #endregion

        #region WRITIE DELETE HISTORIES
        // Category: comment name={Write "Delete" Histories}

        private void WriteDeleteHistories(DataTable dt, List<string> columns)
        {
            // Rows marked Added in this table are deletion requests. _ToDelete matches their IDs
            // against histories read back through ReadHistory, and all matches are deleted in one
            // call.
            var toDelete = _ToDelete<Act.Framework.Histories.HistoryList, Act.Framework.Histories.History>(dt, ReadHistory, "ID");
            ACTFM.Histories.DeleteHistories(toDelete.ToArray());
        }
        #endregion

        #region WRITIE DELETE NOTES
        // Category: comment name={Write "Delete" Notes}

        private void WriteDeleteNotes(DataTable dt, List<string> columns)
        {
            // Same pattern for notes, read through ReadNotes and matched on their ID property.
            var toDelete = _ToDelete<Act.Framework.Notes.NoteList, Act.Framework.Notes.Note>(dt, ReadNotes, "ID");
            ACTFM.Notes.DeleteNotes(toDelete.ToArray());
        }
        #endregion

        #region COMMON WRITE
        /// <summary>
        /// Collects the Act objects whose Guid, read by reflection from the property named propID,
        /// equals the constACTEntityIDField value of some Added row. The reading method is called
        /// with a null table and null columns plus the callback, and each list it hands back is
        /// scanned for matches. Rows with duplicate IDs share one dictionary entry, and no matches
        /// gives an empty list.
        /// </summary>
        List<TObject> _ToDelete<TCollection, TObject>(DataTable dt, Action<DataTable, List<string>, Action<DataTable, List<string>, TCollection, object>> readingMethod, string propID)
            where TCollection : DataList
        {
            var dv = new DataView(dt, "", "", DataViewRowState.Added);
            var dictRequestedGUIDs = new Dictionary<Guid, List<DataRow>>();
            foreach (DataRowView drv in dv)
            {
                var dr = drv.Row;
                // The ID column value is cast directly to Guid here.
                var nMergeRecordGUID = (Guid)((ValueCollectionAssistant)(DataRowAssistant)dr)[constACTEntityIDField];

                List<DataRow> lstDR = null;
                if (!dictRequestedGUIDs.TryGetValue(nMergeRecordGUID, out lstDR))
                {
                    lstDR = new List<DataRow>();
                    dictRequestedGUIDs.Add(nMergeRecordGUID, lstDR);
                }
                lstDR.Add(dr);
            }
            var lstToDelete = new List<TObject>();
            var readAction = new Action<DataTable, List<string>, TCollection, object>((table, cols, list, obj) =>
            {
                foreach (TObject item in list)
                {
                    var nGUID = (Guid)typeof(TObject).GetProperty(propID).GetValue(item, null);
                    if (dictRequestedGUIDs.ContainsKey(nGUID))
                        lstToDelete.Add(item);
                }
            });
            readingMethod(null, null, readAction);
            return lstToDelete;
        }

        /// <summary>
        /// Builds an attachment from a file path and returns null for an empty path, a missing file
        /// or any exception, which is logged. The display name falls back to the path when name is
        /// empty, and bShortCut chooses CreateShortcutAttachment over CreateAttachment.
        /// </summary>
        private Attachment GenerateAttachment(AttachmentMate type, string name, string fileName, bool bShortCut)
        {
            if (fileName.IsNullOrEmpty())
                return null;
            try
            {
                if (File.Exists(fileName))
                {
                    if (bShortCut)
                        return ACTFM.SupplementalFileManager.CreateShortcutAttachment(type, fileName, name.IsNotEmpty() ? name : fileName, false);
                    else
                        return ACTFM.SupplementalFileManager.CreateAttachment(type, fileName, name.IsNotEmpty() ? name : fileName, false);
                }
                return null;
            }
            catch (Exception ex)
            {
                OM.Instrumentation.Exception(ex, "");
                return null;
            }
        }
        #endregion
        #region ManualDataField
        /// <summary>
        /// Values 1 to 3 carry TagAttribute links to the matching ColumnRequiredStatus, with the
        /// bit pattern shown beside each; NotNeeded has no tag.
        /// </summary>
        enum RelationshipType
        {
            NotNeeded = 0,
            [TagAttribute(DASchema.ColumnRequiredStatus.NotRequired)]
            NotRequired = 1,	// 01
            [TagAttribute(DASchema.ColumnRequiredStatus.Optional)]
            Optional = 2,       // 10
            [TagAttribute(DASchema.ColumnRequiredStatus.Required)]
            Required = 3        // 11
        }

        /// <summary>
        /// Holds a field's name, caption, type, required status and key flag, all set by the
        /// constructor; PossibleValues is not set there and stays null until assigned.
        /// </summary>
        class ManualDataField
        {
            public string FieldName;
            public string DisplayName;
            public Type DataType;
            public DASchema.ColumnRequiredStatus Required;
            public bool Key;
            public List<string> PossibleValues;
            public ManualDataField(string fieldName, string caption, Type type, DASchema.ColumnRequiredStatus required, bool bKey)
            {
                FieldName = fieldName;
                DisplayName = caption;
                DataType = type;
                Required = required;
                Key = bKey;
            }
        }
        #endregion

        class FieldComparer : IComparer
        {
            #region IComparer Members

            /// <summary>
            /// Orders descriptors by DisplayName. When both are null it compares ColumnName
            /// instead, and a descriptor with a null DisplayName sorts after one that has it.
            /// Example: 'Alpha' against null returns -1, so 'Alpha' comes first.
            /// </summary>
            public int Compare(object x, object y)
            {
                var f1 = (DBFieldDescriptor)x;
                var f2 = (DBFieldDescriptor)y;

                var s1 = f1.DisplayName;
                var s2 = f2.DisplayName;
                if (s1 == null && s2 == null)
                {
                    s1 = f1.ColumnName;
                    s2 = f2.ColumnName;
                }
                else
                {
                    if (s1 == null)
                        return 1;
                    if (s2 == null)
                        return -1;
                }
                return s1.CompareTo(s2);
            }

            #endregion
        }
    }

}
