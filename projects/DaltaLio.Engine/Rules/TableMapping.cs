using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DaltaLio.Support;
using DaltaLio.Engine.Logging;
using EVRIVIK.Common;
using System.Data.SqlClient;
using EVRIVIK.Logging;
using DaltaLio.DL.DataAccess;
using System.Text.RegularExpressions;
using DaltaLio.Engine;
using EVRIVIK.Validation;

namespace DaltaLio.Engine.Rules
{
	/// <summary>
	/// The table mapping object specifies the source and target table for
	/// a merge operation, along with a collection of field mapping rules
	/// for describing the way data gets conveyed from the source table to
	/// the target table.
	/// 
	/// Validation of this class will show you if you have inadvertantly overmapped the 
	/// source fields to the target fields, for instance by mapping a single
	/// source column (field) to two target columns (fields).
	/// </summary>
	public class TableMapping
	{
		#region Member variables

		private string m_SourceTableName = "";
		private string m_TargetTableName = "";
		private NotFoundMergeAction m_MatchNotFound;
		private FoundMergeAction m_MatchFound;
		private UpdateFieldRule m_UpdateFieldRule;
		private Dictionary<string, FieldMappingRule> m_FieldRules = new Dictionary<string, FieldMappingRule>();
		private Dictionary<string, DataColumn> m_KeyFields = new Dictionary<string, DataColumn>();
		private Definition m_Definition;
		private TargetDuplicateAction m_TargetDuplicateAction;
		private BadConversionAction m_BadConversionAction;

		#endregion Member variables

		#region Constructor

		/// <summary>
		/// The only way a TableMapping can be constructed is by calling
		/// Definition.CreateTableMapping, which will configure the parent
		/// associations correctly.
		/// </summary>
		/// <param name="definition"></param>
		internal TableMapping(Definition definition)
		{
			this.m_Definition = definition;
			// New mappings start with FirstWins on target duplicates and SkipRecord on bad
			// conversions unless changed.
			this.m_TargetDuplicateAction = TargetDuplicateAction.FirstWins;
			this.m_BadConversionAction = BadConversionAction.SkipRecord;
		}

		#endregion Constructor

		#region Identifiers & Navigation Members

		/// <summary>
		/// The parent Definition object.
		/// </summary>
		public Definition Definition
		{
			get { return m_Definition; }
		}


		public string SourceTableName
		{
			get { return m_SourceTableName; }
			internal set { m_SourceTableName = value; }
		}

		public string TargetTableName
		{
			get { return m_TargetTableName; }
			internal set { m_TargetTableName = value; }
		}

		/// <summary>
		/// Gets you the schema table object for the source table.
		/// </summary>
		public DataTable SourceTable
		{
			get
			{
				// An empty name means no source table has been assigned yet; null is returned
				// instead of a schema lookup.
				if (m_SourceTableName.Length == 0) { return null; }
				return this.m_Definition.Source.Schema.Tables[m_SourceTableName];
			}
		}

		/// <summary>
		/// Gets you the schema table object for the target table.
		/// </summary>
		public DataTable TargetTable
		{
			get
			{
				// The name stays empty until Definition.CreateTableMapping sets it.
				if (m_TargetTableName.Length == 0) { return null; }
				return this.m_Definition.Target.Schema.Tables[m_TargetTableName];
			}
		}

		#endregion Identifiers & Navigation Members

		#region Merge Action Members

		/// <summary>
		/// If the Merge Engine finds a match in the Target Table using the 
		/// matching fields, this enumeration tells the Merge Engine what to do when it finds a Match.
		/// </summary>
		public FoundMergeAction MatchFoundAction
		{
			get { return m_MatchFound; }
			set { m_MatchFound = value; }
		}

		/// <summary>
		/// This enumeration tells the MergeEngine what to do when it does not find a 
		/// match in the Target Table for the Source Record.
		/// </summary>
		public NotFoundMergeAction MatchNotFoundAction
		{
			get { return m_MatchNotFound; }
			set { m_MatchNotFound = value; }
		}

		public UpdateFieldRule UpdateFieldRule
		{
			get { return m_UpdateFieldRule; }
			set { m_UpdateFieldRule = value; }
		}
		#endregion Merge Action Members

		#region Field Mapping Members

		/// <summary>
		/// The dictionary gets returned to you so that you can use it
		/// to alter the list, iterate over it, etc.
		/// </summary>
		public Dictionary<string, FieldMappingRule> FieldRulesCollection
		{
			get { return m_FieldRules; }
			internal set { m_FieldRules = value; }
		}

		/// <summary>
		/// Use this indexer to retrieve a rule by target field name.
		/// </summary>
		/// <param name="targetFieldName"></param>
		/// <returns></returns>
		public FieldMappingRule this[string targetFieldName]
		{
			set { m_FieldRules[targetFieldName] = value; }
			get
			{
				try
				{
					FieldMappingRule tm = null;
					// TryGetValue already returns null for a missing name; the catch only covers a
					// null key.
					m_FieldRules.TryGetValue(targetFieldName, out tm);
					return tm;
				}
				catch (Exception) { }
				return null;
			}
		}

		/// <summary>
		/// Indicates whether a FieldMappingRule has been created for the given target field.
		/// </summary>
		/// <param name="targetFieldName"></param>
		/// <returns></returns>
		public bool IsFieldMappingRuleDefined(string targetFieldName)
		{
			return m_FieldRules.ContainsKey(targetFieldName);
		}

		/// <summary>
		/// Indicates whether a rule takes its data from the given source column.
		/// </summary>
		/// <param name="sourceFieldName"></param>
		/// <returns></returns>
		public bool IsSourceFieldInUse(string sourceFieldName)
		{
			foreach(FieldMappingRule fmr in this.FieldRulesCollection.Values)
			{
				// Compares by the column object's current name, not by SourceFieldName, so rules
				// whose column was cleared are not counted.
				if (fmr.SourceColumn != null && fmr.SourceColumn.ColumnName == sourceFieldName)
				{
					return true;
				}
			}
			return false;
		}

		#endregion Field Mapping Members

		#region Key Mapping Members

		/// <summary>
		/// For effeciency of accessing the key field information, the keys are stored in a different
		/// data structure.
		/// </summary>
		public Dictionary<string, DataColumn> KeyFields
		{
			get { return m_KeyFields; }
			internal set { m_KeyFields = value; }
		}
		#endregion Key Mapping Members

		#region Optional and Required Fields Members

		/// <summary>
		/// Returns a dictionary of the mapped required fields from the target table.
		/// </summary>
		/// <returns></returns>
		public Dictionary<string, DataColumn> GetRequiredFields()
		{
			return GetFieldCollection(DASchema.ColumnRequiredStatus.Required);
		}

		/// <summary>
		/// Returns a dictionary of the mapped optional fields from the target table.
		/// </summary>
		/// <returns></returns>
		public Dictionary<string, DataColumn> GetOptionalFields()
		{
			return GetFieldCollection(DASchema.ColumnRequiredStatus.Optional);
		}

		/// <summary>
		/// This has a place in GetRequiredFields and GetOptionalFields
		/// </summary>
		/// <param name="status"></param>
		private Dictionary<string, DataColumn> GetFieldCollection(DASchema.ColumnRequiredStatus status)
		{
			Dictionary<string, DataColumn> optionalFields = new Dictionary<string, DataColumn>();

			foreach (FieldMappingRule rule in m_FieldRules.Values)
			{
				// Every rule must have a TargetColumn here, because its column properties are read
				// without a null check.
				if (DASchema.AccessColumnProperties(rule.TargetColumn).RequiredStatus == status)
				{
					// The dictionary is keyed by target field name, so each target field appears
					// once even with repeated rules.
					optionalFields[rule.TargetFieldName] = rule.TargetColumn;
				}
			}
			return optionalFields;
		}

		#endregion Optional and Required Fields Members

		#region Other Properties Members

		public BadConversionAction BadConversionAction
		{
			get { return m_BadConversionAction; }
			set { this.m_BadConversionAction = value; }
		}

		public TargetDuplicateAction TargetDuplicateAction
		{
			get { return m_TargetDuplicateAction; }
			set { this.m_TargetDuplicateAction = value; }
		}

		#endregion Other Properties Members

		#region Core Methods

		/// <summary>
		/// Specifies the source table.  This method clears any field mapping rules
		/// that were based upon existing source table field mappings.
		/// </summary>
		/// <param name="strSourceTable"></param>
		public void AssignSourceTable(string strSourceTable)
		{
			// The table is checked before the same-name shortcut, so reassigning an unknown name
			// always throws, even when it equals the current one.
			if (!this.m_Definition.Source.Schema.Tables.Contains(strSourceTable))
			{
				throw new EngineException(string.Format("The table {0} does not exist in the source.",
					strSourceTable), null);
			}

			if (strSourceTable == this.m_SourceTableName) { return; } // don't bother wasting time..

			string strOldSourceTableName = this.m_SourceTableName;

			// On the first assignment the old name is empty and nothing is removed. Constant rules
			// are always kept because they do not depend on the source table.
			if ((strOldSourceTableName.Length > 0)
				&& (strOldSourceTableName != strSourceTable)) // source tables differ
			{
				// Clear rules whose source data come from the old source table
				List<FieldMappingRule> removalList = new List<FieldMappingRule>();

				// Rules are collected first and removed afterwards, because removing from a
				// Dictionary while enumerating its Values throws.
				foreach(FieldMappingRule fmr in m_FieldRules.Values)
				{
					if (fmr.MergeSource == MergeSource.SourceColumn)
					{
						removalList.Add(fmr);
					}
				}

				foreach (FieldMappingRule fmr in removalList)
				{
					m_FieldRules.Remove(fmr.TargetFieldName);
				}
			}
			m_SourceTableName = strSourceTable;
		}

		/// <summary>
		/// Constructs a new field mapping rule with the provided arguments and the
		/// default transformation.
		/// A quick-access method to the more complicated CreateFieldMappingRule method.
		/// </summary>
		/// <param name="targetFieldName"></param>
		/// <param name="colSource"></param>
		/// <returns></returns>
		public FieldMappingRule CreateFieldMappingRule(string targetFieldName, DataColumn colSource)
		{
			// The column is resolved again by name in the current source table, so colSource must
			// belong to that table and cannot be null.
			return CreateFieldMappingRule(targetFieldName, colSource.ColumnName, Transformation.NoTransformation, MergeSource.SourceColumn);
		}

		/// <summary>
		/// Constructs a new field mapping rule with the provided arguments. If the
		/// mergeSource is set to MergeSource.SourceColumn then the source value must be
		/// the name of the source column/field, otherwise the source value must be
		/// a textual constant/template to be used in the merge operation.
		/// </summary>
		/// <param name="targetFieldName">Name of the target field.</param>
		/// <param name="source">Name of the source column or a constant."</param>
		/// <param name="transformation">The transformation direction.</param>
		/// <param name="mergeSource">The source of the field data.</param>
		/// <returns></returns>
		public FieldMappingRule CreateFieldMappingRule(string targetFieldName, string source, Transformation transformation, MergeSource mergeSource)
		{
			// for some kinds of source information (column), source table must be assigned already for you to pass the source information
			if (mergeSource == MergeSource.SourceColumn && m_SourceTableName.Length == 0)
			{
				throw new EngineException(string.Format("There is no source table for the target table '{0}'.",
					this.m_TargetTableName), null);
			}

			FieldMappingRule rule = null;

			if (!Definition.Target.Schema.Tables[this.m_TargetTableName].Columns.Contains(targetFieldName))
			{
				throw new EngineException(string.Format("Target table '{0}' does not have field '{1}'.",
					this.m_TargetTableName, targetFieldName), null);
			}

			DataColumn targetColumn = Definition.Target.Schema.Tables[this.m_TargetTableName].Columns[targetFieldName];

			if (mergeSource == MergeSource.SourceColumn)
			{
				if (!this.Definition.Source.Schema.Tables[this.m_SourceTableName].Columns.Contains(source))
				{
					throw new EngineException(string.Format("Source table '{0}' does not have field '{1}'.",
						this.m_SourceTableName, source), null);
				}

				rule = new FieldMappingRule(this, Definition.Source.Schema.Tables[this.m_SourceTableName].Columns[source], targetColumn, transformation);
			}
			else
			{
				rule = new FieldMappingRule(this, targetColumn, transformation, mergeSource, source);
			}
			// The indexer replaces any existing rule for the target field, so each target field
			// has at most one rule.
			this[targetFieldName] = rule;

			return rule;
		}


		/// <summary>
		/// Deletes all field mappings.
		/// </summary>
		public void ResetFieldMapping()
		{
			m_FieldRules.Clear();
		}
		#endregion Core Methods

		#region Key Mapping Methods

		/// <summary>
		/// Deletes all the key fields of this mapping.
		/// </summary>
		public void ResetKeys()
		{
			m_KeyFields.Clear();
		}

		/// <summary>
		/// Adds a key to the mapping.
		/// 
		/// This implements the idea of a composite key, each of which adds to a
		/// collective working key for the purpose of deterministic searches
		/// of records.
		/// </summary>
		/// <param name="strKeyColumnName"></param>
		public void AddKey(string strKeyColumnName)
		{
			// The column comes from the target table. An unknown name stores null instead of
			// throwing, and a missing target table name makes TargetTable null and throws.
			m_KeyFields[strKeyColumnName] = this.TargetTable.Columns[strKeyColumnName];
		}
		#endregion Key Mapping Methods

		#region Validation Methods

		/// <summary>
		/// Validates all the keys in the collection.
		/// 
		/// If there is an unmapped field we get the name of the key and
		/// save it in unmappedKeyFields for the calling function.
		/// </summary>
		/// <param name="unmappedKeyFields"></param>
		/// <returns></returns>
		public bool ValidateKeyFields(out List<string> unmappedKeyFields)
		{
			unmappedKeyFields = new List<string>();
			// An empty key list counts as a failure, with an empty unmapped list, so Validate
			// stores no names for this case.
			if (m_KeyFields.Count == 0)
			{
				return false;
			}

			return ValidateFieldList(m_KeyFields.Keys, unmappedKeyFields);
		}

		/// <summary>
		/// Collects the mapped key fields.
		/// </summary>
		/// <param name="mappedKeyKeyFields"></param>
		/// <returns>false if the mapped key fields are all of the field rules, else true</returns>
		public bool ValidateAllKeyFields(out List<string> mappedKeyKeyFields)
		{
			mappedKeyKeyFields = new List<string>();

			foreach (string keyField in m_KeyFields.Keys)
			{
				FieldMappingRule fbr = null;
				if (m_FieldRules.TryGetValue(keyField, out fbr))
				{
					mappedKeyKeyFields.Add(keyField);
				}
			}
			// Returns false when every rule is a key field, including when there are no rules at
			// all (0 == 0). Validate uses this to flag a mapping that copies only keys.
			if (mappedKeyKeyFields.Count == m_FieldRules.Count)
				return false;
			else
				return true;
		}


		/// <summary>
		/// This validates whether or not the required fields have been mapped.
		/// </summary>
		/// <param name="unmappedRequiredFields"></param>
		/// <returns></returns>
		public bool ValidateRequiredFields(out List<string> unmappedRequiredFields)
		{
			unmappedRequiredFields = new List<string>();
			List<string> requiredFields = new List<string>();
			DataTable targetTable = this.TargetTable;
			if (targetTable != null)
			{
				foreach (DataColumn targetColumn in targetTable.Columns)
				{
					if (DASchema.AccessColumnProperties(targetColumn).RequiredStatus == DASchema.ColumnRequiredStatus.Required)
					{
						requiredFields.Add(targetColumn.ColumnName);
					}
				}
			}
			if (requiredFields.Count == 0)
				return true;
			else
				return ValidateFieldList(requiredFields, unmappedRequiredFields);
		}

		/// <summary>
		/// This validates whether or not the optional fields have been mapped.
		/// </summary>
		/// <param name="unmappedOptionalFields"></param>
		/// <returns></returns>
		public bool ValidateOptionalFields(out List<string> unmappedOptionalFields)
		{
			unmappedOptionalFields = new List<string>();
			ICollection<string> optionalFields = GetOptionalFields().Keys;
			if (optionalFields.Count == 0)
				return true;
			else
				return ValidateFieldList(optionalFields, unmappedOptionalFields);
		}

		/// <summary>
		/// This validates whether or not any key fields are mapped to constants.
		/// This is a sanity check on the behaviors of incremental and repeatable
		/// table merges. If field(s) are not mapped, it may lead to the merge
		/// inserting a deep set of record duplicates into the target.
		/// </summary>
		/// <param name="keyFieldsMappedToConstant"></param>
		/// <returns></returns>
		public bool ValidateKeyFieldsMappedToConstant(out List<string> keyFieldsMappedToConstant)
		{
			keyFieldsMappedToConstant = new List<string>();
			// With no key fields this returns false with an empty list, as ValidateKeyFields does.
			if (m_KeyFields.Count == 0)
			{
				return false;
			}

			foreach (string keyFieldName in m_KeyFields.Keys)
			{
				FieldMappingRule rule = null;
				if (m_FieldRules.TryGetValue(keyFieldName, out rule) 
					&& rule.MergeSource == MergeSource.Constant)
				{
					keyFieldsMappedToConstant.Add(keyFieldName);
				}
			}

			// Valid only when no key field takes a constant, since a constant key matches every
			// source record to the same target record.
			return keyFieldsMappedToConstant.Count == 0;
		}

		/// <summary>
		/// This tests whether all of the source fields are mapped.
		/// </summary>
		/// <param name="unmappedSourceFields"></param>
		/// <returns></returns>
		public bool ValidateSourceFields(out List<string> unmappedSourceFields)
		{
			unmappedSourceFields = new List<string>();

			// With no source table assigned, or the name missing from the schema, nothing is
			// listed here; Validate reports that case through SourceStatus.
			if (!this.Definition.Source.Schema.Tables.Contains(this.m_SourceTableName))
			{
				return true;
			}
			foreach(DataColumn sourceColumn in this.Definition.Source.Schema.Tables[this.m_SourceTableName].Columns)
			{
				DASchema.ColumnProperties sourceCP = DASchema.AccessColumnProperties(sourceColumn);
				// Columns marked ExcludeFromMapping, or not exportable, never count as unmapped.
				if (!IsSourceFieldMapped(sourceColumn.ColumnName)
					&& !sourceCP.ExcludeFromMapping
					&& sourceCP.IsExportable
					)
				{
					unmappedSourceFields.Add(sourceColumn.ColumnName);
				}
			}
			return unmappedSourceFields.Count == 0;
		}

		/// <summary>
		/// This tests whether any source columns are in use by multiple
		/// field mapping rules, which can result in data corruption in the target.
		/// </summary>
		/// <param name="multipleMappedSourceFields"></param>
		/// <returns></returns>
		public bool ValidateMultipleMappedSourceFields(out List<string> multipleMappedSourceFields)
		{
			multipleMappedSourceFields = new List<string>();

			List<string> mappedFields = new List<string>(); ;
			foreach(FieldMappingRule rule in FieldRulesCollection.Values)
			{
				// Every non-constant source is checked here, which differs from the SourceColumn
				// test used elsewhere.
				if(rule.MergeSource != MergeSource.Constant)
				{
					// Each duplicated name is listed once, however many rules share it. Example:
					// three rules reading "A" give ["A"].
					if (mappedFields.Contains(rule.SourceFieldName))
					{
						if (!multipleMappedSourceFields.Contains(rule.SourceFieldName))
						{
							multipleMappedSourceFields.Add(rule.SourceFieldName);
						}
					}
					else
					{
						mappedFields.Add(rule.SourceFieldName);
					}
				}
			}

			return (multipleMappedSourceFields.Count == 0);
		}

		public bool ValidateMappedFieldsWithPredefinedValues(out List<string> mappedFieldsWithPredefinedValues)
		{
			mappedFieldsWithPredefinedValues = new List<string>();

			foreach (FieldMappingRule fieldMappingRule in FieldRulesCollection.Values)
			{
				// Target fields missing from the schema are skipped silently by the catch below.
				try
				{
					DASchema.ColumnProperties cp = DASchema.AccessColumnProperties(this.Definition.Target.Schema.Tables[m_TargetTableName].Columns[fieldMappingRule.TargetFieldName]);
					if (cp.PossibleValues.IsNotEmpty(false))
					{
						mappedFieldsWithPredefinedValues.Add(fieldMappingRule.TargetFieldName);
					}
				}
				catch
				{
				}
			}
			// Always returns true, so the branch in Validate that records these fields is never
			// taken and the list stays empty.
			return true; // I'm always valid
		}
		#endregion Validation Methods

		#region Internal Methods

		/// <summary>
		/// This method exists due to the difficulty in testing whether a rule
		/// in the rules collection dictionary exists with the sourceColumnName
		/// as a data member.
		/// </summary>
		/// <param name="sourceColumnName"></param>
		/// <returns></returns>
		private bool IsSourceFieldMapped(string sourceColumnName)
		{
			foreach (FieldMappingRule rule in m_FieldRules.Values)
			{
				// Matches by name, so a rule whose column was cleared but whose name is still set
				// still counts as mapped.
				if (rule.SourceFieldName == sourceColumnName)
				{
					return true;
				}
			}
			return false;
		}

		#endregion Internal Methods

		#region Pending Validation Methods

		/// <summary>
		/// Central validation method for TableMapping class.
		/// </summary>
		/// <returns></returns>
		public bool Validate(out TableMappingValidate validateResult)
		{
			// Stays null when validation passes; callers get details only on failure.
			validateResult = null;
			TableMappingValidate result = new TableMappingValidate();
			result.SourceTableName = this.m_SourceTableName;
			result.TargetTableName = this.m_TargetTableName;
			result.SourceStatus = this.Definition.Source.Schema.Tables.Contains(this.m_SourceTableName);
			result.TargetStatus = this.Definition.Target.Schema.Tables.Contains(this.m_TargetTableName);
			result.FieldRulesAvailable = (this.m_FieldRules.Count != 0);
			// TargetTable is null when no target name is set; the table properties are read for
			// that value too.
			DASchema.TableProperties tp = DASchema.AccessTableProperties(this.TargetTable);
			// Add-only tables need no key, since they never look for matching records.
			result.KeyFieldsAvailable = m_KeyFields.Count > 0 || tp.AddOnlyMode;
			// Flags Add on both match and no match for keyed tables, since that adds records even
			// when a match exists.
			result.DoubleAddMergeAction = (!tp.AddOnlyMode
				&& m_KeyFields.Count > 0
				&& (this.m_MatchFound == FoundMergeAction.Add
				&& this.m_MatchNotFound == NotFoundMergeAction.Add));

			// Do not always show unmappedKeyFields
			List<string> resultList = null;
			// The result's list fields must already be non-null, because the final check reads
			// Count on each one whether or not it was assigned here.
			if (!ValidateKeyFields(out resultList))
			{
				result.unmappedKeyFields = resultList;
				PopulateDisplayName(result.unmappedKeyFields, result.unmappedKeyFieldsDisplay, this.Definition.Target.Schema.Tables[this.m_TargetTableName]);
			}
			// Show mappedKeyFields if they are all of the mapping
			if (!ValidateAllKeyFields(out resultList))
			{
				result.mappedKeyFieldsDisplayIfTheyAreAll = resultList;
				PopulateDisplayName(result.mappedKeyFieldsDisplayIfTheyAreAll, result.mappedKeyFieldsDisplayIfTheyAreAllDisplay, this.Definition.Target.Schema.Tables[this.m_TargetTableName]);
			}
			if (!(ValidateOptionalFields(out resultList)))
			{
				result.unmappedOptionalFields = resultList;
				PopulateDisplayName(result.unmappedOptionalFields, result.unmappedOptionalFieldsDisplay, this.Definition.Target.Schema.Tables[this.m_TargetTableName]);
			}
			if (!(ValidateRequiredFields(out resultList)))
			{
				result.unmappedRequiredFields = resultList;
				PopulateDisplayName(result.unmappedRequiredFields, result.unmappedRequiredFieldsDisplay, this.Definition.Target.Schema.Tables[this.m_TargetTableName]);
			}
			if(!(ValidateKeyFieldsMappedToConstant(out resultList)))
			{
				result.keyFieldsMappedToConstant = resultList;
				PopulateDisplayName(result.keyFieldsMappedToConstant, result.keyFieldsMappedToConstantDisplay, this.Definition.Target.Schema.Tables[this.m_TargetTableName]);
			}
			if (!(ValidateSourceFields(out resultList)))
			{
				result.unmappedSourceFields = resultList;
				PopulateDisplayName(result.unmappedSourceFields, result.unmappedSourceFieldsDisplay, this.Definition.Source.Schema.Tables[this.m_SourceTableName]);
			}
			if (!(ValidateMultipleMappedSourceFields(out resultList)))
			{
				result.multipleMappedSourceFields = resultList;
				PopulateDisplayName(result.multipleMappedSourceFields, result.multipleMappedSourceFieldsDisplay, this.Definition.Source.Schema.Tables[this.m_SourceTableName]);
			}
			if (!(ValidateMappedFieldsWithPredefinedValues(out resultList)))
			{
				result.mappedFieldsWithPredefinedValues = resultList;
				// Uses the source table for display names although these are target fields; the
				// branch is never reached because the check above always passes.
				PopulateDisplayName(result.mappedFieldsWithPredefinedValues, result.mappedFieldsWithPredefinedValuesDisplay, this.Definition.Source.Schema.Tables[this.m_SourceTableName]);
			}
			// All the conditions the table mapping must meet to be valid.
			bool IsTmSimulationValid = (result.SourceStatus
				&& result.TargetStatus
				&& result.unmappedKeyFields.Count == 0
				&& result.mappedKeyFieldsDisplayIfTheyAreAll.Count == 0
				&& result.unmappedOptionalFields.Count == 0
				&& result.unmappedRequiredFields.Count == 0
				&& result.KeyFieldsAvailable
				&& result.FieldRulesAvailable
				&& result.unmappedSourceFields.Count == 0
				&& result.multipleMappedSourceFields.Count == 0
				&& result.keyFieldsMappedToConstant.Count == 0
				&& result.mappedFieldsWithPredefinedValues.Count == 0
				&& !result.DoubleAddMergeAction);

			// Return result object if validation failed
			if (!IsTmSimulationValid)
			{
				// Every condition above must hold; any one failing returns the whole result with
				// all lists filled in.
				validateResult = result;
			}
			return IsTmSimulationValid;
		}


		private bool ValidateFieldList(IEnumerable<string> listToTest, List<string> unmappedFields)
		{
			foreach (string targetFieldName in listToTest)
			{
				if (!IsFieldMappingRuleDefined(targetFieldName))
				{
					unmappedFields.Add(targetFieldName);
				}
			}
			return unmappedFields.Count == 0;
		}

		private void PopulateDisplayName(List<string> fieldNames, List<string> fieldNamesDisplay, DataTable table)
		{
			foreach (string name in fieldNames)
			{
				// Throws if a name is not in the given table, so each list must be paired with the
				// table its names came from.
				string displayName = DASchema.AccessColumnProperties(table.Columns[name]).DisplayName;
				fieldNamesDisplay.Add(displayName);
			}
		}

		#endregion Pending Validation Methods

		#region AutoMatching

		/// <summary>
		/// Creates field mapping rules for the target fields whose names match
		/// a source field, leaving already defined rules in place.
		/// </summary>
		/// <param name="tm">the table mapping to fill</param>
		/// <param name="bResetMapping">whether to clear the existing field mapping first</param>
		public static void AutoMatch(TableMapping tm, bool bResetMapping) 
		{
			// Both tables must be assigned; a null TargetTable or SourceTable throws here.
			Dictionary<string, DataColumn> lstTargetSources = AutoMatch(tm.TargetTable.Columns, tm.SourceTable.Columns);
			// With no matches the existing rules are kept even when bResetMapping is true.
			if (lstTargetSources.Count == 0) return;
			if (bResetMapping)
			{
				tm.ResetFieldMapping();
			}

			foreach (KeyValuePair<string, DataColumn> kvp in lstTargetSources)
			{
				// Rules that already exist are kept; after a reset every match gets a new rule.
				if (!tm.IsFieldMappingRuleDefined(kvp.Key))
				{
					tm.CreateFieldMappingRule(kvp.Key, kvp.Value);
				}
			}
		}

		/// <summary>
		/// Pairs target columns with source columns by comparing their names and captions.
		/// </summary>
		/// <param name="lstTargets"></param>
		/// <param name="lstSources"></param>
		/// <returns>source columns keyed by target column name</returns>
		private static Dictionary<string, DataColumn> AutoMatch(DataColumnCollection lstTargets, DataColumnCollection lstSources)
		{
			Dictionary<string, DataColumn> htOut = new Dictionary<string, DataColumn>();

			// Source columns go in the outer loop, so the first source column in schema order wins
			// a target. After a match the inner break stops that source from taking any further
			// targets.
			foreach (DataColumn colSource in lstSources)
			{
				foreach (DataColumn colTrg in lstTargets)
				{
					DASchema.ColumnProperties cp = DASchema.AccessColumnProperties(colTrg);
					// Read-only and excluded target columns are never paired, and a target gets
					// only the first source that matches it.
					if (!cp.ExcludeFromMapping
						&& !htOut.ContainsKey(colTrg.ColumnName) && !colTrg.ReadOnly)
					{
						// The heart of this method is comparing caption and column name in (up to) 4 different ways to see if
						// there is a match. If there is a column that matches, then we add the mapping info to the hashtable.
						// If two columns match, only the first is taken.
						bool fMatch = false;
						List<KeyValuePair<string, string>> lstPairings = new List<KeyValuePair<string, string>>();
						// Captions are tried before names; the first pair that matches decides.
						lstPairings.Add(new KeyValuePair<string, string>(colTrg.Caption, colSource.Caption));
						lstPairings.Add(new KeyValuePair<string, string>(colTrg.Caption, colSource.ColumnName));
						lstPairings.Add(new KeyValuePair<string, string>(colTrg.ColumnName, colSource.Caption));
						lstPairings.Add(new KeyValuePair<string, string>(colTrg.ColumnName, colSource.ColumnName));
						foreach (KeyValuePair<string, string> kvp in lstPairings)
						{
							fMatch = MatchFieldNames(kvp.Key, kvp.Value);
							if (fMatch)
							{
								break;
							}
						}
						if (fMatch) 
						{
							htOut.Add(colTrg.ColumnName, colSource);
							break;
						}
					}
				}
			}
			return htOut;
		}

		/// <summary>
		/// Utility method used to match field names based on weak criteria.
		/// </summary>
		/// <param name="strTgt"></param>
		/// <param name="strSrc"></param>
		/// <returns></returns>
		private static bool MatchFieldNames(string strTgt, string strSrc)
		{
			// An empty caption or name never matches, which stops the empty string from matching
			// every field.
			if ((strTgt.Length == 0) || (strSrc.Length == 0)) { return false; }

			string strTrg = NormalizeFieldName(strTgt);
			string strSour = NormalizeFieldName(strSrc);
			if (strTrg == strSour) { return true; }	// exact match
			string intersection = Intersect(strTrg, strSour);
			// A partial match needs the shorter normalized name to appear whole inside the other,
			// at its start or end. Example: "ID" against "CUSTOMERID" matches at the end; "STOM"
			// would not.
			if ((intersection == strTrg) || (intersection == strSour))
			{
				if (intersection == strTrg) 
				{
					// IndexOf finds only the first occurrence, so a name that appears twice is
					// judged by its first position.
					int index = strSour.IndexOf(intersection);
					if (index == 0 || index + intersection.Length == strSour.Length) 
					{
						return true;
					}
				}
				if (intersection == strSour)
				{
					int index = strTrg.IndexOf(intersection);
					if (index == 0 || index + intersection.Length == strTrg.Length)
					{
						return true;
					}
				}
			}
			
			return false;
		}

		/// <summary>
		/// Utility method used to normalize the strings for named in source
		/// and target fields, used to get better field pairing using fuzzy
		/// name matching logic
		/// </summary>
		/// <param name="strField"></param>
		/// <returns></returns>
		private static string NormalizeFieldName(string strField)
		{
			// Underscores and spaces are removed and case is ignored. Example: "Cust_Id" and "CUST
			// ID" both become "CUSTID".
			return strField.Replace("_", "").Replace(" ", "").ToUpper();
		}

		#endregion AutoMatching

		#region Fuzzty Match Logic

		/// <summary>
		/// Returns the longest run of consecutive characters shared by both strings, taken from the
		/// longer one. When runs are equal in length, the earliest one found is kept. No common
		/// character gives "".
		/// </summary>
		private static string Intersect(string l, string r)
		{
			char[] longCharArray = l.ToCharArray();
			char[] shortCharArray = r.ToCharArray();
			// When the lengths are equal, l is used as the longer pattern.
			char[] tmpCL = l.Length >= r.Length ? longCharArray : shortCharArray; // Get Longer pattern and Shorter pattern
			char[] tmpCS = l.Length < r.Length ? longCharArray : shortCharArray;
			char[] lcs = null;
			int lcsFirst, lcsLast, posLL, posSL;
			int lcsCurrentIndex = -1;
			for (lcsFirst = 0; lcsFirst < tmpCL.Length; lcsFirst++) // Sweep the LongPattern first
			{
				char target = tmpCL[lcsFirst];
				for (posSL = 0; posSL < tmpCS.Length; posSL++)
				{
					if (tmpCS[posSL] == target) // Found where the intersection may begin
					{
						lcsLast = lcsFirst;	// variable lcsLast is the left-most index of CL that is in intersection
						posLL = lcsLast + 1;	// variable posLL becomes the right-most index of CL that is in intersection
						lcsCurrentIndex = posSL + 1;
						for (; posLL < tmpCL.Length && lcsCurrentIndex < tmpCS.Length; posLL++, lcsCurrentIndex++)
						{
							if (tmpCL[posLL] != tmpCS[lcsCurrentIndex])
							{
								break;
							}
						}
						// Steps back from the first mismatch, or from the end of either array, to
						// the last index that still matched.
						posLL--;
						lcsCurrentIndex--;
						char[] lcsCandidate = new char[posLL - lcsLast + 1];
						for (int i = lcsLast; i <= posLL; i++)
						{
							lcsCandidate[i - lcsLast] = tmpCL[i];
						}
						if (lcs == null)
						{
							lcs = lcsCandidate;
						}
						else if (lcsCandidate.Length > lcs.Length)
						{
							lcs = lcsCandidate;
						}
					}
				}
			}
			if (lcs == null)
			{
				return "";
			}
			else
			{
				return new string(lcs);
			}
		}
		#endregion
	}
}
