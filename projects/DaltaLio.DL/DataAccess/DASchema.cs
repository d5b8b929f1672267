/*
 * Attaches one lazily created property object to an ADO.NET DataSet, DataTable or DataColumn
 * through its ExtendedProperties, and offers helpers that set column properties while keys and
 * relations are built. Each Access method creates and stores the object on first use and returns
 * that same instance afterwards, so changes made to it persist on the data object. Each Clone
 * method swaps the stored object for a copy. The Build and Mark helpers go through
 * AccessColumnProperties, so they work on columns that had no properties yet. ColumnProperties
 * combines its flags and possible-values list to decide exportability and to map incoming values
 * onto allowed spellings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVRIVIK.Reflection;
using EVRIVIK.Common;
using EVRIVIK.DataAccess;
using System.Data;
using System.Data.SqlClient;
using System.ComponentModel;

namespace DaltaLio.DL.DataAccess
{
    /// <summary>
    /// Extended Schema utility.
    /// </summary>
    public class DASchema
    {
        /// <summary>
        /// Key under which every property object is stored in the ExtendedProperties of its data
        /// set, table or column, so each such object carries at most one property object of this
        /// code.
        /// </summary>
        public const string ExtendedSchema = "Extended";

        /// <summary>
        /// Creates and stores the SchemaProperties on first access, so later calls return that same
        /// instance; if a value of another type sits under the key, the as cast yields null.
        /// </summary>
        public static SchemaProperties AccessSchemaProperties(DataSet ds)
        {
            object objTransformationsSet = ds.ExtendedProperties[ExtendedSchema];
            if (objTransformationsSet == null)
            {
                SchemaProperties schPTmp = new SchemaProperties(ds);
                ds.ExtendedProperties[ExtendedSchema] = schPTmp;
                return schPTmp;
            }
            else
            {
                return objTransformationsSet as SchemaProperties;
            }
        }

        /// <summary>
        /// Goes through AccessSchemaProperties first, so a data set without properties gets a fresh
        /// one before it is copied; afterwards, edits through the data set no longer reach whoever
        /// still holds the old instance.
        /// </summary>
        public static void CloneSchemaProperties(DataSet ds)
        {
            SchemaProperties origSchP = AccessSchemaProperties(ds);
            ds.ExtendedProperties[ExtendedSchema] = origSchP.Clone() as SchemaProperties;
        }

        public class SchemaProperties : ICloneable
        {
            public DataSet Parent = null;

            internal SchemaProperties(DataSet ds)
            {
                Parent = ds;
            }

            #region ICloneable Members

            /// <summary>
            /// MemberwiseClone copies fields as they are, so the copy's Parent still refers to the
            /// same data set.
            /// </summary>
            public object Clone()
            {
                SchemaProperties clone = this.MemberwiseClone() as SchemaProperties;

                return clone;
            }

            #endregion ICloneable Members
        }

        /// <summary>
        /// Same create-on-first-access pattern as AccessSchemaProperties, keyed on the table's
        /// ExtendedProperties.
        /// </summary>
        public static TableProperties AccessTableProperties(DataTable dt)
        {
            object props = dt.ExtendedProperties[ExtendedSchema];
            if (props == null)
            {
                TableProperties schPTmp = new TableProperties(dt);
                dt.ExtendedProperties[ExtendedSchema] = schPTmp;
                return schPTmp;
            }
            else
            {
                return props as TableProperties;
            }
        }

        /// <summary>
        /// Replaces the table's properties with a copy from TableProperties.Clone, creating them
        /// first if absent.
        /// </summary>
        public static void CloneTableProperties(DataTable dt)
        {
            TableProperties origTbP = AccessTableProperties(dt);
            dt.ExtendedProperties[ExtendedSchema] = origTbP.Clone() as TableProperties;
        }

        public class TableProperties : ICloneable
        {
            public DataTable Parent = null;

            internal TableProperties(DataTable dt)
            {
                Parent = dt;
            }

            private bool m_bAddOnlyMode = false;

            /// <summary>
            /// If set in source, indicates only adding to target mode (target changes are omitted, regardless of existance).
            /// </summary>
            public bool AddOnlyMode
            {
                get { return m_bAddOnlyMode; }
                set { m_bAddOnlyMode = value; }
            }

            /// <summary>
            /// If set in source, causes data reader to load complete metadata.
            /// </summary>
            public bool LoadAllColumns { get; set; }

            /// <summary>
            /// Holds additional table data.
            /// </summary>
            public object AdditionalData = null;

            #region ICloneable Members

            /// <summary>
            /// Shallow copy in which Parent stays shared; AdditionalData gets its own copy only
            /// when it implements ICloneable, otherwise both copies point at the same object.
            /// </summary>
            public object Clone()
            {
                TableProperties clone = this.MemberwiseClone() as TableProperties;
                if (AdditionalData != null)
                    if (AdditionalData is ICloneable)
                        clone.AdditionalData = (AdditionalData as ICloneable).Clone();

                return clone;
            }

            #endregion ICloneable Members
        }

        /// <summary>
        /// Creates and stores the column's properties on first access; BuildPrimaryKey,
        /// BuildRelation and every Mark helper below rely on this to work on columns without
        /// properties.
        /// </summary>
        public static ColumnProperties AccessColumnProperties(DataColumn dc)
        {
            object props = dc.ExtendedProperties[ExtendedSchema];
            if (props == null)
            {
                ColumnProperties schPTmp = new ColumnProperties(dc);
                dc.ExtendedProperties[ExtendedSchema] = schPTmp;
                return schPTmp;
            }
            else
            {
                return props as ColumnProperties;
            }
        }

        /// <summary>
        /// Replaces the column's properties with a copy from ColumnProperties.Clone, creating them
        /// first if absent.
        /// </summary>
        public static void CloneColumnProperties(DataColumn dc)
        {
            ColumnProperties origTbP = AccessColumnProperties(dc);
            dc.ExtendedProperties[ExtendedSchema] = origTbP.Clone() as ColumnProperties;
        }

        public enum ColumnRequiredStatus
        {
            NotRequired = 0,
            Optional = 1,
            /// <summary>
            /// The EnumElement tag attribute attaches this text to Required; the other values carry
            /// none.
            /// </summary>
            [EnumElement.TagAttribute("The source must be specified")]
            Required = 2,
            RequiredIfInserting = 3
        }

        public enum ColumnBusinessUsage
        {
            General,
            Phone,
            Address,
            URL,
            Email,
            Currency,
            SSN,
            CC,
            Account,
            Memo,
            Path,
            Image,
            Date,
            DateTime,
            Flag
        }

        public enum ColumnRestrictionType
        {
            None = 0,
            PossibleValues = 1,
            Range = 2
        }

        /// <summary>
        /// Per-column settings for mapping, matching, export and value checks; a new instance
        /// starts NotRequired, included in mapping and matching, with General usage and no possible
        /// values.
        /// </summary>
        public class ColumnProperties : ICloneable
        {
            public DataColumn Parent = null;

            internal ColumnProperties(DataColumn dc)
            {
                Parent = dc;
            }
            public ColumnRequiredStatus RequiredStatus;
            public bool ExcludeFromMapping = false;
            public bool ExcludeFromMatching = false;
            public bool ExplicitelyExportable = false;
            public bool ExplicitelyNonExportable = false;
            public bool IsReadOnly = false;
            public bool IsNullAllowed = false;
            public bool IsZeroLengthTextAllowed = false;
            /// <summary>
            /// Explicit non-export overrides everything; otherwise a column is exported when it is
            /// explicitly exportable or takes part in mapping. For example, ExcludeFromMapping true
            /// with ExplicitelyExportable false gives false, and setting ExplicitelyExportable to
            /// true makes it true again.
            /// </summary>
            public bool IsExportable
            {
                get
                {
                    return !ExplicitelyNonExportable && (ExplicitelyExportable || !ExcludeFromMapping);
                }
            }
            /// <summary>
            /// Falls back to the column name when the caption is null or empty.
            /// </summary>
            public string DisplayName
            {
                get
                {
                    if (string.IsNullOrEmpty(Parent.Caption))
                        return Parent.ColumnName;
                    return Parent.Caption;
                }
            }
            public ColumnBusinessUsage Usage = ColumnBusinessUsage.General;
            public List<string> PossibleValues = null;
            public string DefaultPossibleValueMatch = null;
            /// <summary>
            /// Reports PossibleValues only when the list exists and has at least one entry; an
            /// empty list counts as no restriction.
            /// </summary>
            public ColumnRestrictionType TypeOfRestrictions
            {
                get
                {
                    if (PossibleValues != null && PossibleValues.Count > 0)
                        return ColumnRestrictionType.PossibleValues;
                    return ColumnRestrictionType.None;
                }
            }
            public bool HasRestrictions { get { return TypeOfRestrictions != ColumnRestrictionType.None; } }
            public int FieldSize = -1;
            /// <summary>
            /// Holds additional column data.
            /// </summary>
            public object AdditionalData = null;
            /// <summary>
            /// Retrieves a valid matching value from restrictions.
            /// </summary>
            /// <param name="actualValue"></param>
            /// <returns></returns>
            public string GetMatchingValue(string actualValue)
            {
                // Without possible values the input passes through unchanged. With them, null,
                // empty text and BLANK_KEYWORD pass through, any other value is compared after
                // NormalizeKeyword, and the list's own spelling is returned. An unmatched value
                // yields DefaultPossibleValueMatch, which may be null. Example: with
                // PossibleValues "N.A." and "Yes", the input "n/a" normalizes to "NA" and returns
                // "N.A.".
                switch (TypeOfRestrictions)
                {
                    case ColumnRestrictionType.PossibleValues:
                        if (actualValue == null) return null;
                        if (actualValue.Length == 0) return actualValue;
                        if (actualValue == TransformationFactory.BLANK_KEYWORD) return actualValue;
                        foreach (string oVal in PossibleValues)
                        {
                            // Both sides are normalized on each comparison, and the first entry
                            // that matches wins when several entries normalize alike.
                            if (NormalizeKeyword(oVal) == NormalizeKeyword(actualValue))
                                return oVal;
                        }
                        return DefaultPossibleValueMatch;
                }
                return actualValue;
            }
            /// <summary>
            /// Turns each listed punctuation mark into a space, removes all plain spaces and
            /// upper-cases the rest, so "n/a", "N.A." and "n a" all become "NA". Tabs and line
            /// breaks are kept, and null becomes an empty string.
            /// </summary>
            private string NormalizeKeyword(string keyword)
            {
                const string delimiters = "., / \\ ' \" ; : { } [ ] ` ~ | + = _ - ( ) * & ^ % $ # @ !";
                if (keyword == null) return "";
                string sb = keyword.ToString();
                foreach (char ch in delimiters.ToCharArray())
                {
                    sb = sb.Replace(ch, ' ');
                }
                sb = sb.Replace(" ", "");
                return sb.ToUpper();
            }
            #region ICloneable Members

            /// <summary>
            /// Shallow copy: Parent and the PossibleValues list are shared by both copies, and
            /// AdditionalData is copied only when it implements ICloneable.
            /// </summary>
            public object Clone()
            {
                ColumnProperties clone = this.MemberwiseClone() as ColumnProperties;
                if (AdditionalData != null)
                    if (AdditionalData is ICloneable)
                        clone.AdditionalData = (AdditionalData as ICloneable).Clone();

                return clone;
            }

            #endregion ICloneable Members
        }
        /// <summary>
        /// Finds the first column whose caption equals the given display name.
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="displayName"></param>
        public static DataColumn GetDataColumnByDisplayName(DataTable dt, string displayName)
        {
            // Compares Caption exactly and case-sensitively rather than DisplayName, stops at the
            // first hit and returns null when no column matches.
            DataColumn dcRet = null;
            foreach (DataColumn oDC in dt.Columns)
            {
                if (oDC.Caption.Equals(displayName))
                {
                    dcRet = oDC;
                    break;
                }
            }
            return dcRet;
        }
        /// <summary>
        /// Declares a set of source columns as primary key.
        /// </summary>
        /// <param name="dcKeys"></param>
        public static void BuildPrimaryKey(DataColumn[] dcKeys)
        {
            // The table is taken from the first column, so an empty array fails here and all key
            // columns are expected on that table.
            DataTable oDT = dcKeys[0].Table;
            string sKeyName = oDT.TableName + "Key";
            // Adds a unique constraint named after the table, for example OrdersKey for a table
            // named Orders; the false argument leaves the table's PrimaryKey unset.
            oDT.Constraints.Add(sKeyName, dcKeys, false);
            // Key columns are put back into mapping even if they were excluded earlier.
            foreach (DataColumn oDC in dcKeys)
            {
                ColumnProperties oCP = AccessColumnProperties(oDC);
                oCP.ExcludeFromMapping = false;
            }
        }
        /// <summary>
        /// Declares a single source column as primary key.
        /// </summary>
        /// <param name="dcKey"></param>
        public static void BuildPrimaryKey(DataColumn dcKey)
        {
            BuildPrimaryKey(new DataColumn[] { dcKey });
        }
        /// <summary>
        /// Relates two single-key columns, with the proper header for the currect and desired order of indexing.
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="dcParent"></param>
        /// <param name="dcChild"></param>
        public static void BuildRelation(DataSet ds, DataColumn dcParent, DataColumn dcChild)
        {
            // A missing column on either side makes this call do nothing: no relation is built and
            // no required status changes.
            if (dcParent == null || dcChild == null) return;
            DataSetAssistant.BuildRelation(ds, dcParent, dcChild);
            // The child column becomes at least Optional and rejoins mapping.
            MarkAsOptionallyRequired(dcChild);
        }

        /// <summary>
        /// Relates arrays of parent keys with arrays of corresponding child keys.
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="dcParents"></param>
        /// <param name="dcChilds"></param>
        public static void BuildRelation(DataSet ds, DataColumn[] dcParents, DataColumn[] dcChilds)
        {
            // Unlike the single-column overload, this one has no null check; each child column is
            // then marked at least Optional.
            DataSetAssistant.BuildRelation(ds, dcParents, dcChilds);
            foreach (DataColumn dc in dcChilds)
            {
                MarkAsOptionallyRequired(dc);
            }
        }
        /// <summary>
        /// Marks the column as optionally required.
        /// </summary>
        /// <param name="dc"></param>
        public static void MarkAsOptionallyRequired(DataColumn dc)
        {
            ColumnProperties oCP = DASchema.AccessColumnProperties(dc);
            // Only raises NotRequired to Optional, so a column that is already Required or
            // RequiredIfInserting keeps its status.
            if (oCP.RequiredStatus == DASchema.ColumnRequiredStatus.NotRequired)
                oCP.RequiredStatus = DASchema.ColumnRequiredStatus.Optional;
            oCP.ExcludeFromMapping = false;
        }
        /// <summary>
        /// Marks the column as required.
        /// </summary>
        /// <param name="dc"></param>
        public static void MarkAsRequired(DataColumn dc)
        {
            ColumnProperties oCP = DASchema.AccessColumnProperties(dc);
            // Overwrites any earlier status, unlike MarkAsOptionallyRequired.
            oCP.RequiredStatus = DASchema.ColumnRequiredStatus.Required;
            oCP.ExcludeFromMapping = false;
        }
        /// <summary>
        /// Marks column as app-specific.
        /// </summary>
        /// <param name="dc"></param>
        public static void MarkAsApplicationSpecific(DataColumn dc)
        {
            ColumnProperties oCP = DASchema.AccessColumnProperties(dc);
            // Only matching is affected; mapping and required status stay as they were.
            oCP.ExcludeFromMatching = true;
        }
    }
}
