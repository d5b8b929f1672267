/*
 * Builds the schema DataSet for an ACT! database connection, decides the table order by licence
 * mode, and fills DataTables with rows read from ACT! entities. _ReadSchema resolves the m_OMID_*
 * field descriptors and creates every table, then adds relations by column name. PopulateTable and
 * PopulateEntity turn each SDK entity into one row, going through AssignValue so that missing or
 * filtered columns are skipped. For readers, PopulateEntity also fills the link columns, and it
 * can call an optional per-type handler such as ReadContactHandler or ReadOpportunityHandler.
 * _ReadTracker runs after each row and throttles the loop while keeping the UI responsive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.CustomEntities;
using Act.Framework.Database;
using Act.Shared.Collections;
using DaltaLio.DL.DataAccess;
using DaltaLio.Support;
using EVRIVIK.Common;
using EVRIVIK.Logging;

namespace DaltaLio.DL.ACT.DataAccess
{
	public partial class ACTConnection : DAConnection
	{
		/// <summary>
		/// Defines the secondary-contacts table by hand rather than from SDK field descriptors:
		/// FULLNAME is the only required column, and ISPRIVATE is the only non-string column.
		/// </summary>
		private DataTable AppendSecondaryContactsTable()
		{
			var fields = new ManualDataField[]
			{
				new ManualDataField("FULLNAME",        "Contact",       typeof(string),  DASchema.ColumnRequiredStatus.Required, false),
				new ManualDataField("COMPANYNAME",     "Company",       typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("JOBTITLE",        "Title",         typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("BUSINESS_PHONE",  "Phone",         typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("BUSINESS_SUFFIX", "Extension",     typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("MOBILE_PHONE",    "Mobile Phone",  typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("FAX_PHONE",       "Fax",           typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("BUSINESS_EMAIL",  "Email",         typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("CONTACTWEBADDRESS","Web site",     typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("CATEGORY",        "ID/Status",     typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("BUSINESS_LINE1",  "Address Line 1",typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("BUSINESS_LINE2",  "Address Line 2",typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("BUSINESS_LINE3",  "Address Line 3",typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("BUSINESS_CITY",   "City",	        typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("BUSINESS_STATE",  "State",	        typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("BUSINESS_POSTALCODE","Zip",        typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("BUSINESS_COUNTRY","Country",       typeof(string),  DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("ISPRIVATE",       "Private",       typeof(bool),    DASchema.ColumnRequiredStatus.Optional, false)
			};
			
			var dtSecContacts = new DataTable();

			//table names need to be unique since the import keys on the table name.
			dtSecContacts.TableName = TableSecContacts;
			// Relationships are attached before the manual columns are built, so the link columns
			// come ahead of the field columns.
			AddMajorRelationships(dtSecContacts,
				RelationshipType.Optional,
				RelationshipType.NotNeeded, 
				RelationshipType.NotNeeded,
				RelationshipType.NotNeeded, 
				RelationshipType.NotRequired, 
				true);

			BuildManualTable(dtSecContacts, fields);

			// Usage tags are set after BuildManualTable because DataColumnCollection's indexer
			// returns null for a column that does not exist yet.
			DASchema.AccessColumnProperties(dtSecContacts.Columns["BUSINESS_PHONE"])
				.Usage = DASchema.ColumnBusinessUsage.Phone;
			DASchema.AccessColumnProperties(dtSecContacts.Columns["MOBILE_PHONE"])
				.Usage = DASchema.ColumnBusinessUsage.Phone;
			DASchema.AccessColumnProperties(dtSecContacts.Columns["FAX_PHONE"])
				.Usage = DASchema.ColumnBusinessUsage.Phone;
			DASchema.AccessColumnProperties(dtSecContacts.Columns["BUSINESS_EMAIL"])
				.Usage = DASchema.ColumnBusinessUsage.Email;
			DASchema.AccessColumnProperties(dtSecContacts.Columns["CONTACTWEBADDRESS"])
				.Usage = DASchema.ColumnBusinessUsage.URL;
			DASchema.AccessColumnProperties(dtSecContacts.Columns["BUSINESS_LINE1"])
				.Usage = DASchema.ColumnBusinessUsage.Address;
			DASchema.AccessColumnProperties(dtSecContacts.Columns["BUSINESS_LINE2"])
				.Usage = DASchema.ColumnBusinessUsage.Address;
			DASchema.AccessColumnProperties(dtSecContacts.Columns["BUSINESS_LINE3"])
				.Usage = DASchema.ColumnBusinessUsage.Address;

			// The CATEGORY picklist is attached only when ACT! returns at least one value, so an
			// empty list leaves the column free-text.
			var lstPicklist = GetPickListValues("Contact ID/Status");
			if (lstPicklist.Count > 0)
			{
          		DASchema.AccessColumnProperties(dtSecContacts.Columns["CATEGORY"])
          			.PossibleValues = lstPicklist;  
			}
			// The GUID column is appended last, after all field and relationship columns.
			AppendGUIDColumn(dtSecContacts);
			return dtSecContacts;
		}
		protected override DataSet _ReadSchema()
		{
			// Each ResolveOMID call fills an m_OMID_* field by reference. PopulateEntity later
			// checks those fields for null before writing the *_OMID link columns, so they must be
			// resolved before any read.
			ResolveOMID(GetFields("Contacts", ACTDescriptorsContacts), ref m_OMID_Contact);
			ResolveOMID(GetFields("Companies", ACTDescriptorsCompanies), ref m_OMID_Company);
			ResolveOMID(GetFields("Opportunities", ACTDescriptorsOpportunities), ref m_OMID_Opportunity);
			OpportunityProcess.Init(ACTFM);

			var dsSchema = new DataSet();
			DataTable dtCompanies = null;
			DataTable dtContacts = null;

			// With constraints off, the relations built below do not make the DataSet reject rows
			// that break them.
			dsSchema.EnforceConstraints = false;   
			dtCompanies = AppendCompaniesTable();
			dsSchema.Tables.Add(dtCompanies);
			dtContacts = AppendContactsTable();
			dsSchema.Tables.Add(dtContacts);
			dsSchema.Tables.Add(AppendOpportunitiesTable());
			dsSchema.Tables.Add(AppendHistoryTable());
			dsSchema.Tables.Add(AppendNotesTable());
			dsSchema.Tables.Add(AppendActivityTable());
			dsSchema.Tables.Add(AppendProductsTable());
			dsSchema.Tables.Add(AppendUsersTable());
			dsSchema.Tables.Add(AppendOppProductsTable());
			dsSchema.Tables.Add(AppendSecondaryContactsTable());
			dsSchema.Tables.Add(AppendGroupsTable());

			// Relations are looked up by table name, so the Append methods must produce tables
			// named "Activities" and "Opportunities". They join company NAME to COMPANYNAME, and
			// contact FULLNAME to Opportunities.FULLNAME.
			DASchema.BuildRelation(dsSchema, dtCompanies.Columns["NAME"],
				dtContacts.Columns["COMPANYNAME"]);
			DASchema.BuildRelation(dsSchema, dtCompanies.Columns["NAME"],
				dsSchema.Tables["Activities"].Columns["COMPANYNAME"]);
			DASchema.BuildRelation(dsSchema, dtCompanies.Columns["NAME"],
				dsSchema.Tables["Opportunities"].Columns["COMPANYNAME"]);
			DASchema.BuildRelation(dsSchema, dtContacts.Columns["FULLNAME"],
				dsSchema.Tables["Opportunities"].Columns["FULLNAME"]);

			// Each custom sub-entity becomes its own table. _OrderOfTables picks these tables up
			// again through IsCustomTableName.
			foreach (Act.Framework.CustomEntities.CustomEntityDescriptor descC in ACTFM.CustomEntities.GetCustomSubEntities())
			{
				dsSchema.Tables.Add(AppendCustomTable(descC));
			}

			// The delete-tracking tables exist only for writers, and _OrderOfTables adds them
			// under the same IsWriter test.
			if (IsWriter)
			{
				dsSchema.Tables.Add(AppendDeleteEntriesTable(TableDeleteHistory));
				dsSchema.Tables.Add(AppendDeleteEntriesTable(TableDeleteNotes));
			}

			return dsSchema;
		}
		/// <summary>
		/// Returns the tables in the order they are processed: Groups, Companies, Contacts,
		/// History, Notes, Activities, Opportunities and Products, Users, custom entities, then
		/// secondary contacts. Each entry is gated by a licence feature flag. Because the
		/// DataTableCollection indexer returns null for an unknown name, a schema missing a named
		/// table yields a null entry rather than an exception.
		/// </summary>
		protected override List<DataTable> _OrderOfTables(DataSet dsSchema)
		{
			LicenseMode licenseMode = License.Current.Mode;
			// Enterprise licences and mode 999 unlock everything; other modes unlock features by
			// numeric tier, with 200, 300 and 400 as the thresholds used here.
			bool blnAllFeatures = (licenseMode == LicenseMode.Enterprise) || 
				((int)licenseMode == 999);
			// Example: a numeric mode of 300 enables groups, history, notes, tasks and
			// opportunities, but not custom entities, users or secondary contacts, which need 400
			// or more.
			bool blnFeatureGroups = blnAllFeatures || ((int)licenseMode >= 200);
			// Companies, contacts and opportunity products are enabled regardless of licence mode.
			bool blnFeatureCompanies = true;
			bool blnFeatureContacts = true;
			bool blnFeatureCustomEntities = blnAllFeatures || ((int)licenseMode >= 400);
			bool blnFeatureHistory = blnAllFeatures || ((int)licenseMode >= 200);
			bool blnFeatureNotes = blnAllFeatures || ((int)licenseMode >= 200);
			bool blnFeatureTasks = blnAllFeatures || ((int)licenseMode >= 300);
			bool blnFeatureOpportunities = blnAllFeatures || ((int)licenseMode >= 300);
			bool blnFeatureUsers = blnAllFeatures || ((int)licenseMode >= 400);
			bool blnFeatureSecondary = blnAllFeatures || ((int)licenseMode >= 400);
			bool blnFeatureOppProducts = true;

			var lstReturn = new List<DataTable>();

			if (blnFeatureGroups)
			{
				lstReturn.Add(dsSchema.Tables["Groups"]);
			}

			if (blnFeatureCompanies)
			{
				lstReturn.Add(dsSchema.Tables["Companies"]);
			}

			if (blnFeatureContacts)
			{
				lstReturn.Add(dsSchema.Tables["Contacts"]);
			}

			if (blnFeatureHistory)
			{
				lstReturn.Add(dsSchema.Tables[TableHistory]);
				if (IsWriter)
				{
					// The delete table follows its data table in the order.
					lstReturn.Add(dsSchema.Tables[TableDeleteHistory]);
				}
			}

			if (blnFeatureNotes)
			{
				lstReturn.Add(dsSchema.Tables["Notes"]);
				if (IsWriter)
				{
					lstReturn.Add(dsSchema.Tables[TableDeleteNotes]);
				}
			}

			if (blnFeatureTasks)
			{
				lstReturn.Add(dsSchema.Tables["Activities"]);
			}

			if (blnFeatureOpportunities)
			{
				lstReturn.Add(dsSchema.Tables["Opportunities"]);
				// Products is queued right after Opportunities. The opportunity-products table is
				// always in the schema, but it is only ordered for writers.
				lstReturn.Add(dsSchema.Tables["Products"]);
				if (IsWriter && blnFeatureOppProducts)
				{
					lstReturn.Add(dsSchema.Tables[TableOppProducts]);
				}
			}

			if (blnFeatureUsers)
			{
				lstReturn.Add(dsSchema.Tables["Users"]);
			}

			if (blnFeatureCustomEntities)
			{
				// Custom tables come out in the order they sit in the DataSet, which follows the
				// order GetCustomSubEntities returned them in _ReadSchema.
				foreach (DataTable dt in dsSchema.Tables)
				{
					if (IsCustomTableName(dt.TableName))
					{
						lstReturn.Add(dt);
					}
				}
			}

			if (blnFeatureSecondary)
			{
				lstReturn.Add(dsSchema.Tables[TableSecContacts]);
			}

			return lstReturn;
		}
		/// <summary>
		/// Maps an ACT! field data type code to the CLR type of its DataColumn. Any code not listed
		/// falls back to string; for example, code 8 becomes a double column.
		/// </summary>
		private Type GetColumnType(FieldDataType type)
		{
			switch (type)
			{
				case (FieldDataType)1:
				case (FieldDataType)2:
				case (FieldDataType)3:
				case (FieldDataType)4:
				case (FieldDataType)5:
				case (FieldDataType)6:
				case (FieldDataType)16:
				case (FieldDataType)17:
					return typeof(string);
				case (FieldDataType)7:
				case (FieldDataType)8:
				case (FieldDataType)9:
				case (FieldDataType)15:
					return typeof(double);
				case (FieldDataType)0:
					return typeof(bool);
				case (FieldDataType)10:
				case (FieldDataType)11:
				case (FieldDataType)12:
				case (FieldDataType)13:
					return typeof(DateTime);
				case (FieldDataType)14:
					return typeof(object);
				default:
					return typeof(string);
			}
		}
		/// <summary>
		/// Gives a column its business usage from the same codes. Any code not matched here is
		/// General; for example, code 8 is Flag and code 17 is Phone.
		/// </summary>
		private DASchema.ColumnBusinessUsage GetColumnBusinessUsage(FieldDataType type)
		{
			switch (type)
			{
				case (FieldDataType)8:
					return DASchema.ColumnBusinessUsage.Flag;
				case (FieldDataType)16:
					return DASchema.ColumnBusinessUsage.Email;
				case (FieldDataType)5:
					return DASchema.ColumnBusinessUsage.Memo;
				case (FieldDataType)17:
					return DASchema.ColumnBusinessUsage.Phone;
				case (FieldDataType)14:
					return DASchema.ColumnBusinessUsage.Image;
				case (FieldDataType)6:
					return DASchema.ColumnBusinessUsage.URL;
				default:
					return DASchema.ColumnBusinessUsage.General;
			}
		}
		/// <summary>
		/// Picks the contact group to read from: the group set on the connection, or, when that is
		/// empty, the export group for readers and the import group otherwise. Returns null when no
		/// group with that name is found.
		/// </summary>
		private ContactList ReadingFilter()
		{
			string Filter = ((ActConnectionInfo)ConnectionInfo).Group;
			if (StringExtenders.IsNullOrEmpty(Filter))
				Filter = (IsReader ? ExportFilterGroup : ImportFilterGroup);
			ContactList Contacts = null;
			var objGroup = LookupGroup(Filter);
			if (objGroup != null)
			{
				Contacts = objGroup.GetContacts(null);
			}
			return Contacts;
		}
		/// <summary>
		/// Wraps a value already in hand as a provider so that both overloads share one code path.
		/// </summary>
		private void AssignValue(DataRow dr, string columnName, object value,
			List<string> columns)
		{
			AssignValue(dr, columnName, () => { return value; }, columns);
		}
		/// <summary>
		/// Writes one column only if the table has it and, when a column list is given, the list
		/// names it. The provider is called only after those checks, so lookups such as OMID values
		/// are skipped for filtered columns. A null result is stored as DBNull. Any exception is
		/// logged and swallowed, so one bad column does not cost the row.
		/// </summary>
		private void AssignValue(DataRow dr, string columnName, Func<object> valueProvider,
			List<string> columns)
		{
			try
			{
				if (!dr.Table.Columns.Contains(columnName)) 
					return;
				if (columns.IsNotEmpty() && columnName.NotIn(columns))
					return;
				object value = valueProvider();
				dr[columnName] = (value == null ? DBNull.Value : value);
			}
			catch (Exception ex)
			{
				Instrumentation.Exception(ex, "Reading column " + columnName + " for table " + dr.Table.TableName);
			}
		}
		/// <summary>
		/// Runs after every row. When the row count is a multiple of SDKBUFFER, it logs progress,
		/// pumps Windows messages and sleeps SDKBUFFER milliseconds; for example, with SDKBUFFER at
		/// 50 it pauses 50 ms at 50, 100 and 150 rows. A count of 0 also matches.
		/// </summary>
		private void _ReadTracker(DataTable dt)
		{
			if ((dt.Rows.Count % SDKBUFFER) == 0)
			{
				Instrumentation.Trace.Write(LoggingLevel.InformationLevel3, "Reading", string.Format("{0} - {1}", 
					dt.TableName, dt.Rows.Count));
				Application.DoEvents();
				Thread.Sleep(SDKBUFFER);
			}
		}
		/// <summary>
		/// Overload for tables with no fixed key column; the empty key field tells PopulateEntity
		/// to skip the key assignment.
		/// </summary>
		private void PopulateTable(DataTable dt, List<string> columns, 
			ICollection entities, DBFieldDescriptor[] fields,
			string strIDField, PopulateEntityHandler handler = null)
		{
			PopulateTable(dt, columns, entities, fields, strIDField, 
				string.Empty, string.Empty, handler);
		}
		private void PopulateTable(DataTable dt, List<string> columns,
			ICollection entities, DBFieldDescriptor[] fields,
			string strIDField, string keyField, string keyValue,
			PopulateEntityHandler handler = null)
		{
			// A null entity collection adds no rows. Otherwise each entity is converted on its
			// own, so a failure affects only its row.
			if (entities != null)
			{
				foreach (object objRow in entities)
				{
					PopulateEntity(dt, columns, objRow, fields, strIDField, 
						keyField, keyValue, handler);
				}
			}
		}
		/// <summary>
		/// Single-entity overload with no key column.
		/// </summary>
		private void PopulateEntity(DataTable dt, List<string> columns,
			object objRow, DBFieldDescriptor[] fields,
			string strIDField, PopulateEntityHandler handler = null)
		{
			PopulateEntity(dt, columns, objRow, fields, strIDField, 
				string.Empty, string.Empty, handler);
		}
		/// <summary>
		/// Builds one row from one entity: field values first, then the fixed key, the entity GUID,
		/// the reader-only link columns, and finally the handler, which may overwrite earlier
		/// values. Any exception outside AssignValue discards the row, but the row is still
		/// tracked.
		/// </summary>
		private void PopulateEntity(DataTable dt, List<string> columns,
			object objRow, DBFieldDescriptor[] fields,
			string strIDField, string keyField, string keyValue,
			PopulateEntityHandler handler = null)
		{
			DataRow dr = dt.NewRow();
			bool RowDelete = false;
			try
			{
				//Process the column data
				foreach (DBFieldDescriptor fld in fields)
				{
					string ColumnName = fld.ColumnName;
					// The field value is read lazily, so AssignValue can skip it for excluded
					// columns and contain exceptions thrown by GetValue.
					AssignValue(dr, ColumnName, () => { return fld.GetValue(objRow); }, 
						columns);
				}
				//Set key field
				if (keyField.Length > 0)
				{
					// Written directly rather than through AssignValue, so the key is set even
					// when the column list excludes it.
					dr[keyField] = keyValue;
				}
				//Set entity ID
				if (dt.Columns.Contains(constACTEntityIDField))
				{
					// The ID is read by reflection from the property named by strIDField and
					// formatted as hyphenated digits ("D"). A missing or non-Guid property throws
					// into the outer catch, which discards the row.
					PropertyInfo pi = objRow.GetType().GetProperty(strIDField);
					AssignValue(dr, constACTEntityIDField, ((Guid)pi.GetValue(objRow, null)).ToString("D"),
						columns);
				}
				//Set reader only columns
				if (IsReader)
				{
					//Set user
					if (dt.Columns.Contains(LinkColumnUser))
					{
						// The record manager GUID resolves to a user, and that user's logon name
						// is stored. Entities without that property, or with an unknown user,
						// leave the column unset.
						PropertyInfo pi = objRow.GetType().GetProperty("RecordManagerID");
						if (pi != null)
						{
							Guid objRMID = (Guid)pi.GetValue(objRow, null);
							var objUser = GetUser(objRMID);
							if (objUser != null)
							{
								AssignValue(dr, LinkColumnUser, objUser.UserLogOn, 
									columns);
							}
						}
					}
					//Set linked entities
					var objParentGroup = objRow as Act.Framework.Groups.Group;
					var objContact = objRow as Act.Framework.Contacts.Contact;
					var objCompany = objRow as Act.Framework.Companies.Company;
					var objOpp = objRow as Act.Framework.Opportunities.Opportunity;
					var objCustomEnt = objRow as Act.Framework.CustomEntities.CustomSubEntity;
					Act.Framework.Groups.Group objGroup = null;
					Act.Framework.Contacts.Contact objLinkContact = null;
					Act.Framework.Companies.Company objLinkCompany = null;
					Act.Framework.Opportunities.Opportunity objLinkOpp = null;
					// Membership is filled only when the table has the column and either no column
					// list is given or the list names it.
					bool blnMemberShip = dt.Columns.Contains(MembershipGroups) &&
						(columns == null || columns.Count == 0 || 
						columns.Contains(MembershipGroups));
					//If group then find parent
					if (objParentGroup != null)
					{
						// A group's link column points at its parent group, and a company's points
						// at its parent company rather than at itself.
						objGroup = ACTFM.Groups.GetParentGroup(objParentGroup);
					}
					//If company then find parent
					if (objCompany != null)
					{
						objLinkCompany = ACTFM.Companies.GetParentCompany(objCompany);
					}
					//If contact then find company
					if (objContact != null)
					{
						Guid objCompanyID = objContact.CompanyID;
						// A contact links to the company found from its CompanyID.
						objLinkCompany = LookupCompany(objCompanyID);
						if (blnMemberShip)
						{
							// Static group names come first, then dynamic ones, joined with
							// commas; a group in both appears twice. The write bypasses
							// AssignValue, so a failure here discards the whole row.
							var objDynamicGrps = ACTFM.Groups.GetContactDynamicGroupMembership(
								objContact, null);
							var objEntityGrps = ACTFM.Groups.GetGroupsByStaticContact(
								objContact, null);
							var lstGroups = new List<string>();
							foreach (Act.Framework.Groups.Group grp in objEntityGrps)
							{
								lstGroups.Add(grp.Name);
							}
							foreach (Act.Framework.Groups.Group grp in objDynamicGrps)
							{
								lstGroups.Add(grp.Name);	
							}
							dr[MembershipGroups] = StringExtenders.Join(lstGroups, ",");
						}
					}
					//If opp then find company and contact
					if (objOpp != null)
					{
						// An opportunity links only to the first company and the first contact it
						// returns; any others are not recorded.
						var objCompanies = objOpp.GetCompanies(null);
						if (objCompanies != null && objCompanies.Count > 0)
						{
							objLinkCompany = objCompanies[0];
						}
						var objContacts = objOpp.GetContacts(null);
						if (objContacts != null && objContacts.Count > 0)
						{
							objLinkContact = objContacts[0];
						}
						if (blnMemberShip)
						{
							var objEntityGrps = ACTFM.Groups.GetGroupsByStaticOpportunity(
								objOpp, null);
							var lstGroups = new List<string>();
							foreach (Act.Framework.Groups.Group grp in objEntityGrps)
							{
								lstGroups.Add(grp.Name);
							}
							dr[MembershipGroups] = StringExtenders.Join(lstGroups, ",");
						}
					}
					//If custom entity then find group and company and contact
					if (objCustomEnt != null)
					{
						// A custom entity links to the first group, contact, company and
						// opportunity, each taken only when its list is non-empty.
						var objGroups = objCustomEnt.GetGroups(null);
						if (objGroups != null && objGroups.Count > 0)
						{
							objGroup = objGroups[0];
						}
						var objContacts = objCustomEnt.GetContacts(null);
						if (objContacts != null && objContacts.Count > 0)
						{
							objLinkContact = objContacts[0];
						}
						var objCompanies = objCustomEnt.GetCompanies(null);
						if (objCompanies != null && objCompanies.Count > 0)
						{
							objLinkCompany = objCompanies[0];
						}
						var objOpportunities = objCustomEnt.GetOpportunities(null);
						if (objOpportunities != null && objOpportunities.Count > 0)
						{
							objLinkOpp = objOpportunities[0];
						}
					}
					//Set the column values
					if (objLinkContact != null)
					{
						AssignValue(dr, LinkColumnContact_GUID, objLinkContact.ID,
							columns);
						AssignValue(dr, LinkColumnContact_Name, objLinkContact.FullName,
							columns);
						if (m_OMID_Contact != null)
						{
							// The OMID lambdas run only if the column passes AssignValue's filter.
							// A null from GetValue throws inside AssignValue, where it is logged
							// and the column stays empty.
							AssignValue(dr, LinkColumnContact_OMID, () => { return m_OMID_Contact.GetValue(objLinkContact).ToString(); },
								columns);
						}
					}
					if (objLinkCompany != null)
					{
						AssignValue(dr, LinkColumnCompany_GUID, objLinkCompany.ID,
							columns);
						AssignValue(dr, LinkColumnCompany_Name, objLinkCompany.Name,
							columns);
						if (m_OMID_Company != null)
						{
							AssignValue(dr, LinkColumnCompany_OMID, () => { return m_OMID_Company.GetValue(objLinkCompany).ToString(); },
								columns);
						}
					}
					if (objGroup != null)
					{
						AssignValue(dr, LinkColumnGroup_GUID, objGroup.ID,
							columns);
						AssignValue(dr, LinkColumnGroup_Name, objGroup.Name,
							columns);
					}
					if (objLinkOpp != null)
					{
						AssignValue(dr, LinkColumnOpportunity_GUID, objLinkOpp.ID,
							columns);
						AssignValue(dr, LinkColumnOpportunity_Name, objLinkOpp.Name,
							columns);
						if (m_OMID_Opportunity != null)
						{
							AssignValue(dr, LinkColumnOpportunity_OMID, () => { return m_OMID_Opportunity.GetValue(objLinkOpp).ToString(); },
								columns);
						}
					}
				}

				//Process the handler
				if (handler != null)
				{
					// The handler runs after all generic columns, so type-specific values it sets
					// take precedence.
					handler(objRow, dr, columns);
				}

			}
			catch (Exception ex)
			{
				Instrumentation.Exception(ex, "");
				RowDelete = true;
			}
			finally
			{
				// The row is added even after a failure, then deleted and committed so that it
				// does not stay in the table as data.
				dt.Rows.Add(dr);
				//Delete the row if needed after testing
				if (RowDelete)
				{
					dr.Delete();
					dr.AcceptChanges();
				}
				_ReadTracker(dt);
			}
		}
		private void ReadGroups(DataTable dt, List<string> columns)
		{
			ICollection sdkGroups = ACTFM.Groups.GetGroups(null);
			DBFieldDescriptor[] sdkGroupField = GetFields("Groups", ACTDescriptorsGroups);

			// Groups and companies are read in full, with no group filter.
			PopulateTable(dt, columns, sdkGroups, sdkGroupField, "ID");
		}
		private void ReadCompanies(DataTable dt, List<string> columns)
		{
			ICollection sdkCompanies = ACTFM.Companies.GetCompanies(null);
			DBFieldDescriptor[] sdkCompaniesField = GetFields("Companies", ACTDescriptorsCompanies);

			PopulateTable(dt, columns, sdkCompanies, sdkCompaniesField, "ID");
		}
		private void ReadContacts(DataTable dt, List<string> columns)
		{
			ContactList Reading = ReadingFilter();
			
			// An empty or missing filter group falls back to every contact in the database, so a
			// group that exists but has no members still reads everything.
			ICollection Contacts = (Reading != null && Reading.Count > 0 ? Reading : 
				ACTFM.Contacts.GetContacts(null));

			DBFieldDescriptor[] sdkContactsField = GetFields("Contacts", ACTDescriptorsContacts);

			PopulateTable(dt, columns, Contacts, sdkContactsField, "ID");
		}
		private void ReadContactHandler(object objRow, DataRow dr, List<string> columns)
		{
			var objContact = objRow as Act.Framework.Contacts.Contact;
			if (objContact == null) 
				return;
			
			// Only contacts without limited access are reported as public.
			string strAC = "$PUBLIC$";
			// For limited-access contacts the access column is left unset.
			if (!objContact.IsLimitedAccess())
				AssignValue(dr, "__ACCESS_LEVEL__", strAC, columns);
		}
		private void ReadOpportunities(DataTable dt, List<string> columns)
		{
			ICollection sdkOpps = ACTFM.Opportunities.GetOpportunities(null);

			DBFieldDescriptor[] sdkOppsField = GetFields("Opportunities", ACTDescriptorsOpportunities);

			// The opportunity read also reads Products, but only the description and unit price
			// columns. This requires dt to belong to a DataSet that holds a "Products" table.
			this.PopulateTable(dt, columns, sdkOpps, sdkOppsField, "ID", ReadOpportunityHandler);
			DataTable dtProduct = dt.DataSet.Tables["Products"];
			List<string> colProduct = new List<string>();
			colProduct.Add("PRODUCTDESCRIPTION");
			colProduct.Add("UNITPRICE");
			this.ReadProducts(dtProduct, colProduct);
		}
		/// <summary>
		/// Adds the stage name, its process name when the stage has one, and the status enum's
		/// text. An opportunity with no stage gets only STATUSTXT.
		/// </summary>
		private void ReadOpportunityHandler(object objRow, DataRow dr, List<string> columns)
		{
			var objOpp = objRow as Act.Framework.Opportunities.Opportunity;
			if (objOpp == null) 
				return;
			Act.Framework.Opportunities.Stage objSTAGE = objOpp.Stage;
			if (objSTAGE != null)
			{
				AssignValue(dr, "STAGE", objSTAGE.Name, columns);
				Act.Framework.Opportunities.Process objPROCESS = objSTAGE.Process;
				if (objPROCESS != null)
				{
					AssignValue(dr, "PROCESS", objPROCESS.Name, columns);
				}
			}
			AssignValue(dr, "STATUSTXT", objOpp.Status.ToString(), columns);
		}
	}
}
