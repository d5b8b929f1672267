using DaltaLio.DL.DataAccess;
using DaltaLio.Engine.Logging;
using DaltaLio.Support;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using DaltaLio.Engine;
using System.Text;
using EVRIVIK.Validation;

namespace DaltaLio.Engine.Rules
{
	/// <summary>
	/// Stores the mapping that exists between the source data source and the target data source.
	/// This object is passed to the merger to direct the merging operation.
	/// </summary>
	public class Definition
	{
		#region Member variables

		private DAConnection m_target = null;		// target datasource
		private DAConnection m_source = null;		// source datasource

		private Dictionary<string, TableMapping> m_tableMappingCollection = new Dictionary<string, TableMapping>();
		#endregion

		#region Construction

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="target"></param>
		/// <param name="source"></param>
		public Definition(DAConnection target, DAConnection source)
		{
			m_target = target;
			m_source = source;
		}

		public Definition()
		{
		}

		#endregion

		#region DataProviderStateInformation

		public DAConnection Source
		{
			get { return m_source; }
			set { this.m_source = value; }
		}

		public DAConnection Target
		{
			get { return m_target; }
			set { this.m_target = value; }
		}

		#endregion

		#region Table-Level Mapping Members

		public Dictionary<string, TableMapping> TableMappingCollection
		{
			get { return this.m_tableMappingCollection; }
			set { this.m_tableMappingCollection = value; }
		}

		public TableMapping this[string targetTableName]
		{
			// Replaces any existing mapping for the name, and does not check that the mapping's
			// own TargetTableName matches the key.
			set { m_tableMappingCollection[targetTableName] = value; }
			get
			{
				try
				{
					// Throws KeyNotFoundException when no mapping exists for the name; the catch
					// turns that into a null return, so callers cannot tell a missing mapping from
					// one that was stored as null.
					return m_tableMappingCollection[targetTableName];
				}
				catch (Exception) { }
				return null;
			}
		}

		/// <summary>
		/// Deletes all the definition table mappings and their inner field mappings.
		/// </summary>
		public void ResetMapping()
		{
			m_tableMappingCollection.Clear();
		}

		/// <summary>
		/// Indicates whether a TableMapping has been created for a target table.
		/// </summary>
		/// <param name="targetTableName"></param>
		/// <returns></returns>
		public bool IsTableMappingDefined(string targetTableName)
		{
			return m_tableMappingCollection.ContainsKey(targetTableName);
		}

		/// <summary>
		/// Creates a table mapping for the target table, with the table's key fields filled in.
		/// </summary>
		/// <param name="targetTableName"></param>
		/// <returns></returns>
		public TableMapping CreateTableMapping(string targetTableName)
		{
			List<string> keyFieldsList;
			TableMapping tableMapping;
			// Table names are looked up in the target schema only; a mapping is always keyed by
			// its target table.
			DataTable targetTable = m_target.Schema.Tables[targetTableName];

			// Autofill the key fields for the target table
			keyFieldsList = GetTableKeyFields(targetTable);

			// Create a table mapping
			tableMapping = new TableMapping(this);
			tableMapping.TargetTableName = targetTableName;

			// Store each of the key fields with its column
			foreach (string keyField in keyFieldsList)
			{
				// Key fields come from the target table's primary key and unique constraints, so
				// matching is always done against target columns.
				tableMapping.KeyFields.Add(keyField, targetTable.Columns[keyField]);
			}
			// The new mapping is not added to TableMappingCollection; callers store it through the
			// indexer.
			return tableMapping;
		}

		/// <summary>
		/// Validates the current state of the Definition object and provides a
		/// human-readable output string if there is an error condition.
		/// </summary>
		/// <returns>the validation result of the definition and its table mappings.</returns>
		public DefinitionValidate Validate()
		{
			DefinitionValidate result = new DefinitionValidate();
			result.SourceProviderName = this.m_source.Provider.UniqueName;
			result.TargetProviderName = this.m_target.Provider.UniqueName;
			// An empty collection is reported as "Table Mapping has not been defined" and is not
			// flagged by any per-table check.
			result.TableMappingAvailable = (m_tableMappingCollection.Count != 0);

			foreach (TableMapping tableMapping in this.m_tableMappingCollection.Values)
			{
				Validate(tableMapping, result);
			}
			return result;
		}


		/// <summary>
		/// Validates a single table mapping and adds its result to the definition result if it fails.
		/// </summary>
		private void Validate(TableMapping tableMapping, DefinitionValidate result)
		{
			TableMappingValidate tableValidate;

			// Only failing table mappings are added, so ValidateList is empty when every mapping
			// is valid.
			if (!tableMapping.Validate(out tableValidate))
			{
				result.ValidateList.Add(tableValidate);
			}
		}


		/// <summary>
		/// A static method that takes a datatable object and returns the names of the 
		/// columns used for uniqueness enforcement.
		/// </summary>
		/// <param name="table"></param>
		/// <returns></returns>
		public static List<string> GetTableKeyFields(DataTable table)
		{
			// Dictionary keys act as a set, so a column that is both in the primary key and in a
			// unique constraint is listed once.
			Dictionary<string, int> fieldSet = new Dictionary<string, int>(); // used as a set of distinct names
			List<string> keyFields = new List<string>();

			// Add the primary key columns to the fieldSet
			AddColumnNames(fieldSet, table.PrimaryKey);

			// Consider unique constraints as key fields, if there are any
			foreach (object ocColumns in table.Constraints)
			{
				UniqueConstraint columns = ocColumns as UniqueConstraint;
				if (columns != null)
				{
					AddColumnNames(fieldSet, columns.Columns);
				}
			}           // foreach constraints
			// The list follows the dictionary's enumeration order, which matches first-insertion
			// order while nothing is removed, so primary key columns come first.
			keyFields.AddRange(fieldSet.Keys);
			return keyFields;
		}


		/// <summary>
		/// Adds a range of column names to the set used by GetTableKeyFields.
		/// </summary>
		/// <param name="fieldSet"></param>
		/// <param name="columnCollection"></param>
		private static void AddColumnNames(Dictionary<string, int> fieldSet, IEnumerable<DataColumn> columnCollection)
		{
			foreach (DataColumn col in columnCollection)
			{
				// Assigning by indexer instead of Add keeps repeated names from throwing.
				fieldSet[col.ColumnName] = 0;
			}
		}

		#endregion
	}

	#region Definition Validation Classes

	/// <summary>
	/// Gathers all of the information from the TableMappingValidates 
	/// into a single human- and machine-readable entity.
	/// </summary>
	public class DefinitionValidate : ValidateReportAdapter
	{
		public bool TableMappingAvailable = false;
		public string SourceProviderName = "";
		public string TargetProviderName = "";
		public List<TableMappingValidate> ValidateList = new List<TableMappingValidate>();

		#region Public REPORT/VALIDATEXML/LOGXML methods

		public override string Report
		{
			get
			{
				StringBuilder strbld = new StringBuilder();

				strbld.Append("Definition: Target Provider '" + TargetProviderName + "'"
					+ ", Source Provider '" + SourceProviderName + "'.\n");
				if (!TableMappingAvailable)
				{
					strbld.Append("    Table Mapping has not been defined.\n");
				}

				foreach (TableMappingValidate tableMappingValidate in ValidateList)
				{
					// A blank line separates each table report from the definition heading and
					// from the previous table.
					strbld.Append("\n");
					strbld.Append(tableMappingValidate.Report);
				}
				return strbld.ToString();
			}
		}
		#endregion

		#region Public VALIDATION methods

		public override XmlDocument ValidateXML
		{
			get
			{
				// Add a user-defined validation entry if the table mapping is missing,
				// nothing else to do in this level.
				XmlDocument xmlDoc = base.ValidateXML;
				XmlElement xmlRoot = xmlDoc.DocumentElement;
				// With no table mapping, the single entry above is the whole report and no
				// per-table entries are added.
				if (TableMappingAvailable == false)
				{
					AddValidationEntry(xmlRoot, IssueSeverity.Issue, "false",
									"false", "Table Mapping has not been defined.");
					return xmlDoc;
				}

				// For each table mapping, load the validate report (xml) and add it
				// to the parent defintion validate report
				foreach (TableMappingValidate tvr in ValidateList)
				{
					// The descendant search gathers every ValidationEntry in the table report,
					// however deeply nested, and flattens them under this root.
					foreach (XmlNode node in tvr.ValidateXML.SelectNodes("//ValidationEntry"))
					{
						// Nodes must be imported before they can be appended, because they belong
						// to another XmlDocument.
						XmlNode xmlNode = xmlDoc.ImportNode(node, true);
						xmlRoot.AppendChild(xmlNode);
					}
				}
				return xmlDoc;
			}
		}


		public override XmlDocument LogXML
		{
			get
			{
				// A definition has no log document of its own; callers get null here.
				return null;
			}
		}

		#endregion
	}
	#endregion
}
