/*
 * Connects the generic DAConnection data-access layer to an Act! database through the Act!
 * framework. It logs on and builds a schema DataSet for groups, companies, contacts, history,
 * notes, activities, opportunities, products and custom sub-entities. It then reads records into
 * those tables and writes changed rows back. Most columns come from framework field descriptors
 * fetched by reflection, while history, notes, activities and products are built by hand. Reads,
 * validation and writes dispatch on the table name, and writes choose create, update or delete
 * from the row state. Every member shares the session in ACTFM, so _Open must succeed first, and
 * _ReadSchema must run before opportunity column names resolve.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using EVRIVIK.Common;
using DaltaLio.DL.DataAccess;
using Act.Framework;
using System.Diagnostics;
using Act.Framework.Activities;
using Act.Framework.Database;
using EVRIVIK.Reflection;
using DaltaLio.Support;
using EVRIVIK.DataAccess;
using Act.Shared.Collections;
using Framework = Act.Framework;



namespace DaltaLio.DL.ACT.DataAccess
{
	/// <summary>
	/// The protected overrides are the entry points the base class calls. Every other member is a
	/// private helper shared by schema building, reading, validation and writing.
	/// </summary>
	public class ACTConnection : DAConnection
	{
		/// <summary>
		/// Orders field descriptors by their DisplayName, so GetFields returns them in caption
		/// order rather than framework order. Both arguments must be DBFieldDescriptor instances,
		/// or the casts throw InvalidCastException.
		/// </summary>
		private class FieldComparer : System.Collections.IComparer
		{
          public int Compare(Object x, Object y)
          {
            Framework.ComponentModel.DBFieldDescriptor one = (Framework.ComponentModel.DBFieldDescriptor)x;
            Framework.ComponentModel.DBFieldDescriptor two = (Framework.ComponentModel.DBFieldDescriptor)y;
            // String.CompareTo is a culture-sensitive comparison, so the caption order follows the
            // current culture's sorting rules.
            return one.DisplayName.CompareTo(two.DisplayName);
          }
        }

		/// <summary>
		/// Describes one column of a table built by hand rather than from framework descriptors.
		/// BuildManualTable turns each instance into a DataColumn, in array order.
		/// </summary>
		private class ManualDataField
		{
			public string FieldName;
			public string DisplayName;
			public Type DataType;
			public DASchema.ColumnRequiredStatus Required;
			/// <summary>
			/// Marks the field as part of the primary key. A table whose fields have no key goes
			/// into add-only mode in BuildManualTable.
			/// </summary>
			public bool Key;
			/// <summary>
			/// Stays null unless the caller assigns a list after construction; a null list is
			/// passed straight on to the column properties.
			/// </summary>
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

		/// <summary>
		/// Names of the DataTables exposed to the base class. _ReadTable, _WriteTable and
		/// _ValidateTableRow switch on these exact strings, so changing one changes which branch a
		/// table reaches.
		/// </summary>
		private const string TableGroups = "Groups";
		private const string TableCompanies = "Companies";
		private const string TableContacts = "Contacts";
		private const string TableHistory = "History";
		private const string TableNotes = "Notes";
		private const string TableOpportunities = "Opportunities";
		private const string TableActivities = "Activities";
		private const string TableProducts = "Products";
		private const string TableCompanyHistories = "Histories for Companies";
		private const string TableCompanyNotes = "Notes for Companies";
		private const string TableContactHistories = "Histories for Contacts";
		private const string TableContactNotes = "Notes for Contacts";

		/// <summary>
		/// Used both as the caption of group link columns and as the name of the extra Contacts
		/// column that WriteContacts reads to add a contact to groups.
		/// </summary>
		private const string constACTGroupField = "Link To: Group";
		/// <summary>
		/// Name of the hidden column that holds each record's Guid as text in "D" form (hyphenated,
		/// no braces). The writers parse it back with new Guid to fetch the record they update or
		/// delete.
		/// </summary>
		private const string constACTEntityIDField = "__RECORD_ID__";

		/// <summary>
		/// Property names on ActFramework that GetFields reads by reflection; each must match a
		/// framework manager property exactly, or the lookup yields null.
		/// </summary>
		private const string ACTManagerCompanies = "Companies";
		private const string ACTManagerContacts = "Contacts";
		private const string ACTManagerActivities = "Activities";
		private const string ACTManagerHistories = "Histories";
		private const string ACTManagerOpportunities = "Opportunities";
		private const string ACTManagerGroups = "Groups";
		private const string ACTManagerNotes = "Notes";
		private const string ACTManagerProducts = "Products";

		/// <summary>
		/// Link columns on hand-built and custom tables. They hold a contact full name, a company
		/// name and a group name, which the writers resolve through the Lookup methods.
		/// </summary>
		private const string LinkColumnContact = "RECORD_CONTACT";
		private const string LinkColumnCompany = "RECORD_COMPANY";
		private const string LinkColumnGroup = "RECORD_GROUP";
		
		/// <summary>
		/// Parameterless methods invoked by reflection on the matching manager; each must return a
		/// DBFieldDescriptor array. Several managers share the name GetFieldDescriptors.
		/// </summary>
		private const string ACTDescriptorsCompanies = "GetCompanyFieldDescriptors";
		private const string ACTDescriptorsContacts = "GetContactFieldDescriptors";
		private const string ACTDescriptorsActivities = "GetFieldDescriptors";
		private const string ACTDescriptorsHistories = "GetFieldDescriptors";
		private const string ACTDescriptorsOpportunities = "GetOpportunityFieldDescriptors";
		private const string ACTDescriptorsGroups = "GetGroupFieldDescriptors";
		private const string ACTDescriptorsNotes = "GetFieldDescriptors";
		private const string ACTDescriptorsProducts = "GetOpportunityProductFieldDescriptors";

		private const string ACTTableCompanies = "TBL_COMPANY";
		private const string ACTTableContacts = "TBL_CONTACT";
		private const string ACTTableActivities = "TBL_ACTIVITY";
		private const string ACTTableHistories = "TBL_HISTORY";
		private const string ACTTableOpportunities = "TBL_OPPORTUNITY";
		private const string ACTTableGroups = "TBL_GROUP";
		private const string ACTTableNotes = "TBL_NOTES";
		private const string ACTTableProducts = "TBL_OPPORTUNITY_PRODUCT";

		/// <summary>
		/// Name of the Guid property that PopulateTable reads by reflection to fill the hidden ID
		/// column; activities use a different property name.
		/// </summary>
		private const string ACTIDCompany = "ID";
		private const string ACTIDContact = "ID";
		private const string ACTIDActivity = "ActivityId";
		private const string ACTIDHistory = "ID";
		private const string ACTIDOpprtunity = "ID";
		private const string ACTIDNote = "ID";
		private const string ACTIDGroup = "ID";
		private const string ACTIDProduct = "ID";
		private const string ACTIDCustom = "ID";

		/// <summary>
		/// Separates the bracketed table name from the column name. Whether a column name contains
		/// it is how the code tells a full name from a plain one.
		/// </summary>
		private const string ACTTableNameSeparator = "@";

		/// <summary>
		/// Custom sub-entity tables are named with this prefix, a space and the entity name: entity
		/// "Projects" becomes table "Custom Projects".
		/// </summary>
		private const string CustomTablePrefix = "Custom";

		/// <summary>
		/// Extra opportunity columns that no descriptor backs. PopulateTable never fills them, and
		/// WriteOpportunities reads them to add one product line per row.
		/// </summary>
		private const string ACTFieldProduct = "__OPP_PROD__";
		private const string ACTFieldProductPrice = "__OPP_PRODPRICE__";
		private const string ACTFieldProductQuantity = "__OPP_PRODQTY__";
		private const string ACTFieldProductCost = "__OPP_PRODCOST__";
		private const string ACTFieldProductDiscount = "__OPP_PRODDISCOUNT_";

		/// <summary>
		/// Column names of the hand-built Products table; they match the field names in
		/// AppendProductsTable.
		/// </summary>
		private const string FieldDesProdDescription = "PRODUCTDESCRIPTION";
		private const string FieldDesProdItemNumber = "PRODUCTCODE";
		private const string FieldDesProdCost = "UNITCOST";
		private const string FieldDesProdPrice = "UNITPRICE";

		/// <summary>
		/// The logged-on framework session, which is null while the connection is closed; every
		/// schema, read and write method goes through it.
		/// </summary>
		private Framework.ActFramework ACTFM;
		/// <summary>
		/// Product cache keyed by product ID. ReadProducts replaces it and WriteProducts adds to
		/// it; GetProductByName searches it.
		/// </summary>
		private Dictionary<Guid, Framework.Opportunities.Product> _cachedProducts;

		/// <summary>
		/// Table name that the opportunity descriptors give to contact columns, found by
		/// InitOpportunitiesSchema. Until then it is "", and FullColumnName("", "FULLNAME") gives
		/// plain "FULLNAME".
		/// </summary>
		private string m_strOpportContactTableName = "";
		// ------------------------------
		// Connection
		// ------------------------------

		public ACTConnection(DAConnectionInfo daConnectionInfo)
			: base(daConnectionInfo)
		{
		}

		// --------------------------
		// utility functions
		// --------------------------
		private string FullColumnName(string tableName, string columnName)
		{
			// Brackets are stripped first so an already bracketed name is not wrapped twice. For
			// example, ("TBL_OPPORTUNITY", "NAME") gives "[TBL_OPPORTUNITY]@NAME", and ("",
			// "NAME") gives "NAME".
			tableName = tableName.Replace("[", "").Replace("]", "");
			string strFullColName = columnName;
			// An empty table name leaves the plain column name; this is how opportunity columns
			// keep working before the contact table name is known.
			if (tableName.Length > 0)
			{
				strFullColName = String.Format("[{0}]{1}{2}", tableName, ACTTableNameSeparator, columnName);
			}
			return strFullColName;
		}

		private string GetShortColumnName(string columnName)
		{
			// Keeps the text after the first separator: "[TBL_OPPORTUNITY]@NAME" becomes "NAME". A
			// name without a separator comes back unchanged.
			if (columnName.Contains(ACTTableNameSeparator))
			{
				columnName = columnName.Substring(columnName.IndexOf(ACTTableNameSeparator) + 1);
			}
			return columnName;
		}

		// --------------------------------
		// Base method implementation
		// --------------------------------
		protected override bool _Open()
		{
			// Releases any previous session first, so a reopen logs off and disposes the old
			// framework instance before creating a new one.
			_Close();

			ACTFM = new Framework.ActFramework();
			ActConnectionInfo conInfo = (ActConnectionInfo)ConnectionInfo;
			String database = conInfo.Database;
			String userid = conInfo.UserId;
			String password = conInfo.Password;

			try
			{
				// Credentials come from the ActConnectionInfo held by the base class; the cast
				// throws if another DAConnectionInfo type was supplied.
				ACTFM.LogOn(database, userid, password);
			}
			catch (Exception exLogon)
			{
				// Clears the field before rethrowing, so _Close and later calls see the connection
				// as closed.
				ACTFM = null;
				throw exLogon;
			}

			// The database schema version is compared with the version of this code on the major
			// part only.
			EVRIVIK.Reflection.Version dbVersion = new EVRIVIK.Reflection.Version(ACTFM.ActDatabase.SchemaVersion);

			// Check to make sure code is same as or above db.  For the case to connect to remotely shared Act! 10, we want this code to be version 11.
			if (EVRIVIK.Reflection.Version.Load().Major < dbVersion.Major)
			{
				// The new session is closed, and false is returned instead of an exception when
				// the database's major schema version is higher than this code's.
				_Close();
				return false;
			}

			// The result follows the framework's own logged-on flag after a successful LogOn.
			return ACTFM.IsLoggedOn;
		}

		protected override void _Close()
		{
			// Does nothing when already closed. LogOff failures are ignored so that Dispose still
			// runs and the field is always cleared.
			if (ACTFM != null)
			{
				try { ACTFM.LogOff(); }
				catch { }

				ACTFM.Dispose();
				ACTFM = null;
			}
		}


		/// <summary>
		/// Static helper that needs no open connection. It creates a temporary framework, reads the
		/// preferences' MRU list and returns its first entry, or "" when the list is empty.
		/// </summary>
		public static string GetLastUsedDatabase()
		{
			// The using block disposes the temporary framework on both return paths.
			using (Framework.ActFramework fm = new Framework.ActFramework())
			{
				var sc = fm.Preferences.GetMRU();
				if (sc.StringCollection.Count > 0)
				{
					return sc.StringCollection[0];
				}
				return "";
			}
		}



		/// <summary>
		/// Reads the manager property named strManagerName from ACTFM, then invokes its
		/// parameterless descriptor method by name. For example, ("Opportunities",
		/// "GetOpportunityFieldDescriptors") returns the opportunity descriptors sorted by caption.
		/// </summary>
		private Framework.ComponentModel.DBFieldDescriptor[] GetFields(string strManagerName, string strDescriptorsName)
		{
			var objManager = ACTFM.GetType().GetProperty(strManagerName).GetValue(ACTFM, null);
			// new Type[0] selects the overload with no parameters; a missing method name makes
			// GetMethod return null, and the Invoke call then throws NullReferenceException.
			Framework.ComponentModel.DBFieldDescriptor[] fields = (Framework.ComponentModel.DBFieldDescriptor[])objManager.GetType().GetMethod(strDescriptorsName, new Type[0]).Invoke(objManager, new object[0]);
			// Sorts the returned array in place, so callers see descriptors in display-name order.
			Array.Sort(fields, new FieldComparer());
			return fields;
		}

		/// <summary>
		/// Caching the schema metadata doesn't seem to help performance because the schema data
		/// is quickly cached as it is read.
		/// </summary>
		private Framework.MetaData.Column GetMetaData(Framework.ComponentModel.DBFieldDescriptor fld)
		{
			// A descriptor without a column or table name has no metadata; AddColumn then logs
			// "Meta data not found." and skips the length and nullability settings.
			if (fld.ColumnName == null || fld.TableName == null)
			{
				return null;
			}

			// Uppercased, and only the part after the last dot is kept, so "dbo.tbl_company" looks
			// up "TBL_COMPANY".
			string strTableName = fld.TableName.ToUpper();
			int intDotPos = strTableName.LastIndexOf('.');
			if (intDotPos != -1)
			{
				strTableName = strTableName.Substring(intDotPos + 1);
			}

			// An unknown table gives null, which callers treat as "no metadata".
			Framework.MetaData.Table tblSchemaName = (Framework.MetaData.Table)ACTFM.SchemaMetaData.TableByName[strTableName];
			if (tblSchemaName == null)
			{
				return null;
			}

			// The column lookup uses the descriptor's column name as it is, without changing its
			// case.
			return (Framework.MetaData.Column)tblSchemaName.ColumnByName[fld.ColumnName];
		}

		/// <summary>
		/// Builds one table from the framework descriptors. For companies, contacts, groups and
		/// opportunities, the preordered columns go in first; the remaining descriptors follow in
		/// caption order, and AddColumn's duplicate check skips those already added. The hidden ID
		/// column comes last.
		/// </summary>
		private DataTable AppendTable(string strManagerName, string strDescriptorsName, string strTableName)
		{
			DataTable objTable = new DataTable(strTableName);

			Framework.ComponentModel.DBFieldDescriptor[] fields = GetFields(strManagerName, strDescriptorsName);

			// The column order will be defined when DaltaLio loads.
			bool blnFullColNames = false;
			if (strTableName == TableCompanies)
			{
				InitCompaniesSchema(objTable, fields);
			}
			else if (strTableName == TableContacts)
			{
				InitContactsSchema(objTable, fields);
			}
			else if (strTableName == TableGroups)
			{
				InitGroupsSchema(objTable, fields);
			}
			else if (strTableName == TableOpportunities)
			{
				InitOpportunitiesSchema(objTable, fields);
				// Opportunity descriptors span several tables that share column names such as
				// NAME, so full names like "[PROCESS]@NAME" and "[STAGE]@NAME" keep them apart.
				blnFullColNames = true;
			}

			//
			// Add ACT! fields as columns.
			//
			foreach (Framework.ComponentModel.DBFieldDescriptor fld in fields)
			{

				if (blnFullColNames)
				{
					// A non-empty third argument only switches AddColumn to full naming; AddColumn
					// builds the name from the descriptor's own TableName.
					AddColumn(objTable, fld, fld.TableName);
				}
				else
				{
					AddColumn(objTable, fld);
				}
			}

			//
			// Add "hidden" IDColumn column which is used to track the identity field of the ACT table.
			//
			DataColumn idCol = objTable.Columns.Add(constACTEntityIDField);
			// The ID column keeps the default string type and is excluded from mapping;
			// PopulateTable fills it with the record Guid text.
			DASchema.ColumnProperties colProp = DASchema.AccessColumnProperties(idCol);
			colProp.ExcludeFromMapping = true;

			return objTable;
		}

		/// <summary>
		/// A null array gives an empty list; each element becomes its ToString text.
		/// </summary>
		private List<string> ArrayToList(object[] ar)
		{
			List<string> list = new List<string>();
			if (ar != null)
			{
				for (int i = 0; i < ar.Length; i++)
				{
					list.Add(ar[i].ToString());
				}
			}
			return list;
		}

		private void InitCompaniesSchema(DataTable dt, Framework.ComponentModel.DBFieldDescriptor[] objDescriptors)
		{
			// These company columns lead the table in this order. A name that no descriptor
			// carries is skipped, with no error raised.
			string[] arrPreorderedColumns = {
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
				"SICCODE",
				"DIVISION",
				"TERRITORY",
				"REGION",
                "NUMEMPLOYEES",
				"REVENUE"
          };

			InitPreorderedSchema(dt, objDescriptors, arrPreorderedColumns);
		}

		private void InitContactsSchema(DataTable dt, Framework.ComponentModel.DBFieldDescriptor[] objDescriptors)
		{
				// Contact columns placed first, in this order; the remaining contact descriptors
				// follow them in caption order.
				string[] arrPreorderedColumns = {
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

			InitPreorderedSchema(dt, objDescriptors, arrPreorderedColumns);
		}

		private void InitGroupsSchema(DataTable dt, Framework.ComponentModel.DBFieldDescriptor[] objDescriptors)
		{
			// Groups lead with name and description; the other group descriptors follow.
			string[] arrPreorderedColumns = {
				"NAME",
				"DESCRIPTION"
			};

			InitPreorderedSchema(dt, objDescriptors, arrPreorderedColumns);
		}

		private void InitOpportunitiesSchema(DataTable dt, Framework.ComponentModel.DBFieldDescriptor[] objDescriptors)
		{
			// find contact table name - exchange/owa will have different table name than other provider
			foreach (Framework.ComponentModel.DBFieldDescriptor fld in objDescriptors)
			{
				// The contact table is taken from the first descriptor whose column is FULLNAME.
				// If none matches, the field keeps its earlier value, which is "" on a fresh
				// connection.
				if (fld.ColumnName == "FULLNAME")
				{
					m_strOpportContactTableName = fld.TableName;
					break;
				}
			}

			// Every entry is a full name, so InitPreorderedSchema matches it against
			// FullColumnName(descriptor table, descriptor column). The other table names in the
			// list must equal the descriptors' table names, after bracket stripping, for the
			// entries to match.
			string[] arrPreorderedColumns = {
				FullColumnName(ACTTableOpportunities, "NAME"),
				FullColumnName(m_strOpportContactTableName, "FULLNAME"),
              FullColumnName(m_strOpportContactTableName, "COMPANYNAME"),
				FullColumnName(ACTTableOpportunities, "STATUSNUM"),
				FullColumnName("AW", "NAME"),
              FullColumnName("PROCESS", "NAME"),
              FullColumnName("STAGE", "NAME"),
				FullColumnName(ACTTableOpportunities, "PROBABILITYPCT"),
				FullColumnName(ACTTableOpportunities, "DAYSOPEN"),
				FullColumnName(ACTTableOpportunities, "ESTIMATEDCLOSEDATE"),
				FullColumnName(ACTTableOpportunities, "GROSSMARGINAMT"),
				FullColumnName(ACTTableOpportunities, "WEIGHTEDAMT"),
				FullColumnName(ACTTableOpportunities, "ISPRIVATE"),
				FullColumnName(ACTTableOpportunities, "DETAILS"),
				FullColumnName(ACTTableOpportunities, "OPENDATE"),
				FullColumnName(ACTTableOpportunities, "ACTUALCLOSEDATE"),
				FullColumnName(ACTTableOpportunities, "CLOSEREASON"),
				FullColumnName(ACTTableOpportunities, "CREATEDATE"),
				FullColumnName(ACTTableOpportunities, "EDITDATE"),
				FullColumnName(ACTTableOpportunities, "SOURCE"),
				FullColumnName("MANAGER", "NAME"),
				FullColumnName("CREATOR", "NAME"),
				FullColumnName(ACTTableOpportunities, "COMPETITOR"),
				FullColumnName(ACTTableOpportunities, "USER1"),
				FullColumnName(ACTTableOpportunities, "USER2"),
				FullColumnName(ACTTableOpportunities, "USER3"),
				FullColumnName(ACTTableOpportunities, "USER4"),
				FullColumnName(ACTTableOpportunities, "USER5"),
				FullColumnName(ACTTableOpportunities, "USER6"),
				FullColumnName(ACTTableOpportunities, "USER7"),
				FullColumnName(ACTTableOpportunities, "USER8"),
			};

			// The preordered columns are added here, so the product columns below follow them;
			// AppendTable then appends the remaining descriptors.
			InitPreorderedSchema(dt, objDescriptors, arrPreorderedColumns);

			// Friendly names for the contact--in the schema, the table name is the same, but the actual data have a different name
			dt.Columns[FullColumnName(m_strOpportContactTableName, "FULLNAME")].Caption = "Link To: Contact";
			// Both caption lookups need the contact columns to exist; InitPreorderedSchema adds
			// them only if the descriptors carry FULLNAME and COMPANYNAME for the contact table.
			dt.Columns[FullColumnName(m_strOpportContactTableName, "COMPANYNAME")].Caption = "Link To: Company";

            //Adding product information in opportunity table
            DataColumn dtcProdName = new DataColumn(ACTFieldProduct);
            // The product name column is text, and the next four (price, quantity, cost, discount)
            // are decimals; WriteOpportunities unboxes them as decimal.
            dtcProdName.DataType = Type.GetType("System.String");
            dtcProdName.Caption = "Opportunity Product";
            dt.Columns.Add(dtcProdName);

            DataColumn dtcProdPrice = new DataColumn(ACTFieldProductPrice);
            dtcProdPrice.DataType = Type.GetType("System.Decimal");
            dtcProdPrice.Caption = "Opportunity Product Price";
            dt.Columns.Add(dtcProdPrice);

            DataColumn dtcProdQty = new DataColumn(ACTFieldProductQuantity);
            dtcProdQty.DataType = Type.GetType("System.Decimal");
            dtcProdQty.Caption = "Opportunity Product Quantity";
            dt.Columns.Add(dtcProdQty);

            DataColumn dtcProdCost = new DataColumn(ACTFieldProductCost);
            dtcProdCost.DataType = Type.GetType("System.Decimal");
            dtcProdCost.Caption = "Opportunity Product Cost";
            dt.Columns.Add(dtcProdCost);

            DataColumn dtcProdDiscount = new DataColumn(ACTFieldProductDiscount);
            dtcProdDiscount.DataType = Type.GetType("System.Decimal");
            dtcProdDiscount.Caption = "Opportunity Product Discount";
            dt.Columns.Add(dtcProdDiscount);

        }

		/// <summary>
		/// Sets pick values on opportunity columns. Status lists every OpportunityStatus name plus
		/// "ClosedWon" and "ClosedLost", which WriteOpportunities maps back to "Won" and "Lost".
		/// Source, close reason and user fields take their lists from the framework.
		/// </summary>
		private void HandleOpportunityPossibleValues(DataTable dt)
		{
			List<string> lstPossibleValues = new List<string>();
			DataColumn col = dt.Columns[FullColumnName(ACTTableOpportunities, "STATUSNUM")];
			// The instance only supplies the enum type to Enum.GetValues; each value is added by
			// its name.
			Framework.Opportunities.OpportunityStatus os = new Framework.Opportunities.OpportunityStatus();
			foreach (object o in Enum.GetValues(os.GetType()))
			{
				string _status = o.ToString();
				lstPossibleValues.Add(_status);
			}
			lstPossibleValues.Add("ClosedWon");
			lstPossibleValues.Add("ClosedLost");

			DASchema.ColumnProperties cp = DASchema.AccessColumnProperties(col);
			cp.PossibleValues = lstPossibleValues;
			// Takes MaxLength from the DataColumn, which OverrideColumn set to 60 for the status
			// column.
			cp.FieldSize = col.MaxLength;

			col = dt.Columns[FullColumnName(ACTTableOpportunities, "SOURCE")];
			// Lists from the framework go through ArrayToList, so a null array leaves an empty
			// list rather than null.
			DASchema.AccessColumnProperties(col).PossibleValues = ArrayToList(ACTFM.Opportunities.GetSources());

			col = dt.Columns[FullColumnName(ACTTableOpportunities, "CLOSEREASON")];
			DASchema.AccessColumnProperties(col).PossibleValues = ArrayToList(ACTFM.Opportunities.GetReasons());

			col = dt.Columns[FullColumnName(ACTTableOpportunities, "CLOSEREASON")];
			string strField;
			// User fields 1 through 7 get a pick list only when the framework returns at least one
			// value; otherwise the column keeps no PossibleValues.
			for (int i = 1; i <= 7; i++)
			{
				strField = String.Format("USER{0}", i);
				lstPossibleValues = ArrayToList(ACTFM.Opportunities.GetUserFieldValues(i));
				if (lstPossibleValues.Count > 0)
				{
					col = dt.Columns[FullColumnName(ACTTableOpportunities, strField)];
					DASchema.AccessColumnProperties(col).PossibleValues = lstPossibleValues;
				}
			}
		}


		/// <summary>
		/// Adds the named columns in array order. For each name, the descriptors are scanned and
		/// the first match is added. Names containing "@" are compared as full names and the others
		/// by ColumnName alone. A name that matches nothing adds no column.
		/// </summary>
		private void InitPreorderedSchema(DataTable dt, Framework.ComponentModel.DBFieldDescriptor[] objDescriptors, string[] arrPreorderedColumns)
		{
			bool blnMatched = false;
			bool blnFullColName = false;
			DataColumn dc = null;
			foreach (string strColumnName in arrPreorderedColumns)
			{
				foreach (Framework.ComponentModel.DBFieldDescriptor fld in objDescriptors)
				{
					// Recomputed per descriptor but depends only on the wanted name; for example,
					// "[TBL_OPPORTUNITY]@NAME" takes the full-name branch.
					blnFullColName = (strColumnName.Contains(ACTTableNameSeparator));
					if (blnFullColName)
					{
						blnMatched = (FullColumnName(fld.TableName, fld.ColumnName) == strColumnName);
					}
					else
					{
						blnMatched = (fld.ColumnName == strColumnName);
					}

					if (blnMatched)
					{
						if (blnFullColName)
						{
							// Passing the descriptor's table name turns on full naming in
							// AddColumn, so the column name equals the string just matched.
							dc = AddColumn(dt, fld, fld.TableName);
						}
						else
						{
							dc = AddColumn(dt, fld);
						}

						// AddColumn returns null for duplicates, pictures, Guid-typed and
						// design-time fields. The scan for this name then stops, and no mapping
						// flag or pick values are set.
						if (dc == null)
						{
							break;
						}
						// Preordered columns are put back into mapping even when AddColumn
						// excluded them for being read-only.
						DASchema.AccessColumnProperties(dc).ExcludeFromMapping = false;

						List<string> lstPossibleValues = new List<string>();


						// set the possible values for select list fields
						Framework.PickLists.PickList pickList = ACTFM.PickLists.GetPickList(fld);
						// Only closed pick lists, ones neither auto-insert nor editable, become
						// PossibleValues; an open list leaves the column free text.
						if (pickList != null)
						{
							// vw_ACT60_ADMIN_PICKDETAIL has
							// PL_AUTO_INSERT matches pickList.IsAutoInsert
							// PL_EDITABLE matches pickList.IsEditable
							if (!pickList.IsAutoInsert && !pickList.IsEditable)
							{
								// Each item's Value becomes its ToString text in list order.
								foreach (Framework.PickLists.PickListItem pli in pickList.Items)
								{
									lstPossibleValues.Add(pli.Value.ToString());
								}
							}
						}

						// An empty list is not assigned, so the column keeps whatever
						// PossibleValues it had.
						if (lstPossibleValues.Count > 0)
						{
							DASchema.AccessColumnProperties(dc).PossibleValues = lstPossibleValues;
						}

						break;
					}
				}
			}
		}


		/// <summary>
		/// Override columns data type as needed 
		/// </summary>
		private DataColumn OverrideColumn(DataColumn dc, string tableName)
		{
			// Applies only to the Opportunities table. The stage name and status columns become
			// strings of up to 60 characters, whatever the descriptor type, so status is handled
			// by name as in HandleOpportunityPossibleValues.
			if (tableName == TableOpportunities && dc.ColumnName == FullColumnName("STAGE", "NAME"))
			{
				dc.DataType = typeof(string);
				dc.MaxLength = 60;
			}
			else if (tableName == TableOpportunities && dc.ColumnName == FullColumnName(ACTTableOpportunities, "STATUSNUM"))
			{
				// Opportunity status is defined as: http://www.act.com/enus/sales-tips/act-100-2014-status-pipeline/
				dc.DataType = typeof(string);
				dc.MaxLength = 60;
			}
			return dc;
		}

		/// <summary>
		/// Plain-name overload: an empty table name keeps the descriptor's ColumnName as the column
		/// name.
		/// </summary>
		private DataColumn AddColumn(DataTable dt, Framework.ComponentModel.DBFieldDescriptor field)
		{
			return AddColumn(dt, field, "");
		}

		/// <summary>
		/// Creates one column from a descriptor and returns it, or returns null without adding
		/// anything. The name is the plain column name or the full name when tableName is
		/// non-empty. Type, caption, read-only flag and business usage come from the descriptor;
		/// length, nullability and blank rules come from schema metadata for string columns.
		/// </summary>
		private DataColumn AddColumn(DataTable dt, Framework.ComponentModel.DBFieldDescriptor field, string tableName)
		{

			string strColName = field.ColumnName;
			if (tableName.Length > 0)
			{
				strColName = FullColumnName(field.TableName, field.ColumnName);
			}

			// Check that there is not already a column named "columnName"
			if (dt.Columns.Contains(strColName))
				return null;

			// Picture fields are recognised by the lowercase text of their field type and are
			// never added.
			if (field.ACTFieldType.ToString().ToLower() == "picture")
			{
				return null;
			}

			// Any Guid-typed property is dropped, which also keeps record IDs out of the visible
			// columns.
			if (field.PropertyType.Equals(typeof(Guid)))
			{
				// Careful!  ACT! opportunity table contains a column LEADID, so using the following check will hide it.
				return null;
			}

			if (field.DesignTimeOnly)
			{
				return null;
			}

			Framework.MetaData.Column mdcol = GetMetaData(field);

			// Builds a trace line such as "TBL_COMPANY.NAME(Company) MetaData: NAME", written
			// under the DataTable's name as category.
			string strDisplay = String.Format("{0}.{1}({2})", field.TableName, field.ColumnName, field.DisplayName);
			if (mdcol != null)
			{
				strDisplay += " MetaData: " + mdcol.Name;
			}
			else
			{
				strDisplay += " Meta data not found.";
			}
			Trace.WriteLine(strDisplay, dt.TableName);

			// Create a new column
			DataColumn col = new DataColumn(strColName, field.PropertyType);
			col.Caption = field.DisplayName;
			// OverrideColumn runs before the string check below, so a column changed to string
			// also picks up string metadata.
			col = OverrideColumn(col, dt.TableName);
			DASchema.ColumnProperties properties = DASchema.AccessColumnProperties(col);

			// Read-only descriptors both set IsReadOnly, which UpdateEntity skips, and are
			// excluded from mapping further down.
			properties.IsReadOnly = field.IsReadOnly;

			if (col.DataType.Equals(typeof(string)) && mdcol != null)
			{
				// A metadata length of 0 or less leaves FieldSize unset, which also turns off
				// truncation in UpdateEntity.
				if (mdcol.Length > 0)
				{
					properties.FieldSize = mdcol.Length;
				}

				// Nullability and the blank rule only get set for string columns with metadata;
				// UpdateEntity reads both when a value is blank.
				properties.IsNullAllowed = mdcol.IsNullable;
				properties.IsZeroLengthTextAllowed = mdcol.IsAllowBlank;
			}

			if (field.IsReadOnly)
			{
				properties.ExcludeFromMapping = true;
			}

			// The framework field type picks the business usage; unlisted types become Unknown.
			properties.Usage = GetColumnBusinessUsage(field.ACTFieldType);


			// Add the column
			dt.Columns.Add(col);

			return col;
		}

		private DataTable AppendHistoryTable()
		{
			// The history type names returned here become the only allowed values for
			// HISTORY_TYPE.
			IEnumerable<Act.Framework.Histories.HistoryType> types = ACTFM.Histories.GetHistoryTypes(true, true);

			// No field is a key, so BuildManualTable puts History in add-only mode, matching
			// ReadHistory, which throws.
			ManualDataField[] fields = {
				new ManualDataField("HISTORY_TYPE", "History Type", typeof(string), DASchema.ColumnRequiredStatus.Required, false),
				new ManualDataField("REGARDING", "Regarding", typeof(string), DASchema.ColumnRequiredStatus.Required, false),
				new ManualDataField("DETAILS", "Details", typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField(LinkColumnContact, "Link To: Contact", typeof(string), DASchema.ColumnRequiredStatus.OptionallyRequired, false),
				new ManualDataField(LinkColumnCompany, "Link To: Company", typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField(LinkColumnGroup, constACTGroupField, typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("START_TIME", "Start Time", typeof(DateTime), DASchema.ColumnRequiredStatus.Required, false),
				new ManualDataField("END_TIME", "End Time", typeof(DateTime), DASchema.ColumnRequiredStatus.Optional, false),

				new ManualDataField("ATTACHMENT_NAME", "Attachment Description", typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("ATTACHMENT_FILENAME", "Attachment File Name", typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
			};

			// Index 0 is HISTORY_TYPE, by its position in the array above.
			fields[0].PossibleValues = new List<string>();
			foreach (Act.Framework.Histories.HistoryType t in types)
			{
				fields[0].PossibleValues.Add(t.Name);
			}

			DataTable dt = new DataTable();
			dt.TableName = TableHistory;
			BuildManualTable(dt, fields);
			// Usage and size are set after BuildManualTable because the columns exist only from
			// then on.
			DASchema.AccessColumnProperties(dt.Columns["DETAILS"]).Usage = DASchema.ColumnBusinessUsage.Comment;
			DASchema.AccessColumnProperties(dt.Columns["ATTACHMENT_FILENAME"]).Usage = DASchema.ColumnBusinessUsage.Attachment;
			DASchema.AccessColumnProperties(dt.Columns["REGARDING"]).FieldSize = 255;

			return dt;
		}

		/// <summary>
		/// Activities are hand-built too, with no key field, so the table is add-only.
		/// WriteActivities unboxes the bool, int and DateTime columns to the types declared here.
		/// </summary>
		private DataTable AppendActivityTable()
		{
			ManualDataField[] fields = {
				new ManualDataField("ACTIVITY_TYPE", "Activity Type", typeof(string), DASchema.ColumnRequiredStatus.Required, false),
				new ManualDataField("REGARDING", "Regarding", typeof(string), DASchema.ColumnRequiredStatus.Required, false),
				new ManualDataField("DETAILS", "Details", typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField(LinkColumnContact, "Link To: Contact", typeof(string), DASchema.ColumnRequiredStatus.OptionallyRequired, false),
				new ManualDataField(LinkColumnCompany, "Link To: Company", typeof(string), DASchema.ColumnRequiredStatus.OptionallyRequired, false),
				new ManualDataField(LinkColumnGroup, constACTGroupField, typeof(string), DASchema.ColumnRequiredStatus.OptionallyRequired, false),
				new ManualDataField("START_TIME", "Start Time", typeof(DateTime), DASchema.ColumnRequiredStatus.Required, false),
				new ManualDataField("END_TIME", "End Time", typeof(DateTime), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("EXTERNALID", "External Id", typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("ISALARMED", "Is Alarmed", typeof(bool), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("ISCLEARED", "Cleared", typeof(bool), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("ISEVENT", "Event", typeof(bool), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("ISPRIVATE", "Private", typeof(bool), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("ISTIMELESS", "Timeless", typeof(bool), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("USEBANNER", "Use All Day Banner", typeof(bool), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("LEADMINUTES", "Lead Minutes", typeof(int), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("BANNERCOLOR", "Banner Color", typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("SOURCENUM", "Source ID", typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("LOCATION", "Location", typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("ATTACHMENT_NAME", "Attachment Description", typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("ATTACHMENT_FILENAME", "Attachment File Name", typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
			};

			// Index 0 is ACTIVITY_TYPE, so its allowed values are the names of the activity types
			// the framework returns.
			fields[0].PossibleValues = new List<string>();
			foreach (Act.Framework.Activities.ActivityType t in ACTFM.Activities.GetActivityTypes(true))
			{
				fields[0].PossibleValues.Add(t.Name);
			}

			// Index 16 is BANNERCOLOR by array position, so reordering the fields breaks this
			// line. Allowed values are KnownColor names whose colors are not system colors.
			fields[16].PossibleValues = new List<string>();
			{
				KnownColor e = new KnownColor();
				foreach (string s in Enum.GetNames(e.GetType()))
				{
					var c = Color.FromKnownColor((KnownColor)Enum.Parse(e.GetType(), s));
					// System colors such as window or control colors are left out; named colors
					// such as "Red" stay in.
					if (!c.IsSystemColor)
					{
						fields[16].PossibleValues.Add(s);
					}
				}
			}

			// Index 17 is SOURCENUM. Its allowed values are the ActivityRecordSource names, which
			// WriteActivities parses back without regard to case.
			fields[17].PossibleValues = new List<string>();
			{
				ActivityRecordSource e = new ActivityRecordSource();
				foreach (string s in Enum.GetNames(e.GetType()))
				{
					fields[17].PossibleValues.Add(s);
				}

			}

			DataTable dt = new DataTable();
			dt.TableName = TableActivities;
			BuildManualTable(dt, fields);
			DASchema.AccessColumnProperties(dt.Columns["DETAILS"]).Usage = DASchema.ColumnBusinessUsage.Comment;
			DASchema.AccessColumnProperties(dt.Columns["ATTACHMENT_FILENAME"]).Usage = DASchema.ColumnBusinessUsage.Attachment;
			// REGARDING gets a field size of 255, as in the History table.
			DASchema.AccessColumnProperties(dt.Columns["REGARDING"]).FieldSize = 255;

			return dt;
		}

		private DataTable AppendNotesTable()
		{
			ManualDataField[] fields = {
				new ManualDataField("NOTE_TEXT", "Regarding", typeof(string), DASchema.ColumnRequiredStatus.Required, false),
				new ManualDataField(LinkColumnContact, "Link To: Contact", typeof(string), DASchema.ColumnRequiredStatus.OptionallyRequired, false),
				new ManualDataField(LinkColumnCompany, "Link To: Company", typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField(LinkColumnGroup, constACTGroupField, typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("NOTE_TIME", "Note Time", typeof(DateTime), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("ATTACHMENT_NAME", "Attachment Description", typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("ATTACHMENT_FILENAME", "Attachment File Name", typeof(string), DASchema.ColumnRequiredStatus.Optional, false),
			};

			DataTable dt = new DataTable();
			dt.TableName = TableNotes;
			BuildManualTable(dt, fields);
			DASchema.AccessColumnProperties(dt.Columns["NOTE_TEXT"]).Usage = DASchema.ColumnBusinessUsage.Comment;
			DASchema.AccessColumnProperties(dt.Columns["ATTACHMENT_FILENAME"]).Usage = DASchema.ColumnBusinessUsage.Attachment;
			return dt;
		}

		private DataTable AppendProductsTable()
		{
			// PRODUCTDESCRIPTION is the only key, so Products gets a primary key rather than
			// add-only mode.
			ManualDataField[] fields = {
				new ManualDataField("PRODUCTDESCRIPTION", "Name", typeof(string), DASchema.ColumnRequiredStatus.Required, true),
				new ManualDataField("PRODUCTCODE", "ItemNumber", typeof(string), DASchema.ColumnRequiredStatus.OptionallyRequired, false),
				new ManualDataField("UNITCOST", "Cost", typeof(decimal), DASchema.ColumnRequiredStatus.Optional, false),
				new ManualDataField("UNITPRICE", "Price", typeof(decimal), DASchema.ColumnRequiredStatus.Optional, false),
			};

			DataTable dt = new DataTable();
			dt.TableName = TableProducts;
			BuildManualTable(dt, fields);

			// The hidden ID column is added after BuildManualTable, so it is not part of the key
			// and is excluded from mapping.
			DataColumn dc = dt.Columns.Add(constACTEntityIDField);
			DASchema.ColumnProperties cp = DASchema.AccessColumnProperties(dc);
			cp.ExcludeFromMapping = true;

			return dt;
		}

		private DataTable AppendOpportunitiesTable()
		{
			// The opportunity table comes from descriptors with full column names; every lookup
			// below fails if the descriptors lack the named column.
			DataTable dt = AppendTable(ACTManagerOpportunities, ACTDescriptorsOpportunities, TableOpportunities);

			DataColumn db;

			// The total extended amount and the PF product columns are excluded from mapping.
			db = dt.Columns[FullColumnName(ACTTableOpportunities, "TOTALEXTENDEDAMT")];
			DASchema.AccessColumnProperties(db).ExcludeFromMapping = true;

			db = dt.Columns[FullColumnName("PF", "PRODUCT")];
			DASchema.AccessColumnProperties(db).ExcludeFromMapping = true;

			// The actual opportunity rule is that only opportunity name is required.
			DASchema.MarkAsOptionallyRequired(dt.Columns[FullColumnName(ACTTableOpportunities, "NAME")]);       			// Opportunity
			// Process, stage, contact and company are only optionally required;
			// ValidateOpportunitiesRow fills defaults for them on new rows.
			DASchema.MarkAsOptionallyRequired(dt.Columns[FullColumnName("PROCESS", "NAME")]);							// Where it comes from
			DASchema.MarkAsOptionallyRequired(dt.Columns[FullColumnName("STAGE", "NAME")]);							    // Where it comes from
			DASchema.MarkAsOptionallyRequired(dt.Columns[FullColumnName(m_strOpportContactTableName, "FULLNAME")]);     // This is the default for ACT! user
			DASchema.MarkAsOptionallyRequired(dt.Columns[FullColumnName(m_strOpportContactTableName, "COMPANYNAME")]);    // From contact

			// Runs after the columns exist because it looks them up by full name.
			HandleOpportunityPossibleValues(dt);

			// Read-only columns are skipped by UpdateEntity. WriteOpportunities handles name,
			// contact and estimated close date through CreateOpportunity, and process through its
			// own lookup.
			DASchema.AccessColumnProperties(dt.Columns[FullColumnName(ACTTableOpportunities, "NAME")]).IsReadOnly = true;
			DASchema.AccessColumnProperties(dt.Columns[FullColumnName("PROCESS", "NAME")]).IsReadOnly = true;
			DASchema.AccessColumnProperties(dt.Columns[FullColumnName(ACTTableOpportunities, "ESTIMATEDCLOSEDATE")]).IsReadOnly = true;

			DASchema.AccessColumnProperties(dt.Columns[FullColumnName(m_strOpportContactTableName, "FULLNAME")]).IsReadOnly = true;
			DASchema.AccessColumnProperties(dt.Columns[FullColumnName(m_strOpportContactTableName, "COMPANYNAME")]).IsReadOnly = true;

			// The opportunity name alone forms the primary key.
			DASchema.BuildPrimaryKey(new DataColumn[] { dt.Columns[FullColumnName(ACTTableOpportunities, "NAME")] });

			return dt;
		}

		/// <summary>
		/// Adds each field as a typed column, with its caption, required status and possible
		/// values. Key fields become the primary key in array order; with none, the table switches
		/// to add-only mode.
		/// </summary>
		private void BuildManualTable(DataTable dt, ManualDataField[] fields)
		{
			List<DataColumn> keys = new List<DataColumn>();

			foreach (ManualDataField fld in fields)
			{
				DataColumn column = new DataColumn();
				column.ColumnName = fld.FieldName;
				column.Caption = fld.DisplayName;
				column.DataType = fld.DataType;
				// The column is added before its properties are set, in the same order as the
				// field array.
				dt.Columns.Add(column);
				DASchema.AccessColumnProperties(column).RequiredStatus = fld.Required;
				DASchema.AccessColumnProperties(column).PossibleValues = fld.PossibleValues;
				if (fld.Key)
				{
					keys.Add(column);
				}
			}

			// A composite key keeps the array order of the key fields; for example, fields 0 and 2
			// flagged as keys give key (field 0, field 2).
			if (keys.Count > 0)
			{
				// Build Primary Key
				DataColumn[] dcols = new DataColumn[keys.Count];
				for (int i = 0; i < dcols.Length; i++)
				{
					dcols[i] = keys[i];
				}
				DASchema.BuildPrimaryKey(dcols);
			}
			else
			{
				// Rather than bombing when Primary Key cannot be initialized, just go to add-only mode
				DASchema.ExtendedTableProperties tp = DASchema.AccessTableProperties(dt);
				// AddOnlyMode is the fallback whenever no field is flagged as a key.
				tp.AddOnlyMode = true;
			}
		}

		private string SubEntityToTableName(string strSubEntity)
		{
			return CustomTablePrefix + " " + strSubEntity;
		}

		private string TableName2SubEntity(string strTable)
		{
			// Drops the prefix and the space: "Custom Projects" becomes "Projects".
			return strTable.SafeSubstring(CustomTablePrefix.Length + 1);
		}

		private bool IsCustomTableName(string strTable)
		{
			// A plain prefix test, so any table name that starts with "Custom" is treated as a
			// custom table.
			return strTable.StartsWith(CustomTablePrefix);
		}

		private DataTable AppendCustomTable(Framework.CustomEntities.CustomEntityDescriptor ct)
		{
			// The table is named from the sub-entity, so ReadCustomTable and WriteCustomTable can
			// get the entity back from the table name.
			DataTable dt = new DataTable(SubEntityToTableName(ct.Name));
			// Custom fields use plain column names, since AddColumn gets no table name here.
			foreach (Framework.CustomEntities.CustomEntityFieldDescriptor fld in ACTFM.CustomEntities.GetSubEntityManager<Act.Framework.CustomEntities.CustomSubEntity>(ct).GetCustomEntityFieldDescriptors())
			{
				AddColumn(dt, fld);
			}

			DataColumn dc = null;

			// The three link columns keep the default string type. Only the contact link is marked
			// optionally required; ValidateCustomTableRow checks that at least one link is set.
			dc = new DataColumn();
			dc.ColumnName = LinkColumnContact;
			dc.Caption = "Link To: Contact";
			DASchema.AccessColumnProperties(dc).RequiredStatus = DASchema.ColumnRequiredStatus.OptionallyRequired;
			dt.Columns.Add(dc);

			dc = new DataColumn();
			dc.ColumnName = LinkColumnCompany;
			dc.Caption = "Link To: Company";
			dt.Columns.Add(dc);

			dc = new DataColumn();
			dc.ColumnName = LinkColumnGroup;
			dc.Caption = constACTGroupField;
			dt.Columns.Add(dc);

			//
			// Add "hidden" IDColumn column which is used to track the identity field of the ACT table.
			//
			DataColumn idCol = dt.Columns.Add(constACTEntityIDField);
			// The hidden ID column comes last, as in AppendTable.
			DASchema.ColumnProperties colProp = DASchema.AccessColumnProperties(idCol);
			colProp.ExcludeFromMapping = true;

			return dt;
		}

		protected override DataSet _ReadSchema()
		{
			// Loads the sales processes before any table is built; validation and
			// WriteOpportunities look processes up through OpportunityProcess.
			OpportunityProcess.Init(ACTFM);

			DataSet dsSchema = new DataSet();

			DataTable dtbCompanies = null;
			DataTable dtbContacts = null;
			DataTable dtbGroups = null;
			DataColumn dcolCompanyName = null;
			DataColumn dcolContactName = null;

			// Constraints are off, so keys and relations can be declared without the data having
			// to satisfy them.
			dsSchema.EnforceConstraints = false;

			// Company NAME is key and required; it is also the parent column of the relations
			// built below.
			dtbCompanies = AppendTable(ACTManagerCompanies, ACTDescriptorsCompanies, TableCompanies);
			dsSchema.Tables.Add(dtbCompanies);
			dcolCompanyName = dtbCompanies.Columns["NAME"];
			DASchema.BuildPrimaryKey(dcolCompanyName);
			DASchema.MarkAsRequired(dcolCompanyName);

			dtbContacts = AppendTable(ACTManagerContacts, ACTDescriptorsContacts, TableContacts);
			dsSchema.Tables.Add(dtbContacts);

			// Contact FULLNAME is the key, and the contacts' COMPANYNAME is related to company
			// NAME.
			dcolContactName = dtbContacts.Columns["FULLNAME"];
			DASchema.BuildPrimaryKey(dcolContactName);
			DASchema.BuildRelation(dsSchema, dcolCompanyName, dtbContacts.Columns["COMPANYNAME"]);

			// Each helper returns a finished table. The Opportunities table is built here, which
			// sets the contact table name used by the two relations just below.
			dsSchema.Tables.Add(AppendHistoryTable());
			dsSchema.Tables.Add(AppendNotesTable());
			dsSchema.Tables.Add(AppendActivityTable());
			dsSchema.Tables.Add(AppendOpportunitiesTable());
			dsSchema.Tables.Add(AppendProductsTable());
			DASchema.BuildRelation(dsSchema, dcolCompanyName, dsSchema.Tables[TableActivities].Columns["COMPANYNAME"]);
			// These relations use the contact table name found while building Opportunities, so
			// they must come after AppendOpportunitiesTable.
			DASchema.BuildRelation(dsSchema, dcolCompanyName, dsSchema.Tables[TableOpportunities].Columns[FullColumnName(m_strOpportContactTableName, "COMPANYNAME")]);
			DASchema.BuildRelation(dsSchema, dcolContactName, dsSchema.Tables[TableOpportunities].Columns[FullColumnName(m_strOpportContactTableName, "FULLNAME")]);

			// Groups are built after the others, with NAME as required key.
			dtbGroups = AppendTable(ACTManagerGroups, ACTDescriptorsGroups, TableGroups);
			dsSchema.Tables.Add(dtbGroups);

			DataColumn col = dtbGroups.Columns["NAME"];
			DASchema.BuildPrimaryKey(col);
			DASchema.MarkAsRequired(col);

			// The group membership column is added to Contacts last, and only when the provider
			// can write.
			AddGroupMembershipColumn(dtbContacts);

			// One table per custom sub-entity, named with the "Custom " prefix.
			foreach (Framework.CustomEntities.CustomEntityDescriptor ct in ACTFM.CustomEntities.GetCustomSubEntities())
			{
				DataTable dt = AppendCustomTable(ct);
				dsSchema.Tables.Add(dt);
			}

			return dsSchema;
		}

		private DataColumn AddGroupMembershipColumn(DataTable dt)
		{
			// Read-only providers get no membership column and a null result.
			if (Provider.ProviderCapabilities.IsWriter == false)
				return null;

			return dt.Columns.Add(constACTGroupField);
		}

		protected override List<DataTable> _OrderOfTables(DataSet dsSchema)
		{
			// Admin and Dev licences unlock every table; other modes rely on the LicenseMode
			// numeric order, with Gold and above unlocking groups, history, notes and activities,
			// Platinum and above opportunities and products, and VIP and above custom tables.
			// Companies and contacts are always included.
			DaltaLio.Support.License.LicenseMode lcmode = License.Instance.Mode;
			bool bAdmin = lcmode == License.LicenseMode.Admin || lcmode == License.LicenseMode.Dev;

			// Assume that developer license can access every function
			bool bGroups = bAdmin || (lcmode >= License.LicenseMode.Gold);
			bool bCompanies = true;
			bool bContacts = true;
			bool bActivities = bAdmin || (lcmode >= License.LicenseMode.Gold);
			bool bNotes = bAdmin || (lcmode >= License.LicenseMode.Gold);
			bool bOpportunities = bAdmin || (lcmode >= License.LicenseMode.Platinum);
			bool bCustomTables = bAdmin || (lcmode >= License.LicenseMode.VIP);

			List<DataTable> dts = new List<DataTable>();
			DataTable dt;

			// Tables are returned in this order: groups, companies, contacts, history, notes,
			// activities, opportunities, products, then custom tables. Link columns in the later
			// tables name records in the earlier ones.
			if (bGroups)
			{
				dt = dsSchema.Tables[TableGroups];
				dts.Add(dt);
			}

			if (bCompanies)
			{
				dt = dsSchema.Tables[TableCompanies];
				dts.Add(dt);
			}

			if (bContacts)
			{
				dt = dsSchema.Tables[TableContacts];
				dts.Add(dt);
			}

			if (bActivities)
			{
				dt = dsSchema.Tables[TableHistory];
				dts.Add(dt);
			}

			if (bNotes)
			{
				dt = dsSchema.Tables[TableNotes];
				dts.Add(dt);
			}

			if (bActivities)
			{
				dt = dsSchema.Tables[TableActivities];
				dts.Add(dt);
			}

			if (bOpportunities)
			{
				dt = dsSchema.Tables[TableOpportunities];
				dts.Add(dt);
				dt = dsSchema.Tables[TableProducts];
				dts.Add(dt);
			}

			// Custom tables are chosen by name prefix, in DataSet order.
			if (bCustomTables)
			{
				foreach (DataTable t in dsSchema.Tables)
				{
					if (IsCustomTableName(t.TableName))
					{
						dts.Add(t);
					}
				}
			}

			return dts;
		}

		/// <summary>
		/// Maps the framework field type to a business usage: for example, SELECTLIST becomes
		/// Choice, VARIANT becomes Image and DOMAINID becomes Email. Any other type gives Unknown.
		/// </summary>
		private DASchema.ColumnBusinessUsage GetColumnBusinessUsage(FieldDataType type)
		{
			switch (type)
			{
				case FieldDataType.SELECTLIST:
					return DASchema.ColumnBusinessUsage.Choice;
				case FieldDataType.LINK:
					return DASchema.ColumnBusinessUsage.Link;
				case FieldDataType.MEMO:
					return DASchema.ColumnBusinessUsage.Memo;
				case FieldDataType.PERCENT:
					return DASchema.ColumnBusinessUsage.Percent;
				case FieldDataType.VARIANT:
					return DASchema.ColumnBusinessUsage.Image;
				case FieldDataType.DOMAINID:
					return DASchema.ColumnBusinessUsage.Email;
				default:
					return DASchema.ColumnBusinessUsage.Unknown;
			}
		}

		/// <summary>
		/// Plain-name overload used by groups, companies, contacts and custom tables.
		/// </summary>
		private void PopulateTable(DataTable dt, List<string> columns, ICollection entities, Framework.ComponentModel.DBFieldDescriptor[] fields, string strIDField)
		{
			PopulateTable(dt, columns, entities, fields, strIDField, false);
		}

		/// <summary>
		/// For backward compatability with groups, leads, and contacts,
		/// we did not use full column name
		/// </summary>
		private void PopulateTable(DataTable dt, List<string> columns, ICollection entities, Framework.ComponentModel.DBFieldDescriptor[] fields, string strIDField, bool bFullColumnName)
		{
			// A null collection leaves the table empty. Otherwise each entity becomes one row
			// holding the values of the descriptors whose column is both in the table and in the
			// requested list, plus its Guid in the hidden ID column.
			if (!((entities==null))) {
				object objValue=null;
				string strColumnName;

				foreach (object objRow in entities) {
					DataRow dr=dt.NewRow();
					foreach (Framework.ComponentModel.DBFieldDescriptor fld in fields) {
						// With full names, a descriptor for TBL_OPPORTUNITY/NAME fills
						// "[TBL_OPPORTUNITY]@NAME"; otherwise it fills "NAME".
						strColumnName=(bFullColumnName? FullColumnName(fld.TableName, fld.ColumnName): fld.ColumnName);
						if (dt.Columns.Contains(strColumnName) && columns.Contains(strColumnName)) {
							DataColumn col=dt.Columns[strColumnName];

							// A failure reading or storing one field leaves that cell at its
							// default and carries on with the next field.
							try {
								objValue=fld.GetValue(objRow);
								// Null values are not assigned, so the cell stays DBNull.
								if (objValue != null) {
									dr[col] = objValue;
								}
							} catch (Exception ex) {
							}
						}
					}

					// The ID property must be a Guid, or the unboxing cast throws; "D" gives the
					// hyphenated form without braces.
					System.Reflection.PropertyInfo prop = objRow.GetType().GetProperty(strIDField);
					string strRecordID = ((Guid)prop.GetValue(objRow, null)).ToString("D");
					dr[constACTEntityIDField] = strRecordID;

					dt.Rows.Add(dr);
				}
			}
		}

		private void ReadGroups(DataTable dt, List<string> columns)
		{
			// Groups are fetched with a null argument and filled with plain column names.
			ICollection groups = ACTFM.Groups.GetGroups(null);
			Framework.ComponentModel.DBFieldDescriptor[] fields = GetFields(ACTManagerGroups, ACTDescriptorsGroups);
			PopulateTable(dt, columns, groups, fields, ACTIDGroup);
		}

		private void ReadCompanies(DataTable dt, List<string> columns)
		{
			// Companies are read in the same way as groups.
			ICollection entities = ACTFM.Companies.GetCompanies(null);
			Framework.ComponentModel.DBFieldDescriptor[] fields = GetFields(ACTManagerCompanies, ACTDescriptorsCompanies);
			PopulateTable(dt, columns, entities, fields, ACTIDCompany);
		}

		private void ReadContacts(DataTable dt, List<string> columns)
		{
			// Contacts are read in the same way; the membership column stays empty because no
			// descriptor matches it.
			ICollection entities = ACTFM.Contacts.GetContacts(null);
			Framework.ComponentModel.DBFieldDescriptor[] fields = GetFields(ACTManagerContacts, ACTDescriptorsContacts);
			PopulateTable(dt, columns, entities, fields, ACTIDContact);
		}

		/// <summary>
		/// History, notes and activities can only be written, so reading them throws
		/// InvalidOperationException.
		/// </summary>
		private void ReadHistory(DataTable dt, List<string> columns)
		{
			// Can only add
			throw new InvalidOperationException("History table is add-only.  ReadTable should not occur.");
		}

		private void ReadNotes(DataTable dt, List<string> columns)
		{
			// Can only add
			throw new InvalidOperationException("Notes table is add-only.  ReadTable should not occur.");
		}

		private void ReadActivities(DataTable dt, List<string> columns)
		{
			// Can only add
			throw new InvalidOperationException("Activities table is add-only.  ReadTable should not occur.");
		}

		private void ReadOpportunities(DataTable dt, List<string> columns)
		{
			ICollection entities = ACTFM.Opportunities.GetOpportunities(null);
			Framework.ComponentModel.DBFieldDescriptor[] fields = GetFields(ACTManagerOpportunities, ACTDescriptorsOpportunities);

			// Full column names are needed because the schema built the opportunity columns with
			// them.
			PopulateTable(dt, columns, entities, fields, ACTIDOpprtunity, true);

            // Add products to the products table
            DataTable productTable = dt.DataSet.Tables[TableProducts];
            List<string> productColumns = new List<string>();
            productColumns.Add(FieldDesProdDescription);
            productColumns.Add(FieldDesProdPrice);
            ReadProducts(productTable, productColumns);
		}

		/// <summary>
		/// Replaces the product cache on each call, then adds one row per product. It fills
		/// whichever product columns exist, regardless of the columns list.
		/// </summary>
		private void ReadProducts(DataTable dt, List<string> columns)
		{
			Framework.Opportunities.ProductList entities = ACTFM.Products.GetProducts(null);
			_cachedProducts = new Dictionary<Guid, Framework.Opportunities.Product>();


			foreach (Framework.Opportunities.Product prod in entities)
			{
				DataRow dr = dt.NewRow();
				if (dt.Columns.Contains(FieldDesProdDescription))
				{
					dr[FieldDesProdDescription] = prod.Name;
				}

				if (dt.Columns.Contains(FieldDesProdItemNumber))
				{
					dr[FieldDesProdItemNumber] = prod.ItemNumber;
				}

				if (dt.Columns.Contains(FieldDesProdPrice))
				{
					dr[FieldDesProdPrice] = prod.Price;
				}

				if (dt.Columns.Contains(FieldDesProdCost))
				{
					dr[FieldDesProdCost] = prod.Cost;
				}

				// The product ID goes into the hidden ID column, which WriteProducts parses back
				// into a Guid.
				dr[constACTEntityIDField] = prod.ID;

				dt.Rows.Add(dr);

				// Dictionary.Add throws on a repeated product ID.
				_cachedProducts.Add(prod.ID, prod);
			}
		}

		private void ReadCustomTable(DataTable dt, List<string> columns)
		{
			// Any table that reaches here must carry the custom prefix, or an ArgumentException
			// reports the name.
			if (!IsCustomTableName(dt.TableName))
			{
				throw new ArgumentException("The table [" + dt.TableName + "] is not a custom table");
			}

			// The sub-entity is found from the table name without its prefix, and its manager
			// supplies the records and the field descriptors.
			Framework.CustomEntities.CustomEntityDescriptor ct = ACTFM.CustomEntities.GetCustomEntityDescriptor(TableName2SubEntity(dt.TableName));
			var ctmgr = ACTFM.CustomEntities.GetSubEntityManager<Act.Framework.CustomEntities.CustomSubEntity>(ct);
			Framework.CustomEntities.CustomEntityList<Framework.CustomEntities.CustomSubEntity> entities = ctmgr.GetCustomEntities(null);
			Framework.CustomEntities.CustomEntityFieldDescriptor[] fields = ctmgr.GetCustomEntityFieldDescriptors();
			PopulateTable(dt, columns, entities, fields, ACTIDCustom);
		}

		protected override void _ReadTable(DataTable dt, List<string> columns)
		{
			// Products can also be read on their own here; the default branch treats every other
			// name as a custom table.
			switch (dt.TableName)
			{
				case TableGroups:
					ReadGroups(dt, columns);
					break;
				case TableCompanies:
					ReadCompanies(dt, columns);
					break;
				case TableContacts:
					ReadContacts(dt, columns);
					break;
				case TableHistory:
					ReadHistory(dt, columns);
					break;
				case TableNotes:
					ReadNotes(dt, columns);
					break;
				case TableActivities:
					ReadActivities(dt, columns);
					break;
				case TableOpportunities:
					ReadOpportunities(dt, columns);
					break;
				case TableProducts:
					ReadProducts(dt, columns);
					break;
				default:
					ReadCustomTable(dt, columns);
					break;
			}
		}

		/// <summary>
		/// Validate the table row.
		/// You can simply mark the row as invalid by calling <code>rowValidation.MarkAsInvalid</code> function.
		/// If you want to have more elaboration feedback, you can call <code>rowValidation.ReportIssue</code>.
		/// function
		/// </summary>
		protected override bool _ValidateTableRow(DataTable dt, DAValidation.IRow rowValidation, DAValidation.Action action)
		{
			// Contacts, history, opportunities and custom tables have row rules. Groups,
			// companies, notes, activities and products always pass as valid.
			switch (dt.TableName)
			{
				case TableContacts:
					return ValidateContactRow(dt, rowValidation, action);
				case TableHistory:
					return ValidateHistoryRow(dt, rowValidation, action);
				case TableOpportunities:
					return ValidateOpportunitiesRow(dt, rowValidation, action);
				default:
					if (IsCustomTableName(dt.TableName))
					{
						return ValidateCustomTableRow(dt, rowValidation, action);
					}
					break;
			}
			return true;
		}

		protected override List<string> _ValidateColumns(DataTable dt)
		{
			// These tables return the fixed lists below; every other table gets the base class
			// result.
			switch (dt.TableName)
			{
				case TableContacts:
					return ValidateColumnsForContacts();
				case TableHistory:
					return ValidateColumnsForHistory();
				case TableOpportunities:
					return ValidateColumnsForOpportunities();
				default:
					if (IsCustomTableName(dt.TableName))
					{
						return ValidateColumnsForCustomTables();
					}
					break;
			}

			return base._ValidateColumns(dt);
		}

		private List<string> ValidateColumnsForContacts()
		{
			return new List<string>()
         {
            "FULLNAME",
            "FIRSTNAME",
            "LASTNAME",
            "MIDDLENAME",
            "COMPANYNAME"
         };
		}

		private List<string> ValidateColumnsForHistory()
		{
			return new List<string>()
         {
            "START_TIME",
            "END_TIME"
         };
		}

		private List<string> ValidateColumnsForOpportunities()
		{
			// Full names depend on the contact table name, so this list is right only after
			// _ReadSchema has run.
			return new List<string>()
         {
            FullColumnName(ACTTableOpportunities, "NAME"),
            FullColumnName(m_strOpportContactTableName, "FULLNAME"),
				FullColumnName("PROCESS", "NAME"),
            FullColumnName("STAGE", "NAME"),
            FullColumnName(ACTTableOpportunities, "STATUSNUM")
         };
		}

		private List<string> ValidateColumnsForCustomTables()
		{
			return new List<string>()
         {
            LinkColumnContact,
            LinkColumnCompany,
            LinkColumnGroup
         };
		}

		private bool ValidateContactRow(DataTable dt, DAValidation.IRow rowValidation, DAValidation.Action action)
		{
			ValueAssistant vaFullName = rowValidation["FULLNAME"].Value;
			ValueAssistant vaFirstName = rowValidation["FIRSTNAME"].Value;
			ValueAssistant vaMiddleName = rowValidation["MIDDLENAME"].Value;
			ValueAssistant vaLastName = rowValidation["LASTNAME"].Value;

			// Only new rows with all four name parts blank are looked at. Updates, and rows with
			// any name part, pass unchanged.
			if (action == DAValidation.Action.New && vaFullName.IsBlank && vaFirstName.IsBlank && vaLastName.IsBlank && vaMiddleName.IsBlank)
			{
				// When only FULLNAME is mapped, a warning is raised and FULLNAME becomes ".", so
				// the row is still written.
				if (rowValidation["FULLNAME"].Mapped && !rowValidation["FIRSTNAME"].Mapped && !rowValidation["LASTNAME"].Mapped)
				{
					rowValidation.ReportIssue("FULLNAME", DAValidation.Severity.Warning, "Contact name cannot be blank - Contact is blank.", "");
					rowValidation.AssignValue("FULLNAME", new StringValue("."));
					return true;
				}
				else if (rowValidation["FIRSTNAME"].Mapped || rowValidation["LASTNAME"].Mapped)
				{
					if (rowValidation["FIRSTNAME"].Mapped)
					{
						rowValidation.ReportIssue("FIRSTNAME", DAValidation.Severity.Warning, "Contact name cannot be blank - FirstName is blank.", "");
					}
					if (rowValidation["MIDDLENAME"].Mapped)
					{
						rowValidation.ReportIssue("MIDDLENAME", DAValidation.Severity.Warning, "Contact name cannot be blank - MiddleName is blank.", "");
					}
					if (rowValidation["LASTNAME"].Mapped)
					{
						rowValidation.ReportIssue("LASTNAME", DAValidation.Severity.Warning, "Contact name cannot be blank - LastName is blank.", "");
					}
					// A "." goes into LASTNAME when it is mapped and otherwise into FIRSTNAME; for
					// example, mapping only FIRSTNAME leaves FIRSTNAME = ".".
					if (rowValidation["LASTNAME"].Mapped)
					{
						rowValidation.AssignValue("LASTNAME", new StringValue("."));
					}
					else
					{
						rowValidation.AssignValue("FIRSTNAME", new StringValue("."));
					}
					return true;
				}
				else
				{
					// No name column is mapped at all, so the row is rejected.
					rowValidation.ReportIssue("FULLNAME", DAValidation.Severity.Error, "Contact name cannot be blank.", "");
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// If there is possibility to use the defaults to link this opportunity to a user's record.
		/// Return false in case of we cannot link this opportunity to a user's record.
		/// </summary>
		private bool ValidateOpportunitiesRow(DataTable dt, DAValidation.IRow rowValidation, DAValidation.Action action)
		{
			// For new rows, each missing piece gets a default with a warning where one is
			// possible, and an error otherwise: name "New Opportunity", contact the user's record,
			// the default process and that process's default stage. For updates, only a given
			// stage is checked, against the named or default process.
			bool status = true;
			string strOpNameNickname = FullColumnName(ACTTableOpportunities, "NAME");
			string strProcessNameNickname = FullColumnName("PROCESS", "NAME");
			string strStageNameNickname = FullColumnName("STAGE", "NAME");
			string strContactNameNickname = FullColumnName(m_strOpportContactTableName, "FULLNAME");

			ValueAssistant vaOpportunity = rowValidation[strOpNameNickname].Value;
			ValueAssistant vaProcessName = rowValidation[strProcessNameNickname].Value;		// sales process
			ValueAssistant vaStageName = rowValidation[strStageNameNickname].Value;				// Sales stage.
			ValueAssistant vaContactName = rowValidation[strContactNameNickname].Value;		// contact

			OpportunityProcess process = null;
			if (action == DAValidation.Action.New)
			{

				// A mapped but blank name gets "New Opportunity"; an unmapped name is an error.
				if (vaOpportunity.IsBlank)
				{
               if (rowValidation[strOpNameNickname].Mapped)
               {
                  rowValidation.ReportIssue(strOpNameNickname, DAValidation.Severity.Warning, "Opportunity name cannot be blank - Name is blank.",
                  "");
                  rowValidation.AssignValue(strOpNameNickname, new StringValue("New Opportunity"));
               }
               else
               {
                        rowValidation.ReportIssue(strOpNameNickname, DAValidation.Severity.Error, "Opportunity name cannot be blank.", "");
                  status = false;
               }
				}

				// A mapped but blank contact is a warning, since WriteOpportunities falls back to
				// the user's own record. Both contact issues are reported under the opportunity
				// name column.
				if (vaContactName.IsBlank)
				{
               if (rowValidation[strContactNameNickname].Mapped)
               {
                  rowValidation.ReportIssue(strOpNameNickname, DAValidation.Severity.Warning, "Contact cannot be blank.", "Opportunity will be assigned to the user's record.");
               }
               else
               {
						rowValidation.ReportIssue(strOpNameNickname, DAValidation.Severity.Error, "Contact cannot be blank.", "");
                  status = false;
               }
				}

				if (vaProcessName.IsBlank)
            {
					// An empty default process name counts as no default and gives an error.
					string defaultProcessName = OpportunityProcess.DefaultProcessName;
					if (defaultProcessName.Length == 0)
					{
						rowValidation.ReportIssue(strProcessNameNickname, DAValidation.Severity.Error, "Needs to specify the sales process.", "");
						status = false;
					}
					else
					{
					process = OpportunityProcess.GetProcess(defaultProcessName);
						rowValidation.AssignValue(strProcessNameNickname, StringValue.Get(defaultProcessName));
						rowValidation.ReportIssue(strProcessNameNickname, DAValidation.Severity.Warning, "Assigning Act! default sales process.", defaultProcessName);
               }
				}
            else
            {
               // A given process name must match an existing process; the stage checks below need
               // the process object.
               process = OpportunityProcess.GetProcess((string)vaProcessName);
					if (process == null)
					{
						rowValidation.ReportIssue(strProcessNameNickname, DAValidation.Severity.Error, "Sales process must match existing processes.", (string)vaProcessName);
						status = false;
					}
            }

            // process stays null after an error, which skips the stage checks.
            if (process != null)
				{
					if (vaStageName.IsBlank)
					{
						rowValidation.AssignValue(strStageNameNickname, StringValue.Get(process.DefaultStage.Name));
						rowValidation.ReportIssue(strStageNameNickname, DAValidation.Severity.Warning, "Assigning default sales stage for the selected process.", String.Format("Process:{0}.Stage:{1}", process.Name, process.DefaultStage.Name));
					}
					else if (!process.StageExists((string)vaStageName))
					{
						// The detail text names both, e.g. "Process:Standard.Stage:Closing".
						rowValidation.ReportIssue(strStageNameNickname, DAValidation.Severity.Error, "Sales stage must match stages in the selected process.", String.Format("Process:{0}.Stage:{1}", process.Name, vaStageName));
						status = false;
					}
				}


         }
			else if (action == DAValidation.Action.Update)
			{
				// ----------------------------------------------
				// This stage might be from new sales process.  
				// Exists validation needed.
				// ----------------------------------------------
				if (!vaStageName.IsBlank)
				{
					// A blank or unknown process name falls back to DefaultProcess; an error is
					// raised only when there is no default either.
					if (!vaProcessName.IsBlank)
						process = OpportunityProcess.GetProcess((string)vaProcessName);

					if (process == null)
					{
						process = OpportunityProcess.DefaultProcess;
					}

					if (process == null)
					{
						rowValidation.ReportIssue(strProcessNameNickname, DAValidation.Severity.Error, "Cannot resolve sales process for the existing record.", (string)vaProcessName);
						status = false;
					}

					// The stage must exist in whichever process was resolved.
					if (process != null && !process.StageExists((string)vaStageName))
					{
						rowValidation.ReportIssue(strStageNameNickname, DAValidation.Severity.Error, "Sales stage must match stages in the selected process.", String.Format("Process:{0}.Stage:{1}", process.Name, vaStageName));
						status = false;
					}
				}
			}
			return status;
		}

		private bool ValidateCustomTableRow(DataTable dt, DAValidation.IRow rowValidation, DAValidation.Action action)
		{
			bool status = true;

			ValueAssistant vaContact = rowValidation[LinkColumnContact].Value;
			ValueAssistant vaCompany = rowValidation[LinkColumnCompany].Value;
			ValueAssistant vaGroup = rowValidation[LinkColumnGroup].Value;

			// New rows need at least one of the contact, company or group links. The issue is
			// reported under the keys "REPORT_CONTACT" and "REPORT_COMPANY".
			if (action == DAValidation.Action.New && vaContact.IsBlank && vaCompany.IsBlank && vaGroup.IsBlank)
			{
				rowValidation.ReportIssue("REPORT_CONTACT", DAValidation.Severity.Error, "Custom table record should be assigned to a contact or company or group.", "");
				rowValidation.ReportIssue("REPORT_COMPANY", DAValidation.Severity.Error, "Custom table record should be assigned to a contact or company or group.", "");
				status = false;
			}

			return status;
		}

		/// <summary>
		/// Validate start and end time
		/// </summary>
		private bool ValidateHistoryRow(DataTable dt, DAValidation.IRow rowValidation, DAValidation.Action action)
		{
			// A blank start time is an error. An end time before the start time is an error for
			// new rows or when the end comes from the source; otherwise it gives a warning and
			// clears END_TIME.
			bool status = true;

			DAValidation.ColumnValue cv = rowValidation["START_TIME"];
			if (cv.Value.IsBlank)
			{
				status = false;
				rowValidation.ReportIssue("START_TIME", DAValidation.Severity.Error, "Start date is blank.", "");
			}

			DAValidation.ColumnValue cv2 = rowValidation["END_TIME"];
			if (!cv2.Value.IsBlank)
			{
				DateTime startDate = (DateTime)cv.Value;
				DateTime endDate = (DateTime)cv2.Value;
				if (endDate < startDate)
				{
					string strDetail = String.Format("START_TIME: {0:MM/dd/yyyy HH:mm:ss}; END_TIME: {1:MM/dd/yyyy HH:mm:ss}", startDate, endDate);
					// For example, with start 10:00 and end 09:00 on an update where the end did
					// not come from the source, END_TIME is cleared. WriteHistory then uses the
					// start time as the end.
					if (action == DAValidation.Action.New || cv2.IsComingFromSource)
					{
						rowValidation.ReportIssue("END_TIME", DAValidation.Severity.Error, "End date is less than start date.", strDetail);
						status = false;
					}
					else
					{
						rowValidation.ReportIssue("START_TIME", DAValidation.Severity.Warning, "Start date appears to be greater than current end date.  The end date will be adjusted.", strDetail);
						rowValidation.AssignValue("END_TIME", new NullValue());
					}
				}

			}


			return status;
		}

		// ----------------------------
		// Write process
		// ----------------------------
		protected override void _WriteTable(DataTable dt, List<string> columns)
		{
			// Unknown names that do not carry the custom prefix are not written.
			switch (dt.TableName)
			{
				case TableGroups:
					WriteGroups(dt, columns);
					break;
				case TableCompanies:
					WriteCompanies(dt, columns);
					break;
				case TableContacts:
					WriteContacts(dt, columns);
					break;
				case TableHistory:
					WriteHistory(dt, columns);
					break;
				case TableNotes:
					WriteNotes(dt, columns);
					break;
				case TableActivities:
					WriteActivities(dt, columns);
					break;
				case TableOpportunities:
					WriteOpportunities(dt, columns);
					break;
				case TableProducts:
					WriteProducts(dt, columns);
					break;
				default:
					if (IsCustomTableName(dt.TableName))
					{
						WriteCustomTable(dt, columns);
					}
					break;
			}
		}

		private List<Framework.Companies.Company> LookupCompanies(string strCompanyName)
		{
			// Look up company label for miss-match capitialized column name

			Framework.Lookups.Criteria[] crit = {
				 new Framework.Lookups.Criteria(Framework.Lookups.LogicalOperator.AND, (byte)Framework.Lookups.CritBeginGrouping.NOGROUP, (byte)Framework.Lookups.CritEndGrouping.NOGROUP, ACTFM.Lookups.GetCriteriaColumn(ACTTableCompanies, "NAME", true), Framework.Lookups.OperatorEnum.EQUAL, strCompanyName)
			};

			// Returns null when the framework returns null, and otherwise a list that may be
			// empty; the lookup replaces the framework's current lookup with this criterion.
			Framework.Companies.CompanyList entities = ACTFM.Lookups.LookupCompaniesReplace(crit).GetCompanies(null);

			if (entities == null)
			{
				return null;
			}

			List<Framework.Companies.Company> companies = new List<Framework.Companies.Company>();
			foreach (Framework.Companies.Company company in entities)
			{
				companies.Add(company);
			}
			return companies;
		}

		private Framework.Companies.Company LookupCompany(string strCompanyName)
		{
			List<Framework.Companies.Company> companies = LookupCompanies(strCompanyName);
			if (companies == null || companies.Count == 0)
			{
				return null;
			}

			// The first match wins when several companies share the name.
			return companies[0];
		}

		private List<Framework.Contacts.Contact> LookupContactsByFullName(string strFullName)
		{
			return LookupContactsByFullName(strFullName, null);
		}

		private List<Framework.Contacts.Contact> LookupContactsByFullName(string strFullName, string strCompanyName)
		{

			// A single equality criterion on the contact FULLNAME column.
			Framework.Lookups.Criteria[] crit = {
				 new Framework.Lookups.Criteria(Framework.Lookups.LogicalOperator.AND, (byte)Framework.Lookups.CritBeginGrouping.NOGROUP, (byte)Framework.Lookups.CritEndGrouping.NOGROUP, ACTFM.Lookups.GetCriteriaColumn(ACTTableContacts, "FULLNAME", true), Framework.Lookups.OperatorEnum.EQUAL, strFullName)
			};

			return LookupContacts(crit, strCompanyName);
		}

		private List<Framework.Contacts.Contact> LookupContactsByName(string strFirstName, string strLastName)
		{
			return LookupContactsByName(strFirstName, strLastName, null);
		}

		private List<Framework.Contacts.Contact> LookupContactsByName(string strFirstName, string strLastName, string strCompanyName)
		{
			// Both criteria are joined with AND, so the first name and last name must both match.
			Framework.Lookups.Criteria[] crit = {
				 new Framework.Lookups.Criteria(Framework.Lookups.LogicalOperator.AND, (byte)Framework.Lookups.CritBeginGrouping.NOGROUP, (byte)Framework.Lookups.CritEndGrouping.NOGROUP, ACTFM.Lookups.GetCriteriaColumn(ACTTableContacts, "FIRSTNAME", true), Framework.Lookups.OperatorEnum.EQUAL, strFirstName),
				 new Framework.Lookups.Criteria(Framework.Lookups.LogicalOperator.AND, (byte)Framework.Lookups.CritBeginGrouping.NOGROUP, (byte)Framework.Lookups.CritEndGrouping.NOGROUP, ACTFM.Lookups.GetCriteriaColumn(ACTTableContacts, "LASTNAME", true), Framework.Lookups.OperatorEnum.EQUAL, strLastName)
			};

			return LookupContacts(crit, strCompanyName);
		}

		private List<Framework.Contacts.Contact> LookupContacts(Framework.Lookups.Criteria[] crit, string strCompanyName)
		{
			// Matches are filtered by company after the lookup, not in the criteria.
			Framework.Contacts.ContactList entities = ACTFM.Lookups.LookupContactsReplace(crit, true, true).GetContacts(null);

			if (entities == null)
			{
				return null;
			}

			List<Framework.Contacts.Contact> contacts = new List<Framework.Contacts.Contact>();
			foreach (Framework.Contacts.Contact contact in entities)
			{
				// With no company given, every match is kept. With a company, only contacts with
				// no company or the same company text survive: for "Alpha", "Alpha" and "" stay
				// while "Alpha Ltd" goes.
				if (string.IsNullOrEmpty(strCompanyName))
				{
					contacts.Add(contact);
				}
				else if (string.IsNullOrEmpty(contact.Company))
				{
					contacts.Add(contact);
				}
				else if (contact.Company == strCompanyName)
				{
					contacts.Add(contact);
				}
			}
			return contacts;
		}

		private Framework.Contacts.Contact LookupContactByFullName(string strFullName)
		{
			return LookupContact(LookupContactsByFullName(strFullName));
		}

		private Framework.Contacts.Contact LookupContactByFullName(string strFullName, string strCompanyName)
		{
			return LookupContact(LookupContactsByFullName(strFullName, strCompanyName));
		}

		private Framework.Contacts.Contact LookupContactByName(string strFirstName, string strLastName)
		{
			return LookupContact(LookupContactsByName(strFirstName, strLastName));
		}

		private Framework.Contacts.Contact LookupContactByName(string strFirstName, string strLastName, string strCompanyName)
		{
			return LookupContact(LookupContactsByName(strFirstName, strLastName, strCompanyName));
		}

		private Framework.Contacts.Contact LookupContact(List<Framework.Contacts.Contact> lst)
		{
			// A null or empty list gives null; otherwise the first contact is returned.
			if (lst == null || lst.Count == 0)
			{
				return null;
			}

			return lst[0];
		}

		private List<Framework.Groups.Group> LookupGroups(string strGroupName)
		{
			Framework.Lookups.Criteria[] crit = {
				 new Framework.Lookups.Criteria(Framework.Lookups.LogicalOperator.AND, (byte)Framework.Lookups.CritBeginGrouping.NOGROUP, (byte)Framework.Lookups.CritEndGrouping.NOGROUP, ACTFM.Lookups.GetCriteriaColumn(ACTTableGroups, "NAME", true), Framework.Lookups.OperatorEnum.EQUAL, strGroupName)
			};

			// Group lookups work like company lookups, with null when the framework returns
			// nothing.
			Framework.Groups.GroupList entities = ACTFM.Lookups.LookupGroupsReplace(crit).GetGroups(null);

			if (entities == null)
			{
				return null;
			}

			List<Framework.Groups.Group> groups = new List<Framework.Groups.Group>();
			foreach (Framework.Groups.Group grp in entities)
			{
				groups.Add(grp);
			}

			return groups;
		}

		private Framework.Groups.Group LookupGroup(string strGroupName)
		{
			List<Framework.Groups.Group> companies = LookupGroups(strGroupName);
			if (companies == null || companies.Count == 0)
			{
				return null;
			}

			return companies[0];
		}


		private void WriteGroups(DataTable dt, List<string> columns)
		{
			// Per row: unchanged rows are skipped; modified and deleted rows are fetched by the
			// Guid in the hidden ID column; deleted ones are removed; added rows create a new
			// group. An exception on one row moves on to the next row.
			foreach (DataRow dr in dt.Rows)
			{
				try
				{
					DataRowAssistant dra = (DataRowAssistant)dr;

					if (dr.RowState == DataRowState.Unchanged)
						continue;

					Framework.Groups.Group grp = null;

					if (dr.RowState == DataRowState.Modified || dr.RowState == DataRowState.Deleted)
					{
						string strRecordID = (string)dra[constACTEntityIDField];
						Guid grpID = new Guid(strRecordID);
						// The first group returned for the ID is used.
						grp = ACTFM.Groups.GetGroupsByID(null, grpID)[0];
						if (dr.RowState == DataRowState.Deleted)
						{
							ACTFM.Groups.DeleteGroup(grp);
							continue;
						}
					}
					else if (dr.RowState == DataRowState.Added)
					{
						grp = ACTFM.Groups.CreateGroup();
					}


					Framework.ComponentModel.DBFieldDescriptor[] fields = GetFields(ACTManagerGroups, ACTDescriptorsGroups);
					// UpdateEntity copies the mapped values onto the group before Update saves it.
					UpdateEntity(dr, columns, grp, fields);

					grp.Update();
				}
				catch
				{
				}

			}

		}

		/// <summary>
		/// Companies follow the same row-state steps as groups.
		/// </summary>
		private void WriteCompanies(DataTable dt, List<string> columns)
		{
			foreach (DataRow dr in dt.Rows)
			{
				try
				{
					DataRowAssistant dra = (DataRowAssistant)dr;

					if (dr.RowState == DataRowState.Unchanged)
						continue;

					Framework.Companies.Company cmp = null;

					if (dr.RowState == DataRowState.Modified || dr.RowState == DataRowState.Deleted)
					{
						string strRecordID = (string)dra[constACTEntityIDField];
						Guid cmpID = new Guid(strRecordID);
						cmp = ACTFM.Companies.GetCompaniesByID(null, cmpID)[0];
						if (dr.RowState == DataRowState.Deleted)
						{
							ACTFM.Companies.DeleteCompany(cmp);
							continue;
						}
					}
					else if (dr.RowState == DataRowState.Added)
					{
						cmp = ACTFM.Companies.CreateCompany();
					}

					Framework.ComponentModel.DBFieldDescriptor[] fields = GetFields(ACTManagerCompanies, ACTDescriptorsCompanies);
					UpdateEntity(dr, columns, cmp, fields);

					cmp.Update();
				}
				catch
				{
				}

			}
		}


		private void WriteContacts(DataTable dt, List<string> columns)
		{
			// Contacts follow the group steps, and also build a full name when it is blank, link
			// the contact to companies by name and add it to groups named in the membership
			// column.
			foreach (DataRow dr in dt.Rows)
			{
				try
				{

					DataRowAssistant dra = (DataRowAssistant)dr;
					if (dr.RowState == DataRowState.Unchanged)
						continue;

					Framework.Contacts.Contact cnt = null;

					if (dr.RowState == DataRowState.Modified || dr.RowState == DataRowState.Deleted)
					{
						string strRecordID = (string)dra[constACTEntityIDField];
						Guid cntID = new Guid(strRecordID);

						cnt = ACTFM.Contacts.GetContactsByID(null, cntID)[0];
						if (dr.RowState == DataRowState.Deleted)
						{
							ACTFM.Contacts.DeleteContact(cnt);
							continue;
						}
					}
					else if (dr.RowState == DataRowState.Added)
					{
						cnt = ACTFM.Contacts.CreateContact();
					}

					// FULLNAME is added to the caller's list once, so UpdateEntity always writes
					// the name built below.
					if (!columns.Contains("FULLNAME"))
					{
						columns.Add("FULLNAME");
					}

					ValueAssistant vaFullName = dra["FULLNAME"];
					ValueAssistant vaFirstName = dra["FIRSTNAME"];
					ValueAssistant vaMiddleName = dra["MIDDLENAME"];
					ValueAssistant vaLastName = dra["LASTNAME"];
					ValueAssistant vaNamePrefix = dra["NAMEPREFIX"];
					ValueAssistant vaNameSuffix = dra["NAMESUFFIX"];
					ValueAssistant vaSalutation = dra["SALUTATION"];

					// Construct full name for new record if full name is blank
					if (vaFullName.IsBlank)
					{
						// Builds a full name in prefix, first, middle, last, suffix order. For
						// example, Dr/Ann/B/Cole/Jr gives "Dr Ann B Cole Jr", and Dr with only a
						// last name of Cole gives "Dr Cole".
						string strFullName;

						if (!vaNamePrefix.IsBlank && !vaFirstName.IsBlank)
						{
							strFullName = vaNamePrefix.TextValue + " " + vaFirstName.TextValue;
						}
						else
						{
							strFullName = vaFirstName.TextValue;
						}

						// A blank salutation takes the first name.
						if (!vaFirstName.IsBlank && vaSalutation.IsBlank)
						{
							dr["SALUTATION"] = vaFirstName.TextValue;
						}

						if (!vaMiddleName.IsBlank)
						{
							if (strFullName.Length > 0)
							{
								strFullName += " ";
							}
							strFullName += vaMiddleName.TextValue;
						}

						if (!vaLastName.IsBlank)
						{
							if (strFullName.Length > 0)
							{
								strFullName += " ";
							}
							// With a prefix and no first name, the prefix goes before the last
							// name and replaces what was built so far.
							if (!vaNamePrefix.IsBlank && vaFirstName.IsBlank)
							{
								strFullName = vaNamePrefix.TextValue + " " + vaLastName.TextValue;
							}
							else
							{
								strFullName += vaLastName.TextValue;
							}
						}

						if (strFullName.Length == 0)
						{
							// A new row with no name parts at all gets ".".
							if (dr.RowState == DataRowState.Added)
							{
								strFullName = ".";
							}
						}
						else if (!vaNameSuffix.IsBlank)
						{
							// The suffix is added only when a name was built.
							strFullName = strFullName + " " + vaNameSuffix.TextValue;
						}

						dr["FULLNAME"] = strFullName;
						// Resets the cache so that later reads through dra see the FULLNAME just
						// written to the row.
						dra.ResetCache();
						// The name parts are trimmed before they are passed to the framework.
						cnt.ContactFields.SetNameParts(strFullName, vaFirstName.TextValue.Trim(), vaMiddleName.TextValue.Trim(), vaLastName.TextValue.Trim());
					}

					Framework.ComponentModel.DBFieldDescriptor[] fields = GetFields(ACTManagerContacts, ACTDescriptorsContacts);
					UpdateEntity(dr, columns, cnt, fields);

					ValueAssistant vaCompany = dra["COMPANYNAME"];
					// Each company found replaces the link: the link is cleared and set again, so
					// the last matching company remains linked.
					if (!vaCompany.IsBlank)
					{
						List<Framework.Companies.Company> companies = LookupCompanies((string)vaCompany);
						if (companies != null)
						{
							foreach (Framework.Companies.Company company in companies)
							{
								cnt.ClearCompanyLink();
								cnt.SetCompanyLink(company);
							}
						}
					}

					// The contact is saved before group membership is added, so the groups get the
					// stored record.
					cnt.Update();

					ValueAssistant vaGroup = dra[constACTGroupField];
					if (!vaGroup.IsBlank)
					{
						List<Framework.Groups.Group> groups = LookupGroups((string)vaGroup);
						if (groups != null)
						{
							Framework.Contacts.ContactList cntList = ACTFM.Contacts.GetContactAsContactList(cnt);
							foreach (Framework.Groups.Group grp in groups)
							{
								// Every group with a matching name gets the contact appended and
								// is saved.
								grp.AppendStaticContacts(cntList);
								grp.Update();
							}
						}
					}
				}
				catch (Exception ex)
				{
					// The row's error message is written to the console, and the next row is
					// processed.
					Console.WriteLine(ex.Message);
				}
			}
		}

		private void WriteHistory(DataTable dt, List<string> columns)
		{
			// Every row creates a new history item whatever its row state, with the user's own
			// record as creator. Failures skip the row.
			foreach (DataRow dr in dt.Rows)
			{
				try
				{
					DataRowAssistant dra = (DataRowAssistant)dr;
					Framework.Histories.History h = ACTFM.Histories.CreateHistory();
					h.CreateUserID = ACTFM.Contacts.GetMyRecord().ID;
					h.HistoryType = ACTFM.Histories.GetHistoryType(dra["HISTORY_TYPE"].TextValue);
					h.Regarding = (string)dra["REGARDING"];
					h.Details = (string)dra["DETAILS"];
					h.StartTime = (DateTime)dra["START_TIME"];
					// A null end time takes the start time.
					if (dra["END_TIME"].IsNull)
					{
						h.EndTime = h.StartTime;
					}
					else
					{
						h.EndTime = (DateTime)dra["END_TIME"];
					}

					if (!dra[LinkColumnContact].IsBlank)
					{
						// Contacts are matched by full name and filtered by the company column;
						// each match replaces the list, so the last one is kept.
						List<Framework.Contacts.Contact> contacts = LookupContactsByFullName((string)dra[LinkColumnContact], (string)dra[LinkColumnCompany]);
						if (contacts != null)
						{
							foreach (Framework.Contacts.Contact contact in contacts)
							{
								h.ContactList = ACTFM.Contacts.GetContactAsContactList(contact);
							}
						}
					}

					if (!dra[LinkColumnCompany].IsBlank)
					{
						// Companies and groups work the same way, with the last match replacing
						// earlier ones.
						List<Framework.Companies.Company> companies = LookupCompanies((string)dra[LinkColumnCompany]);
						if (companies != null)
						{
							foreach (Framework.Companies.Company company in companies)
							{
								h.CompanyList = ACTFM.Companies.GetCompanyAsCompanyList(company);
							}
						}
					}

					if (!dra[LinkColumnGroup].IsBlank)
					{
						List<Framework.Groups.Group> groups = LookupGroups((string)dra[LinkColumnGroup]);
						if (groups != null)
						{
							foreach (Framework.Groups.Group group in groups)
							{
								h.GroupList = ACTFM.Groups.GetGroupAsGroupList(group);
							}
						}
					}

					// With no link at all, the history goes to the user's own record.
					if (h.ContactList == null && h.CompanyList == null && h.GroupList == null)
					{
						h.ContactList = ACTFM.Contacts.GetContactAsContactList(ACTFM.Contacts.GetMyRecord());
					}

					if (!dra["ATTACHMENT_FILENAME"].IsBlank)
					{
						try
						{
							// An attachment is made only for an existing file. Its description is
							// ATTACHMENT_NAME, or the file name when that is blank; attachment
							// errors still let the history save.
							if (File.Exists((string)dra["ATTACHMENT_FILENAME"]))
							{
								Framework.SupplementalFiles.Attachment att = ACTFM.SupplementalFileManager.CreateAttachment(Framework.SupplementalFiles.AttachmentMate.History, (string)dra["ATTACHMENT_FILENAME"], (string)(!dra["ATTACHMENT_NAME"].IsBlank ? dra["ATTACHMENT_NAME"] : dra["ATTACHMENT_FILENAME"]), false);
								h.Attachment = att;
							}
						}
						catch
						{
						}
					}
					h.Update();
				}
				catch (Exception ex)
				{
				}
			}
		}

		private void WriteNotes(DataTable dt, List<string> columns)
		{
			// Notes follow the history steps, with no time fields; every row creates a note-only
			// note.
			foreach (DataRow dr in dt.Rows)
			{
				try
				{
					DataRowAssistant dra = (DataRowAssistant)dr;
					Framework.Notes.Note n = ACTFM.Notes.CreateNote();
					n.CreateUserID = ACTFM.Contacts.GetMyRecord().ID;
					n.NoteType = new Framework.Notes.NoteType(Framework.Notes.SystemNoteType.NOTEONLY);
					n.NoteText = (string)dra["NOTE_TEXT"];
					// DisplayDate is set only when a note time is given; otherwise the framework's
					// default stays.
					if (!dra["NOTE_TIME"].IsNull)
					{
						n.DisplayDate = (DateTime)dra["NOTE_TIME"];
					}

					if (!dra[LinkColumnContact].IsBlank)
					{
						List<Framework.Contacts.Contact> contacts = LookupContactsByFullName((string)dra[LinkColumnContact], (string)dra[LinkColumnCompany]);
						if (contacts != null)
						{
							foreach (Framework.Contacts.Contact contact in contacts)
							{
								n.ContactList = ACTFM.Contacts.GetContactAsContactList(contact);
							}
						}
					}

					if (!dra[LinkColumnCompany].IsBlank)
					{
						List<Framework.Companies.Company> companies = LookupCompanies((string)dra[LinkColumnCompany]);
						if (companies != null)
						{
							foreach (Framework.Companies.Company company in companies)
							{
								n.CompanyList = ACTFM.Companies.GetCompanyAsCompanyList(company);
							}
						}
					}

					if (!dra[LinkColumnGroup].IsBlank)
					{
						List<Framework.Groups.Group> groups = LookupGroups((string)dra[LinkColumnGroup]);
						if (groups != null)
						{
							foreach (Framework.Groups.Group group in groups)
							{
								n.GroupList = ACTFM.Groups.GetGroupAsGroupList(group);
							}
						}
					}

					// With no link at all, the note goes to the user's own record.
					if (n.ContactList == null && n.CompanyList == null && n.GroupList == null)
					{
						n.ContactList = ACTFM.Contacts.GetContactAsContactList(ACTFM.Contacts.GetMyRecord());
					}

					if (!dra["ATTACHMENT_FILENAME"].IsBlank)
					{
						try
						{
							if (File.Exists((string)dra["ATTACHMENT_FILENAME"]))
							{
								// The file must exist; the description falls back to the file
								// name.
								Framework.SupplementalFiles.Attachment att = ACTFM.SupplementalFileManager.CreateAttachment(Framework.SupplementalFiles.AttachmentMate.Note, (string)dra["ATTACHMENT_FILENAME"], (string)(!dra["ATTACHMENT_NAME"].IsBlank ? dra["ATTACHMENT_NAME"] : dra["ATTACHMENT_FILENAME"]), false);
								n.Attachment = att;
							}
						}
						catch
						{
						}
					}
					n.Update();
				}
				catch (Exception ex)
				{
				}
			}
		}

		private void WriteOpportunities(DataTable dt, List<string> columns)
		{
			// Unchanged rows are skipped. Name, estimated close date, probability, privacy,
			// status, process and stage are read first because CreateOpportunity needs them for
			// added rows.
			foreach (DataRow dr in dt.Rows)
			{
				try
				{
					DataRowAssistant dra = (DataRowAssistant)dr;
					if (dr.RowState == DataRowState.Unchanged)
						continue;

					Framework.Opportunities.Opportunity op = null;
					Framework.Contacts.Contact cnt = null;

					// Put tat in local variables since they might be need by a Added state
					string strOpportName = (string)dra[FullColumnName(ACTTableOpportunities, "NAME")];
					// Defaults when the columns are blank: estimated close now, probability 0, not
					// private.
					DateTime dateEstimateClose = DateTime.Now;
					int probability = 0;
					bool isPrivate = false;

					if (!dra[FullColumnName(ACTTableOpportunities, "ESTIMATEDCLOSEDATE")].IsBlank)
					{
						dateEstimateClose = (DateTime)dra[FullColumnName(ACTTableOpportunities, "ESTIMATEDCLOSEDATE")];
					}

					if (!dra[FullColumnName(ACTTableOpportunities, "PROBABILITYPCT")].IsBlank)
					{
						// Probability unboxes as int, so the column must hold an int value.
						probability = (int)dra[FullColumnName(ACTTableOpportunities, "PROBABILITYPCT")];
					}

					if (!dra[FullColumnName(ACTTableOpportunities, "ISPRIVATE")].IsBlank)
					{
						isPrivate = (bool)dra[FullColumnName(ACTTableOpportunities, "ISPRIVATE")];
					}

					// Adapt status to the ACT! model
					string strStatus = (string)dra[FullColumnName(ACTTableOpportunities, "STATUSNUM")];
					// The two extra names from the pick list map back to the framework names "Won"
					// and "Lost" before the enum conversion.
					if (strStatus == "ClosedWon")
					{
						strStatus = "Won";
					}

					if (strStatus == "ClosedLost")
					{
						strStatus = "Lost";
					}

					Framework.Opportunities.OpportunityStatus status = (Framework.Opportunities.OpportunityStatus)StringValue.Get(strStatus).ToEnum(typeof(Framework.Opportunities.OpportunityStatus));
					// These checks run before the row-state branch, so any row whose process or
					// stage does not resolve is left unwritten, deleted rows included.
					OpportunityProcess process = OpportunityProcess.GetProcess(((string)dra[FullColumnName("PROCESS", "NAME")]));
					if (process == null)
					{
						continue;
					}

					Framework.Opportunities.Stage stage = process.GetStage((string)dra[FullColumnName("STAGE", "NAME")]);
					if (stage == null)
					{
						continue;
					}


					if (dr.RowState == DataRowState.Modified || dr.RowState == DataRowState.Deleted)
					{
						string strRecordID = (string)dra[constACTEntityIDField];
						Guid opID = new Guid(strRecordID);
						// Existing opportunities are fetched by the Guid in the hidden ID column;
						// deleted ones are removed and the row ends there.
						op = ACTFM.Opportunities.GetOpportunities(new Guid[] { opID }, null)[0];
						if (dr.RowState == DataRowState.Deleted)
						{
							ACTFM.Opportunities.DeleteOpportunity(op);
							continue;
						}
					}
					else if (dr.RowState == DataRowState.Added)
					{
						// Look up contact record
						if (!dra[FullColumnName(m_strOpportContactTableName, "FULLNAME")].IsBlank)
						{
							// The contact is found by full name, filtered by company, taking the
							// first match.
							cnt = LookupContactByFullName((string)dra[FullColumnName(m_strOpportContactTableName, "FULLNAME")], (string)dra[FullColumnName(m_strOpportContactTableName, "COMPANYNAME")]);
						}

						// Do assignment to user's own record if not provide
						if (cnt == null)
						{
							// With no contact found, the opportunity goes to the user's own
							// record.
							cnt = ACTFM.Contacts.GetMyRecord();
						}

						// A null result skips the row.
						op = ACTFM.Opportunities.CreateOpportunity(strOpportName, cnt, status, stage, probability, dateEstimateClose, isPrivate);

						// if the op is null something is wrong
						if (op == null)
						{
							continue;
						}
					}

					// The actual close date is set only when given; competitor, details, reason
					// and source are assigned on every write.
					if (!dra[FullColumnName(ACTTableOpportunities, "ACTUALCLOSEDATE")].IsBlank)
					{
						op.ActualCloseDate = (DateTime)dra[FullColumnName(ACTTableOpportunities, "ACTUALCLOSEDATE")];
					}

					op.Competitor = (string)dra[FullColumnName(ACTTableOpportunities, "COMPETITOR")];
					op.Details = (string)dra[FullColumnName(ACTTableOpportunities, "DETAILS")];

					// New opportunities already got privacy, probability, stage and status from
					// CreateOpportunity, so only modified rows assign them here.
					if (dr.RowState == DataRowState.Modified)
					{
						op.IsPrivate = isPrivate;
						op.Probability = probability;
						op.Stage = stage;
						op.Status = status;
					}

					op.Reason = (string)dra[FullColumnName(ACTTableOpportunities, "CLOSEREASON")];
					op.Source = (string)dra[FullColumnName(ACTTableOpportunities, "SOURCE")];

               //Adding product information in the Products table if opportunity product column is added in the mapping page
               if (!dra[ACTFieldProduct].IsBlank)
               {
                  // Adds one product line when the product column is filled. The four numbers
                  // unbox as decimal, so the product columns must hold decimal values.
                  string strProdName = (string)dra[ACTFieldProduct];
                  decimal prodQty = (decimal)dra[ACTFieldProductQuantity];
                  decimal prodPrice = (decimal)dra[ACTFieldProductPrice];
                  decimal prodCost = (decimal)dra[ACTFieldProductCost];
                  decimal prodDiscount = (decimal)dra[ACTFieldProductDiscount];
                  // A quantity of 0 with a positive price becomes 1.
                  if (prodQty == 0 && prodPrice > 0) prodQty = 1;

                  // A zero price is looked up by product name in the cache that ReadProducts
                  // filled; with no match it stays 0.
                  if (prodPrice == 0)
                  {
                     var objPrdt = GetProductByName(strProdName);
                     if (objPrdt != null) prodPrice = objPrdt.Price;
                  }

                  // A discount of 1 or more is read as a percentage: 15 becomes 0.15, while 0.15
                  // stays as it is.
                  if (prodDiscount >= 1)
                     prodDiscount /= 100;
                  // The product line gets an empty item number.
                  op.AddProduct(strProdName, "", prodCost, prodPrice, prodQty, prodDiscount);
               }

					for (int i = 1; i < 8; i++)
					{
						// User fields 1 to 7 go to zero-based slots 0 to 6; for example, USER1
						// goes to slot 0.
						op.SetOpportunityField(i - 1, dra[FullColumnName(ACTTableOpportunities, "USER" + i.ToString())].TextValue);
					}

					op.Update();
				}
				catch (Exception ex)
				{
				}
			}
		}

		private void WriteProducts(DataTable dt, List<string> columns)
		{
			// Unchanged rows are skipped. Modified and deleted rows find their product by the
			// hidden ID; added rows create one. A failure skips the row.
			foreach (DataRow dr in dt.Rows)
			{
				try
				{

					DataRowAssistant dra = (DataRowAssistant)dr;
					if (dr.RowState == DataRowState.Unchanged)
						continue;

					Framework.Opportunities.Product p = null;

					string strProduct = (string)dra[FieldDesProdDescription];
					string strItemNumber = (string)dra[FieldDesProdItemNumber];
					decimal cost = (decimal)dra[FieldDesProdCost];
					decimal price = (decimal)dra[FieldDesProdPrice];

	            bool blnProcessed = false;
               bool rowDeleted = false;
					if (dr.RowState == DataRowState.Modified || dr.RowState == DataRowState.Deleted)
					{
						string strRecordID = (string)dra[constACTEntityIDField];
						Guid objGuid = new Guid(strRecordID);
                    Framework.Opportunities.Product objFoundProduct = null;
                               
                    // The cache is tried first. On a miss, every product is scanned for the ID and
                    // the match is cached; a product that is not found skips the row.
                    if (!_cachedProducts.TryGetValue(objGuid, out objFoundProduct))
                    {
                        Framework.Opportunities.ProductList entities = ACTFM.Products.GetProducts(null);
                        foreach (Framework.Opportunities.Product prod in entities)
						      {
							      Guid prodGuid = prod.ID;
							      if (prodGuid.Equals(objGuid))
							      {
								      p = prod;
								      _cachedProducts.Add(objGuid, p);
								      break;
							      }
						      }

						      if (p == null)
						      {
							      continue;
						      }
                    }
                    else
                    {
	                   p = objFoundProduct;
                    }


						if (p  != null)
						{
                       Framework.Opportunities.Product[] dlProducts = new Framework.Opportunities.Product[1];
                       blnProcessed = true;
                       dlProducts[0] = p;
						          // A deleted product is removed through a one-element array. A
						          // modified one gets new price, cost and item number on the
						          // cached object; its name is not changed.
						          rowDeleted = dr.RowState == DataRowState.Deleted;

						          if (rowDeleted)
						          {
							          ACTFM.Products.DeleteProducts(dlProducts);
						          }
						          else
						          {
							          p.Price = price;
							          p.Cost = cost;
							          p.ItemNumber = strItemNumber;
						          }
                    }
					}

					if (dr.RowState == DataRowState.Added)
					{
						// New products are created from description, item number, price and cost,
						// then cached; a failure to add to the cache is ignored.
						Framework.Opportunities.Product prod = ACTFM.Products.CreateProduct(strProduct, strItemNumber, price, cost);
						if (prod != null)
						{
							try
							{
								_cachedProducts.Add(prod.ID, prod);
							}
							catch
							{
							}
						}
					}
				}
				catch (Exception ex)
				{
				}
			}
        }

        /// <summary>
        /// Matches names with case and surrounding spaces ignored: " Widget " finds "widget". It
        /// returns the first hit in dictionary order, or null.
        /// </summary>
        private Framework.Opportunities.Product GetProductByName(string name)
        {
            foreach (var p in _cachedProducts.Values)
            {
                if (p.Name.ToLower().Trim() == name.ToLower().Trim()) return p;
            }

            return null;
        }

		private void WriteActivities(DataTable dt, List<string> columns)
		{
			// Every row creates a new activity. Contacts come from the contact link, from every
			// contact of each matching company and from every contact of each matching group.
			foreach (DataRow dr in dt.Rows)
			{
				try
				{
					DataRowAssistant dra = (DataRowAssistant)dr;

					Framework.Activities.ActivityTemplate objAct = ACTFM.Activities.CreateActivity();

					if (!dra[LinkColumnContact].IsBlank)
					{
						// Contact matches are filtered by the company column, as in WriteHistory.
						List<Framework.Contacts.Contact> contacts = LookupContactsByFullName((string)dra[LinkColumnContact], (string)dra[LinkColumnCompany]);
						if (contacts != null)
						{
							foreach (Framework.Contacts.Contact contact in contacts)
							{
								objAct.ActivityContacts.Add(contact);
							}
						}
					}
					if (!dra[LinkColumnCompany].IsBlank)
					{
						List<Framework.Companies.Company> companies = LookupCompanies((string)dra[LinkColumnCompany]);
						if (companies != null)
						{
							foreach (Framework.Companies.Company company in companies)
							{
								Framework.Contacts.ContactList contacts = company.GetContacts(null);
								if (contacts != null)
								{
									foreach (Framework.Contacts.Contact contact in contacts)
									{
										objAct.ActivityContacts.Add(contact);
									}
								}
							}
						}
					}

					if (!dra[LinkColumnGroup].IsBlank)
					{
						List<Framework.Groups.Group> groups = LookupGroups((string)dra[LinkColumnGroup]);
						if (groups != null)
						{
							foreach (Framework.Groups.Group group in groups)
							{
								Framework.Contacts.ContactList contacts = group.GetContacts(null);
								if (contacts != null)
								{
									foreach (Framework.Contacts.Contact contact in contacts)
									{
										objAct.ActivityContacts.Add(contact);
									}
								}
							}
						}
					}

					// With no contacts gathered, the user's own record is added.
					if (objAct.ContactCount == 0)
					{
						foreach (Framework.Contacts.Contact c in ACTFM.Contacts.GetContactAsContactList(ACTFM.Contacts.GetMyRecord()))
						{
							objAct.ActivityContacts.Add(c);
						}
					}

					// banner color
					if (dra["BANNERCOLOR"] != null)
					{
						// The banner color is taken by name through Color.FromName, using the
						// names offered in AppendActivityTable.
						Color crBanner = Color.FromName(dra["BANNERCOLOR"].ToString());
						objAct.BannerColor = crBanner;
					}

					// The activity type is found by its name text; the following bool, int, string
					// and DateTime casts need non-null values of those types.
					objAct.Type = ACTFM.Activities.GetActivityType(dra["ACTIVITY_TYPE"].TextValue);

					objAct.Regarding = (string)dra["REGARDING"];

					objAct.Details = (string)dra["DETAILS"];

					objAct.IsTimeless = (bool)dra["ISTIMELESS"];

					objAct.StartTime = (DateTime)dra["START_TIME"];

					// A null end time takes the start time.
					if (dra["END_TIME"].IsNull)
					{
						objAct.EndTime = objAct.StartTime;
					}
					else
					{
						objAct.EndTime = (DateTime)dra["END_TIME"];
					}

					objAct.IsAlarmed = (bool)dra["ISALARMED"];

					objAct.LeadMinutes = (int)dra["LEADMINUTES"];

					objAct.UseAllDayBanner = (bool)dra["USEBANNER"];

					objAct.ExternalId = (string)dra["EXTERNALID"];

					objAct.IsCleared = (bool)dra["ISCLEARED"];

					objAct.IsEvent = (bool)dra["ISEVENT"];

					objAct.IsPrivate = (bool)dra["ISPRIVATE"];

					objAct.Location = (string)dra["LOCATION"];

					if (!dra["SOURCENUM"].IsBlank)
					{
						// The source name is parsed without regard to case into the type of the
						// current SourceId.
						objAct.SourceId = (ActivityRecordSource)Enum.Parse(objAct.SourceId.GetType(), (string)dra["SOURCENUM"], true);
					}

					if (!dra["ATTACHMENT_FILENAME"].IsBlank)
					{
						try
						{
							// The attachment is made only for an existing file, with
							// ATTACHMENT_NAME or the file name as description.
							if (File.Exists((string)dra["ATTACHMENT_FILENAME"]))
							{
								Framework.SupplementalFiles.Attachment att = ACTFM.SupplementalFileManager.CreateAttachment(Framework.SupplementalFiles.AttachmentMate.Note, (string)dra["ATTACHMENT_FILENAME"], (string)(!dra["ATTACHMENT_NAME"].IsBlank ? dra["ATTACHMENT_NAME"] : dra["ATTACHMENT_FILENAME"]), false);
								objAct.Attachment = att;
							}
						}
						catch
						{
						}
					}

					objAct.Update();
				}
				catch (Exception ex)
				{
				}
			}
		}

		private void WriteCustomTable(DataTable dt, List<string> columns)
		{
			// The sub-entity descriptor and manager are fetched once and used for every row.
			Framework.CustomEntities.CustomEntityDescriptor ct = ACTFM.CustomEntities.GetCustomEntityDescriptor(TableName2SubEntity(dt.TableName));
			var ctmgr = ACTFM.CustomEntities.GetSubEntityManager<Act.Framework.CustomEntities.CustomSubEntity>(ct);
			foreach (DataRow dr in dt.Rows)
			{
				DataRowAssistant dra = (DataRowAssistant)dr;

				try
				{
					Framework.CustomEntities.CustomSubEntity cte = null;
					// Added rows create an entity, and modified or deleted rows fetch it by the
					// hidden ID.
					if (dr.RowState == DataRowState.Added)
					{
						cte = ctmgr.CreateCustomEntity();
					}
					else if (dr.RowState == DataRowState.Modified || dr.RowState == DataRowState.Deleted)
					{
						string strRecordID = (string)dra[constACTEntityIDField];
						Guid cteID = new Guid(strRecordID);
						cte = ctmgr.GetCustomEntitiesByID(null, cteID)[0];
						// A deleted entity is removed, but it still passes through UpdateEntity
						// and Update below; only the link steps are skipped.
						if (dr.RowState == DataRowState.Deleted)
						{
							ctmgr.DeleteCustomEntity(cte);
						}
					}

					Framework.CustomEntities.CustomEntityFieldDescriptor[] fields = ctmgr.GetCustomEntityFieldDescriptors();
					UpdateEntity(dr, columns, cte, fields);

					// Contact, company and group links each resolve by name. Companies and groups
					// also set the contacts that belong to them on the entity.
					if (dr.RowState != DataRowState.Deleted)
					{
						if (!dra[LinkColumnContact].IsBlank)
						{
							List<Framework.Contacts.Contact> contacts = LookupContactsByFullName((string)dra[LinkColumnContact], (string)dra[LinkColumnCompany]);
							if (contacts != null)
							{
								foreach (Framework.Contacts.Contact contact in contacts)
								{
									cte.SetContacts(ACTFM.Contacts.GetContactAsContactList(contact));
								}
							}
						}

						if (!dra[LinkColumnCompany].IsBlank)
						{
							List<Framework.Companies.Company> companies = LookupCompanies((string)dra[LinkColumnCompany]);
							if (companies != null)
							{
								foreach (Framework.Companies.Company company in companies)
								{
									Framework.Contacts.ContactList relatedContacts = company.GetContacts(null);
									cte.SetCompanies(ACTFM.Companies.GetCompanyAsCompanyList(company));
									if (relatedContacts != null)
									{
										foreach (Framework.Contacts.Contact contact in relatedContacts)
										{
											cte.SetContacts(ACTFM.Contacts.GetContactAsContactList(contact));
										}
									}
								}
							}
						}

						if (!dra[LinkColumnGroup].IsBlank)
						{
							List<Framework.Groups.Group> groups = LookupGroups((string)dra[LinkColumnGroup]);
							if (groups != null)
							{
								foreach (Framework.Groups.Group group in groups)
								{
									cte.SetGroups(ACTFM.Groups.GetGroupAsGroupList(group));
									var relatedContacts = group.GetContacts(null);
									if (relatedContacts != null)
									{
										cte.SetContacts(relatedContacts);
									}
								}
							}
						}
					}
					// The entity is saved after its fields and links are set.
					cte.Update();
				}
				catch (Exception ex)
				{
				}
			}
		}

		/// <summary>
		/// The "empty" value (.IsNull = true) is different from blank value (.IsBlank = true)
		/// It actually carries a DBNull value.
		/// Let's update value is not blank and its column allows nullable or zero length text
		/// Blank value will bring ERROR to the Add/Update process.
		/// </summary>
		private void UpdateEntity(DataRow dr, List<string> columns, object entity, Framework.ComponentModel.DBFieldDescriptor[] fields)
		{
			// Whether full names are used is decided from the first entry of columns alone; an
			// empty list means plain names.
			DataRowAssistant dra = (DataRowAssistant)dr;

			// is using full column name?
			bool blnFullColName = false;
			string strColName = "";

			if (columns.Count > 0)
			{
				blnFullColName = columns[0].Contains(ACTTableNameSeparator);
			}


			// A null entity writes nothing.
			if (entity != null)
			{
				foreach (Framework.ComponentModel.DBFieldDescriptor fld in fields)
				{
					if (!blnFullColName)
					{
						strColName = fld.ColumnName;
					}
					else
					{
						strColName = FullColumnName(fld.TableName, fld.ColumnName);
					}

					// Be aware of compatibility to ACT groups/leads/contact where column name is not
					// excluded table name is not in place
					if (columns.Contains(strColName))
					{
						DataRowValue value = dra[strColName] as DataRowValue;

						DataColumn col = value.Column;
						DASchema.ColumnProperties colProp = DASchema.AccessColumnProperties(col);

						// Read-only columns are never written back.
						if (colProp.IsReadOnly)
						{
							// ACT fields aren't always accurate
							// ignore them
							continue;
						}

						object v = value.Value;

						// Blank values are handled by column type. Non-string columns are skipped;
						// a string null stays null if allowed, becomes "" if blank text is
						// allowed, or is skipped; blank text stays if allowed, becomes null if
						// nullable, or is skipped.
						if (value.IsBlank)
						{
							// The defined column might not allow blank value or NULL
							if (!col.DataType.Equals(typeof(string)))
							{
								continue;
							}
							else if (value.IsNull)
							{
								// Coming from NULL
								if (!colProp.IsNullAllowed)
								{
									if (!colProp.IsZeroLengthTextAllowed)
									{
										continue;
									}
									v = "";
								}
							}
							else
							{
								// Change from other data type to blank string
								if (!colProp.IsZeroLengthTextAllowed)
								{
									if (!colProp.IsNullAllowed)
									{
										continue;   // Bad luck
									}
									else
									{
										v = null;
									}
								}
							}
						}
						else if (col.DataType.Equals(typeof(string)) && colProp.FieldSize > 0)
						{
							// Non-blank strings are cut to FieldSize: with a size of 5, "Hamburg"
							// becomes "Hambu".
							v = v.ToString().SafeSubstring(0, colProp.FieldSize);
						}

						try
						{
							// A failing SetValue leaves that field as it was, and the next
							// descriptor is processed.
							fld.SetValue(entity, v);
						}
						catch (Exception ex)
						{
							String.Format("Field {0} failed to be set due to:\n\t{1}", fld.ColumnName, ex.Message);
						}
					}
				}
			}
		}
	}
}
