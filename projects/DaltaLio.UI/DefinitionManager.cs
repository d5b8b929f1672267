/*
 * Builds and applies the column mapping between a TableMapping's source and target tables.
 * LoadTableMapping turns the mapping's field rules and keys into one MappingInfo row per mappable
 * target column. After those rows are edited, ApplyTableMapping clears the mapping and rebuilds
 * its rules and keys from them. TryMapping carries rules from an old mapping onto a new one
 * wherever the old source column still exists. Each MappingInfo tracks its source column, key
 * flag, merge settings and an edit status, and exposes bitmaps for its status and its required
 * state.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using EVRIVIK.Reflection;
using DaltaLio.Engine;
using DaltaLio.Engine.Rules;
using DaltaLio.Support;
using DaltaLio.DL;
using DaltaLio.DL.DataAccess;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid;
using DevExpress.XtraSplashScreen;

namespace DaltaLio.UI
{
    public class DefinitionManager
    {
        /// <summary>
        /// Marks a target column that has no source column; LoadTableMapping gives it to targets
        /// without a rule, and ApplyTableMapping creates no rule for rows holding it.
        /// </summary>
        public const string SkipColumn = "";

        public DefinitionManager()
        {
        }

        /// <summary>
        /// Copies rules from tmOld onto tmNew's writable target columns. A rule is copied only when
        /// tmOld has one under the same target name and tmNew's source table still has a column
        /// with the old source column's name; other targets get no rule. Returns with no change
        /// when tmNew is null.
        /// </summary>
        public static void TryMapping(TableMapping tmNew, TableMapping tmOld)
        {
            if (tmNew == null) return;

            FieldMappingRule oldFieldMapping;
            FieldMappingRule newFieldMapping;

            foreach (DataColumn dcolTarget in tmNew.TargetTable.Columns)
            {
                //if not read-only
                if (!dcolTarget.ReadOnly)
                {
                    // The indexer looks up the rule by target column name and gives null when that
                    // target has none.
                    oldFieldMapping = tmOld[dcolTarget.ColumnName];
                    if (oldFieldMapping != null)
                    {
                        if (tmNew.SourceTable.Columns[oldFieldMapping.SourceColumn.ColumnName] != null)
                        {

                            // The new rule reuses the old rule's source column object, then takes
                            // over its transformation, merge source and constant before it is
                            // checked.
                            newFieldMapping = tmNew.CreateFieldMappingRule(dcolTarget.ColumnName, oldFieldMapping.SourceColumn);
                            newFieldMapping.MergeTransformation = oldFieldMapping.MergeTransformation;
                            newFieldMapping.MergeSource = oldFieldMapping.MergeSource;
                            newFieldMapping.SourceConstant = oldFieldMapping.SourceConstant;
                            // CreateFieldMappingRule files the rule under its target column;
                            // rules that fail validation are dropped silently instead of being
                            // kept half-built.
                            if (!newFieldMapping.IsValid)
                            {
                                tmNew.FieldRulesCollection.Remove(dcolTarget.ColumnName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans target columns in order and returns at the first one whose required status is not
        /// Optional; a target table with no columns gives false.
        /// </summary>
        public static bool MappingHasRequired(TableMapping tm)
        {
            foreach (DataColumn dcolTarget in tm.TargetTable.Columns)
            {
                // Any column that is not Optional counts, so NotRequired columns also make this
                // return true.
                if (DASchema.AccessColumnProperties(dcolTarget).RequiredStatus != DASchema.ColumnRequiredStatus.Optional)
                {
                    return true;
                }
            }
            return false;
        }

        public static List<MappingInfo> LoadTableMapping(TableMapping tm)
        {
            return LoadTableMapping(tm, false);
        }

        /// <summary>
        /// Produces rows in target column order, skipping columns marked ExcludeFromMapping.
        /// Targets without a rule get SkipColumn, NoTransformation and SourceColumn as the merge
        /// source; targets with a rule take its FieldSource and merge settings. The key flag comes
        /// from tm.KeyFields in both cases. Returns null when tm is null.
        /// </summary>
        public static List<MappingInfo> LoadTableMapping(TableMapping tm, bool blnNewMapping)
        {
            if (tm == null) return null;

            tm.GetRequiredFields();

            List<MappingInfo> lstMapping = new List<MappingInfo>();

            foreach (DataColumn dcolTarget in tm.TargetTable.Columns)
            {
                if (!DASchema.AccessColumnProperties(dcolTarget).ExcludeFromMapping)
                {
                    MappingInfo mappedTarget = null;
                    FieldMappingRule fmrOldMapping = tm[dcolTarget.ColumnName];

                    if (fmrOldMapping == null)
                    {
                        mappedTarget = new MappingInfo(dcolTarget, DefinitionManager.SkipColumn, tm.KeyFields.ContainsKey(dcolTarget.ColumnName), Transformation.NoTransformation, MergeSource.SourceColumn);
                    }
                    else
                    {
                        mappedTarget = new MappingInfo(dcolTarget, fmrOldMapping.FieldSource, tm.KeyFields.ContainsKey(dcolTarget.ColumnName), 
                                                         fmrOldMapping.MergeTransformation, fmrOldMapping.MergeSource);

                        // For a new mapping, rows loaded from an existing rule start as Added and
                        // lose WasMapped. Later source edits then leave them Added instead of
                        // turning them Updated or Deleted.
                        if (blnNewMapping == true)
                        {
                            mappedTarget.MarkAsNewMapping();
                        }
                    }

                    lstMapping.Add(mappedTarget);
                }
            }

            return lstMapping;
        }

        /// <summary>
        /// Replaces the whole mapping, because field rules and keys are cleared first; a null list
        /// therefore leaves tm with no rules and no keys. Keys are added independently of rules, so
        /// a row can be a key without being mapped.
        /// </summary>
        public static void ApplyTableMapping(TableMapping tm, List<MappingInfo> lstMapping)
        {
            tm.ResetFieldMapping();
            tm.ResetKeys();

            if (lstMapping == null) return;

            foreach (MappingInfo mi in lstMapping)
            {
                if (mi.IsMapped == true && mi.SourceColumnName != DefinitionManager.SkipColumn)
                {
                    // The EnumElement values are cast back to Transformation and MergeSource, so
                    // their Value must hold those enum types.
                    tm.CreateFieldMappingRule(mi.TargetColumnName, mi.SourceColumnName, (Transformation)mi.MergeTransformation.Value,
                                                  (MergeSource)mi.MergeSource.Value);
                }
                if (mi.Key)
                {
                    tm.AddKey(mi.TargetColumnName);
                }

            }
        }

        /// <summary>
        /// One row per target column. It holds the chosen source column name, the key flag, the
        /// merge settings wrapped as EnumElements, and a status that records how the row changed
        /// since it was built.
        /// </summary>
        public class MappingInfo
        {
            private DataColumn m_TargetColumn;
            private string m_strSourceColumnName = DefinitionManager.SkipColumn;
            private bool m_bKey;
            private EnumElement m_MergeTransformation;
            private EnumElement m_MergeSource;
            /// <summary>
            /// Whether the row had a source column when it was built; MarkAsNewMapping clears it.
            /// The SourceColumnName setter uses it to choose between Added, Updated and Deleted.
            /// </summary>
            private bool m_bWasMapped;
            private Bitmap m_StatusImage;
            private Bitmap m_RequiredStatusImage;
            private RecordStatusCode m_StatusCode;

            public MappingInfo(DataColumn colTarget, string strSourceColumnName, bool bPrimaryKey, Transformation mTrans, MergeSource mSource)
            {
                m_TargetColumn = colTarget;
                m_strSourceColumnName = strSourceColumnName;
                m_MergeTransformation = EnumElement.ToEnumElement(mTrans);
                m_MergeSource = EnumElement.ToEnumElement(mSource);
                // Must follow the assignment of m_strSourceColumnName, because IsMapped reads that
                // field.
                m_bWasMapped = this.IsMapped;
                // Assigning through the property also loads StatusImage; Clean gives a blank 1x1
                // bitmap.
                this.StatusCode = RecordStatusCode.Clean;
                // m_bKey has to be set before UpdateRequiredStatus, since ReqStatus reads it to
                // decide the marker.
                m_bKey = bPrimaryKey;

                UpdateRequiredStatus();
            }

            public DASchema.ColumnRequiredStatus ReqStatus
            {
                get
                {
                    // A key column is always shown as Required, whatever the schema says.
                    if (m_bKey == true)
                    {
                        return DASchema.ColumnRequiredStatus.Required;
                    }

                    return DASchema.AccessColumnProperties(m_TargetColumn).RequiredStatus;
                }
            }

            public Bitmap RequiredStatusImage { get => m_RequiredStatusImage; private set => m_RequiredStatusImage = value; }

            public Bitmap StatusImage { get => m_StatusImage; private set => m_StatusImage = value; }

            /// <summary>
            /// Each set replaces StatusImage with a bitmap newly built from resources.
            /// </summary>
            public RecordStatusCode StatusCode
            {
                get
                {
                    return m_StatusCode;
                }
                private set
                {
                    m_StatusCode = value;
                    this.StatusImage = GetStatusImage(value);
                }
            }

            public string TargetColumnName
            {
                get
                {
                    return m_TargetColumn.ColumnName;
                }
            }

            public bool WasMapped
            {
                get
                {
                    return m_bWasMapped;
                }
            }

            public string TargetColumnCaption
            {
                get
                {
                    return DASchema.AccessColumnProperties(m_TargetColumn).DisplayName;
                }
            }

            public string SourceColumnName
            {
                get
                {
                    return m_strSourceColumnName;
                }
                // A row that was mapped and is set to SkipColumn becomes Deleted; set to any other
                // name, it becomes Updated, even if that is the same name. An unmapped row set to
                // a real name becomes Added, and one set to SkipColumn keeps its current status.
                // Example: a row loaded with source "A" and set to "B" becomes Updated; set to
                // SkipColumn instead, it becomes Deleted.
                set
                {
                    m_strSourceColumnName = value;
                    if (m_bWasMapped == true)
                    {
                        if (value == DefinitionManager.SkipColumn || value.Length == 0)
                        {
                            this.StatusCode = RecordStatusCode.Deleted;
                        }
                    }

                    if (m_bWasMapped == true && value != DefinitionManager.SkipColumn)
                    {
                        this.StatusCode = RecordStatusCode.Updated;
                    }
                    else if (m_bWasMapped == false && value != DefinitionManager.SkipColumn)
                    {
                        this.StatusCode = RecordStatusCode.Added;
                    }
                }
            }

            public string TargetDataType
            {
                get
                {
                    // Strips the "System." text from the type name, so System.Int32 shows as
                    // Int32.
                    return m_TargetColumn.DataType.FullName.Replace("System.", "");
                }
            }

            public bool Key
            {
                get
                {
                    return m_bKey;
                }
                set
                {
                    m_bKey = value;
                    // Refreshes the required marker, since a key column is always Required.
                    UpdateRequiredStatus();
                }
            }

            /// <summary>
            /// The Key setter does not consult this, so callers must check it themselves before
            /// setting Key.
            /// </summary>
            public bool CanBeKey
            {
                get
                {
                    return !DASchema.AccessColumnProperties(m_TargetColumn).ExcludeFromMatching;
                }
            }

            public EnumElement MergeTransformation
            {
                get
                {
                    return m_MergeTransformation;
                }
                set
                {
                    m_MergeTransformation = value;
                    // An Added row stays Added when its transformation changes; any other status,
                    // Clean and Deleted included, becomes Updated.
                    if (this.StatusCode != RecordStatusCode.Added)
                    {
                        this.StatusCode = RecordStatusCode.Updated;
                    }
                }
            }

            public EnumElement MergeSource
            {
                get
                {
                    return m_MergeSource;
                }
                set
                {
                    m_MergeSource = value;
                    // Follows the same rule as MergeTransformation: Added is kept, and every other
                    // status becomes Updated.
                    if (this.StatusCode != RecordStatusCode.Added)
                    {
                        this.StatusCode = RecordStatusCode.Updated;
                    }
                }
            }

            /// <summary>
            /// True whenever a non-empty source name is held; ApplyTableMapping needs it to create
            /// a rule.
            /// </summary>
            public bool IsMapped
            {
                get
                {
                    return m_strSourceColumnName.Length > 0;
                }
            }

            /// <summary>
            /// Called by LoadTableMapping for rows loaded from an existing rule when the mapping is
            /// new, so those rows count as additions.
            /// </summary>
            public void MarkAsNewMapping()
            {
                m_bWasMapped = false;
                this.StatusCode = RecordStatusCode.Added;
            }

            /// <summary>
            /// Runs only from the constructor and the Key setter, so the marker reflects ReqStatus
            /// as of the last of those calls.
            /// </summary>
            private void UpdateRequiredStatus()
            {
                m_RequiredStatusImage = GetRequiredStatusImage(ReqStatus);
            }

            private Bitmap GetStatusImage(RecordStatusCode status)
            {
                // A status value outside the four cases leaves this null.
                Bitmap img = null;
                //For now, whether added, updated or deleted, show the yellow pencil
                switch (status)
                {
                    case RecordStatusCode.Added:
                        // Every call reads the resource stream again and builds a new Bitmap.
                        img = (Bitmap)Image.FromStream(ResourceStream.ReadResourceStream("DaltaLio.UI.Images.edit.bmp"));
                        break;
                    case RecordStatusCode.Updated:
                        img = (Bitmap)Image.FromStream(ResourceStream.ReadResourceStream("DaltaLio.UI.Images.edit.bmp"));
                        break;
                    case RecordStatusCode.Deleted:
                        img = (Bitmap)Image.FromStream(ResourceStream.ReadResourceStream("DaltaLio.UI.Images.edit.bmp"));
                        break;
                    case RecordStatusCode.Clean:
                        // A blank bitmap instead of null, so Clean rows still have an image.
                        img = new Bitmap(1, 1);
                        break;
                }
                return img;
            }

            private Bitmap GetRequiredStatusImage(DASchema.ColumnRequiredStatus ReqStatus)
            {
                // A value outside the three listed cases returns null.
                Bitmap img = null;
                // NotRequired shows no marker, the same as Optional; only Required shows the
                // required image.
                switch (ReqStatus)
                {
                    case DASchema.ColumnRequiredStatus.Optional:
                    case DASchema.ColumnRequiredStatus.NotRequired:
                        img = new Bitmap(1, 1);
                        break;
                    case DASchema.ColumnRequiredStatus.Required:
                        img = (Bitmap)Image.FromStream(ResourceStream.ReadResourceStream("DaltaLio.UI.Images.Required.gif"));
                        break;
                }
                return img;
            }

            /// <summary>
            /// Starts as Clean and is changed by the setters of SourceColumnName,
            /// MergeTransformation and MergeSource, or by MarkAsNewMapping.
            /// </summary>
            public enum RecordStatusCode
            {
                Clean,
                Added,
                Updated,
                Deleted
            }
        }
    }
}
