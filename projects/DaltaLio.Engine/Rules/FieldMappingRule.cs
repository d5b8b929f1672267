using DaltaLio.Support;
using DaltaLio.Engine.Logging;
using System.Data;
using DaltaLio.DL.DataAccess;
using EVRIVIK.Logging;
using EVRIVIK.Common;
using DaltaLio.Engine;
using System.Linq;
using EVRIVIK.Validation;

namespace DaltaLio.Engine.Rules
{
	/// <summary>
	/// This is the foundational data structure of the rulebase.
	/// 
	/// A field mapping rule indicates a rule for populating a target
	/// field with data from a source field (column or constant).
	/// 
	/// Field mapping rules can be assembled into a mapping scheme by using
	/// the TableMapping class.  The rules are stored in a dictionary 
	/// built into a table mapping which then becomes part of a Source/Target 
	/// definition which is the core input parameter to the Merge operation.
	/// </summary>
	public class FieldMappingRule
	{
		#region Member Variables

		private DataColumn m_SourceColumn;
		private DataColumn m_TargetColumn;
		private Transformation m_Transformation;
		private MergeSource m_MergeSource;
		private TableMapping m_TableMapping;
		private string m_SourceFieldName = "";
		private string m_TargetFieldName = "";
		private string m_SourceConstant = "";

		#endregion Member Variables

		#region Constructor

		/// <summary>
		/// If you use an internal constructor, then field mapping rules can
		/// only be created by TableMapping objects, not by outside callers.
		/// </summary>
		internal FieldMappingRule() { }


		/// <summary>
		/// Constructor -- Source Column -WITHOUT- Source Table Assignment
		/// </summary>
		/// <param name="tableMapping"></param>
		/// <param name="sourceFieldName"></param>
		/// <param name="targetFieldName"></param>
		/// <param name="transformation"></param>
		internal FieldMappingRule(TableMapping tableMapping, string sourceFieldName, string targetFieldName, Transformation transformation)
		{
			this.m_TableMapping = tableMapping;
			this.m_SourceFieldName = sourceFieldName;
			this.m_TargetFieldName = targetFieldName;
			this.m_Transformation = transformation;
			// Only names are kept here; IsValid stays false until SourceColumn and TargetColumn
			// are set.
			this.m_SourceColumn = null;
			this.m_TargetColumn = null;
			this.m_SourceConstant = "";
			this.m_MergeSource = MergeSource.SourceColumn;
		}

		/// <summary>
		/// Constructor -- Constant Source -WITHOUT- Source Table Assignment
		/// </summary>
		/// <param name="tableMapping"></param>
		/// <param name="targetFieldName"></param>
		/// <param name="transformation"></param>
		/// <param name="mergeSource"></param>
		/// <param name="sourceConstant"></param>
		internal FieldMappingRule(TableMapping tableMapping, string targetFieldName, Transformation transformation, MergeSource mergeSource, string sourceConstant)
		{
			this.m_TableMapping = tableMapping;
			// A constant rule never has a source field name, so IsSourceFieldMapped and duplicate
			// checks ignore it.
			this.m_SourceFieldName = "";
			this.m_TargetFieldName = targetFieldName;
			this.m_Transformation = transformation;
			this.m_SourceColumn = null;
			this.m_TargetColumn = null;
			this.m_MergeSource = mergeSource;
			this.m_SourceConstant = sourceConstant;
		}

		/// <summary>
		/// Constructor -- Source column and Target Column
		/// This constructor -DOES- assume the Source Table Assignment has taken place
		/// </summary>
		/// <param name="tableMapping"></param>
		/// <param name="sourceColumn"></param>
		/// <param name="targetColumn"></param>
		/// <param name="transformation"></param>
		internal FieldMappingRule(TableMapping tableMapping, DataColumn sourceColumn, DataColumn targetColumn, Transformation transformation)
		{
			this.m_TableMapping = tableMapping;
			this.m_SourceColumn = sourceColumn;
			this.m_TargetColumn = targetColumn;
			// Goes through the property setter, unlike the name-only constructors, which write the
			// field directly; today the result is the same.
			this.MergeTransformation = transformation;

			// A null column leaves the name as its initializer value "", so a rule built this way
			// has no source name and IsValid is false.
			if (this.m_SourceColumn != null)
			{
				this.m_SourceFieldName = this.m_SourceColumn.ColumnName;
			}

			if (this.m_TargetColumn != null)
			{
				this.m_TargetFieldName = this.m_TargetColumn.ColumnName;
			}

			this.m_SourceConstant = "";
			this.m_MergeSource = MergeSource.SourceColumn;
		}

		/// <summary>
		/// Constructor  -- Constant Source
		/// This constructor -DOES- assume the Source Table Assignment has taken place
		/// </summary>
		/// <param name="tableMapping"></param>
		/// <param name="targetColumn"></param>
		/// <param name="transformation"></param>
		/// <param name="mergeSource"></param>
		/// <param name="sourceConstant"></param>
		internal FieldMappingRule(TableMapping tableMapping, DataColumn targetColumn, Transformation transformation, MergeSource mergeSource, string sourceConstant)
		{
			this.m_TableMapping = tableMapping;
			this.m_SourceColumn = null;
			this.m_SourceFieldName = "";
			this.m_TargetColumn = targetColumn;
			MergeTransformation = transformation;

			if (this.m_TargetColumn != null)
			{
				this.m_TargetFieldName = this.m_TargetColumn.ColumnName;
			}

			this.m_SourceConstant = sourceConstant;
			this.m_MergeSource = mergeSource;
		}

		#endregion Constructor

		#region Property Getters/Setters

		/// <summary>
		/// The containing TableMapping instance.
		/// </summary>
		public TableMapping TableMapping
		{
			get { return m_TableMapping; }
		}

		/// <summary>
		/// The name of the source field/column.
		/// </summary>
		public string SourceFieldName
		{
			get { return m_SourceFieldName; }
		}

		/// <summary>
		/// The name of the target field/column
		/// </summary>
		public string TargetFieldName
		{
			get { return m_TargetFieldName; }
		}

		/// <summary>
		/// The direction to which to apply the transformation rule.
		/// </summary>
		public Transformation MergeTransformation
		{
			get { return m_Transformation; }
			set { m_Transformation = value; }
		}

		/// <summary>
		/// The designated source of data for this rule.
		/// This setter can be used to set the source column to null to allow
		/// source constants to be inserted into the target, or to set which field-level
		/// data source to use.
		/// </summary>
		public MergeSource MergeSource
		{
			get { return m_MergeSource; }
			set
			{
				// Switching to SourceColumn drops any constant; switching to anything else drops
				// the source column and its name, so a rule never keeps both kinds of source.
				m_MergeSource = value;

				if (m_MergeSource == MergeSource.SourceColumn)
				{
					this.SourceConstant = "";
				}
				else
				{
					// Writes the field, not the SourceColumn setter, because the setter ignores
					// null and would leave the old name in place.
					this.m_SourceColumn = null;
					this.m_SourceFieldName = "";
				}
			}
		}

		/// <summary>
		/// The source DataColumn.
		/// </summary>
		public DataColumn SourceColumn
		{
			get { return m_SourceColumn; }
			set
			{
				m_SourceColumn = value;
				// Setting null clears the column but keeps the previous SourceFieldName, so the
				// name can outlast the column.
				if (m_SourceColumn != null)
				{
					m_SourceFieldName = m_SourceColumn.ColumnName;
				}
			}
		}

		/// <summary>
		/// The target DataColumn
		/// </summary>
		public DataColumn TargetColumn
		{
			get { return m_TargetColumn; }
			set
			{
				m_TargetColumn = value;
				// As with SourceColumn, null clears the column but leaves TargetFieldName
				// unchanged.
				if (m_TargetColumn != null)
				{
					m_TargetFieldName = m_TargetColumn.ColumnName;
				}
			}
		}

		/// <summary>
		/// The source constant, which will be entered into the the 
		/// target column if the merge source is set to Constant.
		/// </summary>
		public string SourceConstant
		{
			get { return m_SourceConstant; }
			set { m_SourceConstant = value; }
		}

		/// <summary>
		/// This returns the merge source, based upon value of 
		/// this.MergeSource field.
		/// </summary>
		public string FieldSource
		{
			get
			{
				switch (this.MergeSource)
				{
					// Every non-column source, not just Constant, reports the constant text here.
					case MergeSource.SourceColumn:
						return this.SourceFieldName;
					default:
						return this.SourceConstant;
				}
			}
		}

		#endregion Getters/Setters

		#region Validation Members

		/// <summary>
		/// The custom validate method tests to see if minimum 
		/// conditions have been met for this rule to be valid.
		/// </summary>
		public bool IsValid
		{
			get
			{
				// A column rule needs both columns resolved; names alone are not enough.
				if (m_MergeSource == MergeSource.SourceColumn)
				{
					return (m_SourceColumn != null && m_TargetColumn != null);
				}
				// Any merge source other than SourceColumn or Constant is always invalid. An empty
				// constant "" still passes, since only null fails.
				return (m_MergeSource == MergeSource.Constant && (m_TargetColumn != null && m_SourceConstant != null));
			}
		}
		#endregion Validation Members
	}
}
