/*
 * Builds an ADO.NET DataSet schema that mirrors ACT entities and fills its tables with rows read
 * from the ACT framework. _ReadSchema resolves the OMID descriptors first, then creates the tables
 * and the name-based relations between them. _OrderOfTables decides, from the license mode, which
 * of those tables are processed and in what order. The read methods hand ACT entity collections to
 * PopulateTable and PopulateEntity, which copy descriptor values into a row. When reading, they
 * also fill the owner column and the parent contact, company, group and opportunity link columns.
 * Histories go through their own row builder, which drops rows whose links do not match.
 */
using Act.Framework;
using Act.Framework.ComponentModel;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.CustomEntities;
using Act.Framework.Database;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.Opportunities;
using Act.Framework.MutableEntities;
using Act.Shared.Collections;
using DaltaLio.DL.DataAccess;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using static DaltaLio.DL.DataAccess.DASchema;
using DaltaLio.Support;
using EVRIVIK.Common;

namespace DaltaLio.DL.ACT.DataAccess
{
	public partial class ACTConnection : DaltaLio.DL.DataAccess.DAConnection
	{
		#region Extra Child Tables

		/// <summary>
		/// Creates the secondary-contacts table from a fixed list of fields. Relationships are set
		/// on the table, then BuildManualTable creates the columns, then usage tags and pick-list
		/// values are attached to named columns. The GUID column is appended last.
		/// </summary>
		private DataTable AppendSecondaryContactsTable()
		{
			// FULLNAME is the only required field in the list. ISPRIVATE is the only non-string
			// column, a bool.
			ManualDataField[] fields = new ManualDataField[]{
				new ACTConnection.ManualDataField("FULLNAME", "Contact", typeof(String), ColumnRequiredStatus.Required, isKey: false),
				new ACTConnection.ManualDataField("COMPANYNAME", "Company", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("JOBTITLE", "Title", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("BUSINESS_PHONE", "Phone", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("BUSINESS_SUFFIX", "Extension", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("MOBILE_PHONE", "Mobile Phone", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("FAX_PHONE", "Fax", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("BUSINESS_EMAIL", "Email", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("CONTACTWEBADDRESS", "Web site", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("CATEGORY", "ID/Status", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("BUSINESS_LINE1", "Address Line 1", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("BUSINESS_LINE2", "Address Line 2", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("BUSINESS_LINE3", "Address Line 3", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("BUSINESS_CITY", "City", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("BUSINESS_STATE", "State", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("BUSINESS_POSTALCODE", "Zip", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("BUSINESS_COUNTRY", "Country", typeof(String), ColumnRequiredStatus.NotRequired, isKey: false),
				new ACTConnection.ManualDataField("ISPRIVATE", "Private", typeof(bool), ColumnRequiredStatus.NotRequired, isKey: false),
			};
			DataTable dt = new DataTable();
			dt.TableName = ACTConnection.TableSecContacts;

			AddMajorRelationships(dt
				, ACTConnection.RelationshipType.Optional
				, ACTConnection.RelationshipType.NotNeeded
				, ACTConnection.RelationshipType.NotNeeded
				, ACTConnection.RelationshipType.NotNeeded
				, ACTConnection.RelationshipType.NotRequired
				, true);
			// The Usage and PossibleValues lookups below index dt.Columns by name, so they must
			// run after this call has built the columns.
			this.BuildManualTable(table: dt, fields: fields);
			DASchema.AccessColumnProperties(dt.Columns["BUSINESS_PHONE"]).Usage = ColumnBusinessUsage.Phone;
			DASchema.AccessColumnProperties(dt.Columns["MOBILE_PHONE"]).Usage = ColumnBusinessUsage.Phone;
			DASchema.AccessColumnProperties(dt.Columns["FAX_PHONE"]).Usage = ColumnBusinessUsage.Phone;
			DASchema.AccessColumnProperties(dt.Columns["BUSINESS_EMAIL"]).Usage = ColumnBusinessUsage.Email;
			DASchema.AccessColumnProperties(dt.Columns["CONTACTWEBADDRESS"]).Usage = ColumnBusinessUsage.Url;
			DASchema.AccessColumnProperties(dt.Columns["BUSINESS_LINE1"]).Usage = ColumnBusinessUsage.Address;
			DASchema.AccessColumnProperties(dt.Columns["BUSINESS_LINE2"]).Usage = ColumnBusinessUsage.Address;
			DASchema.AccessColumnProperties(dt.Columns["BUSINESS_LINE3"]).Usage = ColumnBusinessUsage.Address;
			// If the "Contact ID/Status" pick list returns no values, PossibleValues on CATEGORY
			// stays unset rather than becoming an empty list.
			List<string> values = GetPickListValues("Contact ID/Status");
			if (values.Count > 0)
			{
				DASchema.AccessColumnProperties(dt.Columns["CATEGORY"]).PossibleValues = values;
			}
			AppendGUIDColumn(dt);
			return dt;
		}

		#endregion

		#region Overrides
			
		/// <summary>
		/// The OMID descriptors are resolved before any table is built. PopulateEntity and
		/// PopulateHistoriesTable read m_OMID_Contact, m_OMID_Company and m_OMID_Opportunity and
		/// skip the OMID link columns when these are null. OpportunityProcess.Init runs here too,
		/// before any schema or reading work that follows.
		/// </summary>
		protected override DataSet _ReadSchema()
		{
			ResolveOMID(GetFields("Contacts", ACTConnection.ACTDescriptorsContacts), ref m_OMID_Contact);
			ResolveOMID(GetFields("Companies", ACTConnection.ACTDescriptorsCompanies), ref m_OMID_Company);
			ResolveOMID(GetFields("Opportunities", ACTConnection.ACTDescriptorsOpportunities), ref m_OMID_Opportunity);
			OpportunityProcess.Init(this.ACTFM);

			DataSet dsSchema = new DataSet();
			DataTable dtCompanies = null;
			DataTable dtContacts = null;
			// With EnforceConstraints off, constraints created by the relations below are not
			// checked while rows are loaded. Duplicate company names or unmatched child names
			// therefore do not throw during reading.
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

			// Relations join on display names (company NAME, contact FULLNAME), not on IDs. They
			// look up "Activities" and "Opportunities" by name, so those tables must already have
			// been added above.
			DASchema.BuildRelation(dsSchema, dtCompanies.Columns["NAME"], dtContacts.Columns["COMPANYNAME"]);
			DASchema.BuildRelation(dsSchema, dtCompanies.Columns["NAME"], dsSchema.Tables["Activities"].Columns["COMPANYNAME"]);
			DASchema.BuildRelation(dsSchema, dtCompanies.Columns["NAME"], dsSchema.Tables["Opportunities"].Columns["COMPANYNAME"]);
			DASchema.BuildRelation(dsSchema, dtContacts.Columns["FULLNAME"], dsSchema.Tables["Opportunities"].Columns["FULLNAME"]);

			// One table is added per custom sub-entity descriptor. These tables are added after
			// the relations and take part in none of them.
			foreach (CustomEntityDescriptor descriptor in this.ACTFM.CustomEntities.GetCustomSubEntities())
			{
				dsSchema.Tables.Add(AppendCustomTable(descriptor));
			}
			// The delete-entry tables exist only for a writer. _OrderOfTables checks IsWriter in
			// the same way before it indexes them, so it never looks up a table that was not
			// created.
			if (IsWriter)
			{
				dsSchema.Tables.Add(AppendDeleteEntriesTable(TableDeleteHistory));
				dsSchema.Tables.Add(AppendDeleteEntriesTable(TableDeleteNotes));
			}

			return dsSchema;
		}

		/// <summary>
		/// Returns the subset of schema tables to process, in processing order, filtered by the
		/// license mode. Standard and Limited switch every optional table on. Other modes enable a
		/// table when the enum value is at or above that table's threshold. For example, mode
		/// Professional, which is neither Standard nor Limited, passes the Professional check for
		/// secondary contacts, users and custom tables.
		/// </summary>
		protected override List<DataTable> _OrderOfTables(DataSet dsSchema)
		{
			DaltaLio.Support.License.LicenseMode mode = DaltaLio.Support.License.Instance.Mode;
			bool isStandard = mode == DaltaLio.Support.License.LicenseMode.Standard
				|| mode == DaltaLio.Support.License.LicenseMode.Limited;
			bool isLite = isStandard || mode >= DaltaLio.Support.License.LicenseMode.Lite;
			// Companies, contacts and opportunity products are always enabled. Opportunity
			// products are still added only inside the opportunities branch and only for a writer.
			bool doCompanies = true;
			bool doContacts = true;
			bool doOpps = isStandard || mode >= DaltaLio.Support.License.LicenseMode.Essential;
			bool doActivities = isStandard || mode >= DaltaLio.Support.License.LicenseMode.Essential;
			bool doHistory = isStandard || mode >= DaltaLio.Support.License.LicenseMode.Lite;
			bool doNotes = isStandard || mode >= DaltaLio.Support.License.LicenseMode.Lite;
			bool doSecContacts = isStandard || mode >= DaltaLio.Support.License.LicenseMode.Professional;
			bool doUsers = isStandard || mode >= DaltaLio.Support.License.LicenseMode.Professional;
			bool doOppProducts = true;
			bool doCustom = isStandard || mode >= DaltaLio.Support.License.LicenseMode.Professional;
			List<DataTable> dtblOrdered = new List<DataTable>();

			// Groups, then Companies and Contacts, come before the tables whose link columns name
			// them. Groups are included only when isLite holds.
			if (isLite) dtblOrdered.Add(dsSchema.Tables["Groups"]);
			if (doCompanies) dtblOrdered.Add(dsSchema.Tables["Companies"]);
			if (doContacts) dtblOrdered.Add(dsSchema.Tables["Contacts"]);
			if (doHistory)
			{
				dtblOrdered.Add(dsSchema.Tables[ACTConnection.TableHistory]);
				// The delete-history table directly follows History, and only for a writer,
				// matching where _ReadSchema creates it.
				if (IsWriter) dtblOrdered.Add(dsSchema.Tables[ACTConnection.TableDeleteHistory]);
			}
			if (doNotes)
			{
				dtblOrdered.Add(dsSchema.Tables["Notes"]);
				if (IsWriter) dtblOrdered.Add(dsSchema.Tables[ACTConnection.TableDeleteNotes]);
			}
			if (doActivities) dtblOrdered.Add(dsSchema.Tables["Activities"]);
			if (doOpps)
			{
				dtblOrdered.Add(dsSchema.Tables["Opportunities"]);
				// Products is added whenever opportunities are, because ReadOpportunities fills
				// the Products table as part of the same pass.
				dtblOrdered.Add(dsSchema.Tables["Products"]);
				if (IsWriter && doOppProducts) dtblOrdered.Add(dsSchema.Tables[ACTConnection.TableOppProducts]);
			}
			if (doUsers) dtblOrdered.Add(dsSchema.Tables["Users"]);
			if (doCustom)
			{
				// Custom tables are recognised by name alone and keep the order they have in the
				// DataSet.
				foreach (DataTable dt in dsSchema.Tables)
				{
					if (IsCustomTableName(dt.TableName))
					{
						dtblOrdered.Add(dt);
					}
				}
			}
			// Secondary contacts are appended after every other table.
			if (doSecContacts) dtblOrdered.Add(dsSchema.Tables[ACTConnection.TableSecContacts]);
			return dtblOrdered;
		}
		#endregion
		#region Table Common Helpers

		/// <summary>
		/// Maps an ACT field type to the CLR type of its DataColumn. Long and Short map to String,
		/// while PhoneExtension maps to double alongside the numeric types. Identity becomes
		/// object, and any type not listed falls back to string.
		/// </summary>
		private System.Type GetColumnType(FieldDataType type)
		{
			switch (type)
			{
				case FieldDataType.Char:
				case FieldDataType.Code:
				case FieldDataType.Email:
				case FieldDataType.Long:
				case FieldDataType.Memo:
				case FieldDataType.Short:
				case FieldDataType.Phone:
				case FieldDataType.Url:
					return typeof(String);
				case FieldDataType.Currency:
				case FieldDataType.Number:
				case FieldDataType.Percent:
				case FieldDataType.PhoneExtension:
					return typeof(double);
				case FieldDataType.YesNo:
					return typeof(Boolean);
				case FieldDataType.Date:
				case FieldDataType.DateTime:
				case FieldDataType.Time:
				case FieldDataType.TimeLapse:
					return typeof(DateTime);
				case FieldDataType.Identity:
					return typeof(object);
				default:
					return typeof(string);
			}
		}

		/// <summary>
		/// Gives a column its business usage from its ACT field type. Only Currency, Email,
		/// Percent, Phone, Url and Identity get a usage; every other type, PhoneExtension included,
		/// returns None.
		/// </summary>
		private ColumnBusinessUsage GetColumnBusinessUsage(FieldDataType type)
		{
			switch (type)
			{
				case FieldDataType.Currency:
					return ColumnBusinessUsage.Currency;
				case FieldDataType.Email:
					return ColumnBusinessUsage.Email;
				case FieldDataType.Percent:
					return ColumnBusinessUsage.Percent;
				case FieldDataType.Phone:
					return ColumnBusinessUsage.Phone;
				case FieldDataType.Url:
					return ColumnBusinessUsage.Url;
				case FieldDataType.Identity:
					return ColumnBusinessUsage.OmId;
				default:
					return ColumnBusinessUsage.None;
			}
		}

		#endregion
		#region Reading Helpers


		/// <summary>
		/// Chooses the group that limits which contacts are read. The connection's own Group
		/// setting wins. When it is empty, ExportFilterGroup is used for a reader and
		/// ImportFilterGroup otherwise. Returns null when no group by that name is found.
		/// </summary>
		private ContactList ReadingFilter()
		{
			String filterGroup = ((ActConnectionInfo)ConnectionInfo).Group;
			if (StringExtender.IsNullOrEmpty(filterGroup))
			{
				filterGroup = (IsReader) ? ExportFilterGroup : ImportFilterGroup;
			}
			ContactList lstContacts = null;
			Group gFilter = LookupGroup(filterGroup);
			if (gFilter != null)
			{
				lstContacts = gFilter.GetContacts(null);
			}
			return lstContacts;
		}

		/// <summary>
		/// Passing empty keyField and keyValue tells PopulateEntity not to write any key column.
		/// </summary>
		private void PopulateTable(DataTable dt, List<string> columns, ICollection entities, DBFieldDescriptor[] fields, string strIDField, PopulateEntityHandler handler = null)
		{
			PopulateTable(dt, columns, entities, fields, strIDField, "", "", handler);
		}

		private void PopulateTable(DataTable dt, List<string> columns, ICollection entities, DBFieldDescriptor[] fields, string strIDField, string keyField, string keyValue, PopulateEntityHandler handler = null)
		{
			// A null collection adds no rows. Each entity yields exactly one row through
			// PopulateEntity.
			if (entities != null)
			{
				foreach (object objRow in entities)
				{
					PopulateEntity(dt, columns, objRow, fields, strIDField, keyField, keyValue, handler);
				}
			}
		}

		private void PopulateEntity(DataTable dt, List<string> columns, object objRow, DBFieldDescriptor[] fields, string strIDField, PopulateEntityHandler handler = null)
		{
			PopulateEntity(dt, columns, objRow, fields, strIDField, "", "", handler);
		}

		/// <summary>
		/// Builds one row from one entity and always adds it to dt in the finally block, even after
		/// an exception, so a failure leaves a partly filled row rather than none. A null or empty
		/// columns list means every column; otherwise only the listed ones are filled.
		/// </summary>
		private void PopulateEntity(DataTable dt, List<string> columns, object objRow, DBFieldDescriptor[] fields, string strIDField, string keyField, string keyValue, PopulateEntityHandler handler = null)
		{
			DataRow dr = dt.NewRow();
			try
			{
				foreach (DBFieldDescriptor desc in fields)
				{
					string strField = desc.ColumnName;
					// Descriptors whose column is absent from dt are skipped. A null value leaves
					// the cell at its default instead of overwriting it.
					if (dt.Columns.Contains(strField) && (columns == null || columns.Count == 0 || columns.Contains(strField)))
					{
						DataColumn dc = dt.Columns[strField];
						try
						{
							object value = desc.GetValue(objRow);
							if (value != null)
							{
								dr[dc] = value;
							}
						}
						catch (Exception ex)
						{
							// A failing field is logged to the debug output and skipped, so the
							// rest of the row is still filled.
							Debug.Write(ex);
						}
					}
				}
				// keyField is "" from the shorter overloads, so this stamp happens only when a
				// caller supplies a key column.
				if (keyField.Length > 0)
				{
					dr[keyField] = keyValue;
				}
				if (dt.Columns.Contains(ACTConnection.constACTEntityIDField))
				{
					// The ID is read by reflection through the property named strIDField, unboxed
					// as a Guid and written as hyphenated "D" text. A missing property or a
					// non-Guid value throws into the outer catch, and the row is still added.
					PropertyInfo idProp = objRow.GetType().GetProperty(strIDField);
					dr[ACTConnection.constACTEntityIDField] = ((Guid)idProp.GetValue(objRow, null)).ToString("D");
				}
				// Owner and link columns are filled only when reading. The owner login is resolved
				// from the entity's RecordManagerID property when that property exists.
				if (IsReader)
				{
					if (dt.Columns.Contains(ACTConnection.LinkColumnUser))
					{
						PropertyInfo ownIdProp = objRow.GetType().GetProperty("RecordManagerID");
						if (ownIdProp != null)
						{
							Guid ownId = (Guid)ownIdProp.GetValue(objRow, null);
							Act.Framework.Users.User own = GetUser(ownId);
							if (own != null)
							{
								dr[ACTConnection.LinkColumnUser] = own.UserLogOn;
							}
						}
					}
					#region Set Links
					// At most one of these casts succeeds, so only the matching entity branch
					// below runs. A type matching none of them leaves all parent links null.
					Group gLink = objRow as Group;
					Contact cLink = objRow as Contact;
					Company compLink = objRow as Company;
					Opportunity oppLink = objRow as Opportunity;
					CustomSubEntity cusLink = objRow as CustomSubEntity;
					Group gParLink = null;
					Contact cParLink = null;
					Company compParLink = null;
					Opportunity oppParLink = null;
					// Group memberships are computed only when all columns are requested or
					// MembershipGroups is named explicitly, since the lookups query ACT for each
					// contact.
					bool doMembership = ((columns == null || columns.Count == 0) || (columns.Contains(ACTConnection.MembershipGroups)));
					if (gLink != null)
					{
						gParLink = ACTFM.Groups.GetParentGroup(gLink);
					}
					if (compLink != null)
					{
						compParLink = ACTFM.Companies.GetParentCompany(compLink);
					}
					if (cLink != null)
					{
						System.Guid CompanyId = cLink.CompanyID;
						// A contact's parent company comes from its CompanyID. Any groups found
						// are not used as parent links for contacts.
						compParLink = LookupCompany(CompanyId);
						if (doMembership)
						{
							if (dt.Columns.Contains(ACTConnection.MembershipGroups))
							{
								GroupList groupsDyn = ACTFM.Groups.GetContactDynamicGroupMembership(cLink, null);
								GroupList groupsStat = ACTFM.Groups.GetGroupsByStaticContact(cLink, null);
								// Static groups are listed before dynamic ones and joined with
								// commas. For example, static "A" and dynamic "B" give "A,B".
								List<string> Memberships = new List<string>();
								foreach (Group g in groupsStat)
								{
									Memberships.Add(g.Name);
								}
								foreach (Group g in groupsDyn)
								{
									Memberships.Add(g.Name);
								}
								dr[ACTConnection.MembershipGroups] = Memberships.Join(",");
							}
						}
					}
					if (oppLink != null)
					{
						// An opportunity linked to several companies or contacts keeps only the
						// first of each as its parent link.
						CompanyList lstComp = oppLink.GetCompanies(null);
						if (lstComp != null && lstComp.Count > 0)
						{
							compParLink = lstComp[0];
						}
						ContactList lstCon = oppLink.GetContacts(null);
						if (lstCon != null && lstCon.Count > 0)
						{
							cParLink = lstCon[0];
						}
						if (doMembership)
						{
							if (dt.Columns.Contains(ACTConnection.MembershipGroups))
							{
								GroupList groupsStat = ACTFM.Groups.GetGroupsByStaticOpportunity(oppLink, null);
								List<string> Memberships = new List<string>();
								foreach (Group g in groupsStat)
								{
									Memberships.Add(g.Name);
								}
								dr[ACTConnection.MembershipGroups] = Memberships.Join(",");
							}
						}
					}
					if (cusLink != null)
					{
						// For a custom sub-entity, the first linked group, contact, company and
						// opportunity each become its parent link.
						GroupList lstGroup = cusLink.GetGroups(null);
						if (lstGroup != null && lstGroup.Count > 0)
						{
							gParLink = lstGroup[0];
						}
						ContactList lstCon = cusLink.GetContacts(null);
						if (lstCon != null && lstCon.Count > 0)
						{
							cParLink = lstCon[0];
						}
						CompanyList lstComp = cusLink.GetCompanies(null);
						if (lstComp != null && lstComp.Count > 0)
						{
							compParLink = lstComp[0];
						}
						OpportunityList lstOpp = cusLink.GetOpportunities(null);
						if (lstOpp != null && lstOpp.Count > 0)
						{
							oppParLink = lstOpp[0];
						}
					}

					// Each link block checks only that its GUID column exists and then also writes
					// the matching Name and OMID columns, so those must exist whenever the GUID
					// column does.
					if (cParLink != null && dr.Table.Columns.Contains(ACTConnection.LinkColumnContact_GUID))
					{
						dr[ACTConnection.LinkColumnContact_GUID] = cParLink.ID;
						dr[ACTConnection.LinkColumnContact_Name] = cParLink.FullName;
						if (m_OMID_Contact != null)
						{
							dr[ACTConnection.LinkColumnContact_OMID] = m_OMID_Contact.GetValue(cParLink).ToString();
						}
					}
					if (compParLink != null && dr.Table.Columns.Contains(ACTConnection.LinkColumnCompany_GUID))
					{
						dr[ACTConnection.LinkColumnCompany_GUID] = compParLink.ID;
						dr[ACTConnection.LinkColumnCompany_Name] = compParLink.Name;
						if (m_OMID_Company != null)
						{
							dr[ACTConnection.LinkColumnCompany_OMID] = m_OMID_Company.GetValue(compParLink).ToString();
						}
					}
					if (gParLink != null && dr.Table.Columns.Contains(ACTConnection.LinkColumnGroup_GUID))
					{
						dr[ACTConnection.LinkColumnGroup_GUID] = gParLink.ID;
						dr[ACTConnection.LinkColumnGroup_Name] = gParLink.Name;
					}
					if (oppParLink != null && dr.Table.Columns.Contains(ACTConnection.LinkColumnOpportunity_GUID))
					{
						dr[ACTConnection.LinkColumnOpportunity_GUID] = oppParLink.ID;
						dr[ACTConnection.LinkColumnOpportunity_Name] = oppParLink.Name;
						if (m_OMID_Opportunity != null)
						{
							dr[ACTConnection.LinkColumnOpportunity_OMID] = m_OMID_Opportunity.GetValue(oppParLink).ToString();
						}
					}
					#endregion
				}
				// The handler runs after all descriptor and link values are set, in both reader
				// and writer mode, so it can override any of them.
				if (handler != null)
				{
					handler(objRow, dr);
				}
			}
			catch (Exception ex)
			{
				// The error is printed to the console and swallowed; the finally block still adds
				// the row.
				Console.WriteLine(ex.ToString());
			}
			finally
			{
				dt.Rows.Add(dr);
			}
		}

		#endregion

		/// <summary>
		/// Every group is read, with no group filter applied.
		/// </summary>
		private void ReadGroups(DataTable dt, List<string> columns)
		{
			ICollection lGroup = ACTFM.Groups.GetGroups(null);
			DBFieldDescriptor[] fields = GetFields("Groups", ACTConnection.ACTDescriptorsGroups);

			PopulateTable(dt, columns, lGroup, fields, "ID");
		}

		private void ReadCompanies(DataTable dt, List<string> columns)
		{
			ICollection lComp = ACTFM.Companies.GetCompanies(null);
			DBFieldDescriptor[] fields = GetFields("Companies", ACTConnection.ACTDescriptorsCompanies);

			PopulateTable(dt, columns, lComp, fields, "ID");
		}

		private void ReadContacts(DataTable dt, List<string> columns)
		{
			// When the filter group is missing or has no contacts, every contact is read instead.
			// An empty filter group therefore exports everything rather than nothing.
			ContactList lstFilteredContacts = ReadingFilter();
			ICollection lCon = ((lstFilteredContacts != null && lstFilteredContacts.Count > 0) ? lstFilteredContacts : ACTFM.Contacts.GetContacts(null));
			DBFieldDescriptor[] fields = GetFields("Contacts", ACTConnection.ACTDescriptorsContacts);

			PopulateTable(dt, columns, lCon, fields, "ID");
		}

		/// <summary>
		/// Writes "$PUBLIC$" into __ACCESS_LEVEL__ only for contacts without limited access. For
		/// limited-access contacts the cell keeps its default.
		/// </summary>
		private void ReadContactHandler(object objRow, DataRow dr)
		{
			Contact con = objRow as Contact;
			if (con == null)
			{
				return;
			}
			// Only contacts without limited access are marked public.
			string strAccessLevel = "$PUBLIC$";
			if (!con.IsLimitedAccess())
			{
				dr["__ACCESS_LEVEL__"] = strAccessLevel;
			}
		}

		private void ReadOpportunities(DataTable dt, List<string> columns)
		{
			ICollection lOpp = ACTFM.Opportunities.GetOpportunities(null);
			DBFieldDescriptor[] fields = GetFields("Opportunities", ACTConnection.ACTDescriptorsOpportunities);
			
			// After the opportunity rows are added, the Products table of the same DataSet is
			// filled with only its description and unit price. dt must therefore belong to a
			// DataSet that contains a "Products" table.
			PopulateTable(dt, columns, lOpp, fields, "ID", ReadOpportunityHandler);

			DataTable dtProd = dt.DataSet.Tables["Products"];
			List<string> prodcols = new List<string>();
			prodcols.Add("PRODUCTDESCRIPTION");
			prodcols.Add("UNITPRICE");
			ReadProducts(dtProd, prodcols);
		}

		/// <summary>
		/// Fills the text columns that descriptors do not cover. Stage and process names are
		/// written only when a stage, and then a process, exist; STATUSTXT is always the status
		/// enum's name.
		/// </summary>
		private void ReadOpportunityHandler(object objRow, DataRow dr)
		{
			Opportunity opp = objRow as Opportunity;
			if (opp == null)
			{
				return;
			}
			Stage st = opp.Stage;
			if (st != null)
			{
				dr["STAGE"] = st.Name;
				Act.Framework.Opportunities.Process p = st.Process;
				if (p != null)
				{
					dr["PROCESS"] = p.Name;
				}
			}
			dr["STATUSTXT"] = opp.Status.ToString();
		}

		/// <summary>
		/// Adds one row per history and removes, right after adding, every row whose links do not
		/// check out. When objParent is given, the history must list that parent among its own
		/// contacts, companies, opportunities or groups, or the row is dropped. When objParent is
		/// null, the first linked entity of each kind is used. Any exception also drops the row.
		/// </summary>
		private void PopulateHistoriesTable(DataTable dt, List<string> columns, HistoryList lst, object objParent)
		{
			if (lst == null || lst.Count == 0)
			{
				return;
			}
			IEnumerator histcount = lst.GetEnumerator();
			while (histcount.MoveNext())
			{
				DataRow dr = dt.NewRow();
				bool deleted = false;
				try
				{
					History h = (History)histcount.Current;
					// Columns set here without a Contains check, such as HISTORY_TYPE and the
					// ATTACHMENT columns, must exist in dt. A missing one throws and the row is
					// removed.
					dr["HISTORY_TYPE"] = h.HistoryType.Name;
					if (dr.Table.Columns.Contains("ACTIVITY_TYPE"))
					{
						dr["ACTIVITY_TYPE"] = h.HistoryType.ActivityTypeName;
					}
					dr["REGARDING"] = h.Regarding;
					dr["DETAILS"] = h.Details;
					dr["START_TIME"] = h.StartTime;
					dr["END_TIME"] = h.EndTime;
					if (h.Attachment != null)
					{
						dr["ATTACHMENT_NAME"] = h.Attachment.DisplayName;
						dr["ATTACHMENT_FILENAME"] = h.Attachment.FileName;
						dr["ATTACHMENT_SHORTCUT"] = h.Attachment.Shortcut;
					}
					dr[ACTConnection.constACTEntityIDField] = h.ID;

					if (IsReader)
					{
						// A failed owner lookup is ignored so it cannot cause the row to be
						// dropped.
						try
						{
							Act.Framework.Users.User own = GetUser(h.ManageUserID);
							if (own != null)
							{
								dr[ACTConnection.LinkColumnUser] = own.UserLogOn;
							}
						}
						catch { }
					
						Contact cLink = null;
						Company compLink = null;
						Group gLink = null;
						Opportunity oppLink = null;
						if (objParent != null)
						{
							cLink = objParent as Contact;
							compLink = objParent as Company;
							gLink = objParent as Group;
							oppLink = objParent as Opportunity;
						}
						else
						{
							// Without a parent, links come from the history's own lists. The
							// Contains checks below then always pass, and no row is dropped for
							// missing links.
							if (h.ContactList.Count > 0)
							{
								cLink = h.ContactList[0];
							}
							if (h.CompanyList.Count > 0)
							{
								compLink = h.CompanyList[0];
							}
							if (h.OpportunityList.Count > 0)
							{
								oppLink = h.OpportunityList[0];
							}
							if (h.GroupList.Count > 0)
							{
								gLink = h.GroupList[0];
							}
						}
						if (cLink != null)
						{
							// A parent that is not among the history's contacts marks the row for
							// removal. The same rule applies to companies, opportunities and
							// groups below.
							if (h.ContactList != null && h.ContactList.Contains(cLink))
							{
								dr[ACTConnection.LinkColumnContact_GUID] = cLink.ID;
								dr[ACTConnection.LinkColumnContact_Name] = cLink.FullName;
								if (m_OMID_Contact != null)
								{
									dr[ACTConnection.LinkColumnContact_OMID] = m_OMID_Contact.GetValue(cLink).ToString();
								}
							}
							else
							{
								deleted = true;
							}
						}
						if (compLink != null)
						{
							if (h.CompanyList != null && h.CompanyList.Contains(compLink))
							{
								dr[ACTConnection.LinkColumnCompany_GUID] = compLink.ID;
								dr[ACTConnection.LinkColumnCompany_Name] = compLink.Name;
								if (m_OMID_Company != null)
								{
									dr[ACTConnection.LinkColumnCompany_OMID] = m_OMID_Company.GetValue(compLink).ToString();
								}
							}
							else
							{
								deleted = true;
							}
						}
						if (oppLink != null)
						{
							if (h.OpportunityList != null && h.OpportunityList.Contains(oppLink))
							{
								dr[ACTConnection.LinkColumnOpportunity_GUID] = oppLink.ID;
								dr[ACTConnection.LinkColumnOpportunity_Name] = oppLink.Name;
								if (m_OMID_Opportunity != null)
								{
									dr[ACTConnection.LinkColumnOpportunity_OMID] = m_OMID_Opportunity.GetValue(oppLink).ToString();
								}
							}
							else
							{
								deleted = true;
							}
						}
						if (gLink != null)
						{
							if (h.GroupList != null && h.GroupList.Contains(gLink))
							{
								dr[ACTConnection.LinkColumnGroup_GUID] = gLink.ID;
								dr[ACTConnection.LinkColumnGroup_Name] = gLink.Name;
							}
							else
							{
								deleted = true;
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Any failure while reading the history, including a cast to History that
					// fails, marks the row for removal.
					deleted = true;
					Trace.WriteLine(ex.ToString());
				}
				finally
				{
					// The row is added first so that Delete acts on an attached row. For a newly
					// added row this removes it from the table.
					dt.Rows.Add(dr);
					if (deleted)
					{
						/**
						 * This row is bogus, because it's missing a join to a valid company, contact, group or opportunity,
						 * so we'll get rid of it right here.
						 */
						dr.Delete(); //equiv to: dr.Table.Rows.Remove(dr);
					}
				}
			}
		}

		/// <summary>
		/// Loads the table with History and Attachment information
		/// </summary>
		/// <param name="dt">The table to be loaded with history data</param>
		/// <param name="columns">A list of the columns that are needed to be loaded in the table</param>
		private void ReadHistory(DataTable dt, List<string> columns)
		{
			// Delegates to the overload that takes a row-builder callback, passing
			// PopulateHistoriesTable as that callback.
			ReadHistory(dt, columns, this.PopulateHistoriesTable);
		}
	}
}
