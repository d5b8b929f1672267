/*
 * Gathers the findings from validating one table mapping and renders them through the
 * ValidateReportAdapter base, both as a text Report and as ValidateXML entries; LogXML returns
 * null. Other code fills the public fields: status flags for source table, target table, field
 * rules and key fields, plus paired lists for each issue kind. In each pair, the plain list's
 * Count decides whether the issue appears, and its Display twin supplies the names shown. Filling
 * only one list of a pair either hides the issue or shows it without names. All flags start false,
 * so an untouched instance reports every status problem.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using EVRIVIK.Validation;

using DaltaLio.DL.DataAccess;
using DaltaLio.Engine.Logging;
using EVRIVIK.Instrumentation;
using System.Text;

#endregion

 namespace DaltaLio.Engine.Rules
 {
    public class TableMappingValidate:ValidateReportAdapter
    {

        #region Fields utilized for internal logic

        /// <summary>
        /// Used in the header line and as the item of the table-unavailable XML entries.
        /// </summary>
        public string SourceTableName = "";
        public string TargetTableName = "";

        /// <summary>
        /// False means the table is unavailable, which ValidateXML reports as an Error.
        /// </summary>
        public bool SourceStatus = false;
        public bool TargetStatus = false;

        /// <summary>
        /// A false KeyFieldsAvailable is only a Warning in the XML. Its messages describe rows
        /// being added without matching.
        /// </summary>
        public bool FieldRulesAvailable = false;
        public bool KeyFieldsAvailable = false;

        /// <summary>
        /// Issue lists whose Count alone decides whether each report line and XML entry is
        /// produced; their contents are not printed.
        /// </summary>
        public List<string> unmappedKeyFields = new List<string>();
        public List<string> unmappedRequiredFields = new List<string>();
        public List<string> unmappedOptionalFields = new List<string>();
        public List<string> unmappedSourceFields = new List<string>();
        public List<string> multipleMappedSourceFields = new List<string>();
        public List<string> keyFieldsMappedToConstant = new List<string>();
        public List<string> mappedKeyFieldsDisplayIfTheyAreAll = new List<string>(); 
        public List<string> mappedFieldsWithPredefinedValues = new List<string>();

        /// <summary>
        /// Only ValidateXML reports this flag; Report has no line for it.
        /// </summary>
        public bool DoubleAddMergeAction = false;
        #endregion

        #region Fields utilized for display

        /// <summary>
        /// Printed exactly as given and never tested for emptiness. The plain list above decides
        /// whether each one is used.
        /// </summary>
        public List<string> unmappedKeyFieldsDisplay = new List<string>();
        public List<string> unmappedRequiredFieldsDisplay = new List<string>();
        public List<string> unmappedOptionalFieldsDisplay = new List<string>();
        public List<string> unmappedSourceFieldsDisplay = new List<string>();
        public List<string> multipleMappedSourceFieldsDisplay = new List<string>();
        public List<string> keyFieldsMappedToConstantDisplay = new List<string>();
        public List<string> mappedKeyFieldsDisplayIfTheyAreAllDisplay = new List<string>(); 
        public List<string> mappedFieldsWithPredefinedValuesDisplay = new List<string>();
        #endregion

        public TableMappingValidate()
        {
        }

        /// <summary>
        /// Builds plain text: header lines naming target and source, then one four-space-indented
        /// line for each false status or non-empty issue list, in a fixed order. Suppose both
        /// tables are available, rules and keys are defined, and the only issue is unmapped
        /// optional fields A and B. The status lines are then skipped and the body is '    Unmapped
        /// Optional Fields: A, B' plus a newline.
        /// </summary>
        public override string Report
        {
            get
            {
                StringBuilder report = new StringBuilder();

                report.AppendFormat("Mapping: Target '{0}', Source '{1}'.\n", TargetTableName, SourceTableName);
                report.Append("Mapping: Target " + this.TargetTableName + ", Source " + this.SourceTableName + ".\n");
                if (false == TargetStatus)
                {
                    report.Append("    Target Status: Target Table is not available.\n");
                }
                if (false == SourceStatus)
                {
                    report.Append("    Source Status: Source Table is not available.\n");
                }
                if (false == FieldRulesAvailable)
                {
                    report.Append("    Field Mapping Rules have not been defined.\n");
                }
                if (false == KeyFieldsAvailable)
                {
                    report.Append("    Matching Fields have not been defined for Target. Only 'Add Rows' operation is supported by this Target.\n");
                }

                if (0 != unmappedKeyFields.Count)
                {
                    report.Append("    Unmapped Matching Fields: ");
                    AppendFieldList(report, unmappedKeyFieldsDisplay);
                }

                if (0 != mappedKeyFieldsDisplayIfTheyAreAll.Count)
                {
                    report.Append("    All mapped fields are matching keys: ");
                    AppendFieldList(report, mappedKeyFieldsDisplayIfTheyAreAllDisplay);
                }


                if (0 != unmappedRequiredFields.Count)
                {
                    report.Append("    Unmapped Required Fields: ");
                    AppendFieldList(report, unmappedRequiredFieldsDisplay);
                }
                if (0 != unmappedOptionalFields.Count)
                {
                    report.Append("    Unmapped Optional Fields: ");
                    AppendFieldList(report, unmappedOptionalFieldsDisplay);
                }
                if (0 != unmappedSourceFields.Count)
                {
                    report.Append("    Unmapped Source Fields: ");
                    AppendFieldList(report, unmappedSourceFieldsDisplay);
                }

                if (0 != multipleMappedSourceFields.Count)
                {
                    report.Append("    Multiple mapped Source Fields: ");
                    AppendFieldList(report, multipleMappedSourceFieldsDisplay);
                }

                if (0 != keyFieldsMappedToConstant.Count)
                {
                    report.Append("    Matching Fields mapped to constant source: ");
                    AppendFieldList(report, keyFieldsMappedToConstantDisplay);
                }

                if (0 != mappedFieldsWithPredefinedValues.Count)
                {
                    report.Append("    Target fields with predefined values: ");
                    AppendFieldList(report, mappedFieldsWithPredefinedValuesDisplay);
                }

                return report.ToString();

            }
        }



        /// <summary>
        /// Adds entries under the base document's root element, in the order of the checks below.
        /// Missing tables, missing field rules and unmapped matching fields are Errors; every other
        /// finding is a Warning. Errors pass 'false','false' as the two string flags, most warnings
        /// pass 'true','true', and the unmapped optional and source field warnings pass
        /// 'true','false'.
        /// </summary>
        public override XmlDocument ValidateXML
        {
            get
            {
                XmlDocument xmlValidate = base.ValidateXML;
                XmlElement elemValidationList = xmlValidate.DocumentElement;
                XmlElement elemReasonComposition;
                if (false == TargetStatus)
                {
                    // The table name is attached as the entry's item so the message shows which
                    // table is meant.
                    elemReasonComposition = AddValidationEntry(elemValidationList, IssueSeverity.Error, "false", "false", "Target Table is not available.");
                    AddItem(elemReasonComposition, TargetTableName);
                }
                if (false == SourceStatus)
                {
                    elemReasonComposition = AddValidationEntry(elemValidationList, IssueSeverity.Error, "false", "false", "Source Table is not available.");
                    AddItem(elemReasonComposition, SourceTableName);
                }
                if (false == FieldRulesAvailable)
                {
                    // No items are attached to this entry, nor to the key-fields and double-add
                    // warnings below.
                    elemReasonComposition = AddValidationEntry(elemValidationList, IssueSeverity.Error, "false", "false", "Field Mapping Rules have not been defined.");
                }
                if (false == KeyFieldsAvailable)
                {
                    elemReasonComposition = AddValidationEntry(elemValidationList, IssueSeverity.Warning, "true", "true", "Matching Fields have not been defined for Target. Source rows will be appended without matching.");
                }

                if (DoubleAddMergeAction == true)
                {
                    elemReasonComposition = AddValidationEntry(elemValidationList, IssueSeverity.Warning, "true", "true", "You selected ADD merge option in all cases. This will run slower than clearing all matching fields and running in add-only mode.");
                }


                if (0 != unmappedKeyFields.Count)
                {
                    elemReasonComposition = AddValidationEntry(elemValidationList, IssueSeverity.Error, "false", "false",
                        "You have checked “matching” for one or more fields on the mapping screen, but have not mapped a source field for them");
                    AddItem(elemReasonComposition, unmappedKeyFieldsDisplay);
                }

                if (0 != mappedKeyFieldsDisplayIfTheyAreAll.Count)
                {
                    elemReasonComposition = AddValidationEntry(elemValidationList, IssueSeverity.Warning, "true", "true",
                        "You have checked “matching” for all fields mapped to the source");
                    AddItem(elemReasonComposition, mappedKeyFieldsDisplayIfTheyAreAllDisplay);
                }

                // Unmapped required fields are only a Warning here, unlike unmapped matching
                // fields.
                if (0 != unmappedRequiredFields.Count)
                {
                    elemReasonComposition = AddValidationEntry(elemValidationList, IssueSeverity.Warning, "true", "true", "Some Required Fields have not been mapped.");
                    AddItem(elemReasonComposition, unmappedRequiredFieldsDisplay);
                }

                if (0 != unmappedOptionalFields.Count)
                {
                    elemReasonComposition = AddValidationEntry(elemValidationList, IssueSeverity.Warning, "true", "false", "Some Optional Fields have not been mapped.");
                    AddItem(elemReasonComposition, unmappedOptionalFieldsDisplay);
                }


                if (0 != unmappedSourceFields.Count)
                {
                    elemReasonComposition = AddValidationEntry(elemValidationList, IssueSeverity.Warning, "true", "false", "Some Source Fields have not been mapped.");
                    AddItem(elemReasonComposition, unmappedSourceFieldsDisplay);
                }

                if (0 != multipleMappedSourceFields.Count)
                {
                    elemReasonComposition = AddValidationEntry(elemValidationList, IssueSeverity.Warning, "true", "true", "Some Source Fields have been mapped to multiple Target Fields.");
                    AddItem(elemReasonComposition, multipleMappedSourceFieldsDisplay);
                }

                if (0 != keyFieldsMappedToConstant.Count)
                {
                    elemReasonComposition = AddValidationEntry(elemValidationList, IssueSeverity.Warning, "true", "true", "Some Matching Fields have been mapped to constant value.");
                    AddItem(elemReasonComposition, keyFieldsMappedToConstantDisplay);
                }

                if (0 != mappedFieldsWithPredefinedValues.Count)
                {
                    elemReasonComposition = AddValidationEntry(elemValidationList, IssueSeverity.Warning, "true", "true", "Make sure input matches one of accepted values.");
                    AddItem(elemReasonComposition, mappedFieldsWithPredefinedValuesDisplay);
                }

                return xmlValidate;
            }
        }

        /// <summary>
        /// Contributes no log document; callers get null.
        /// </summary>
        public override XmlDocument LogXML
        {
            get
            {
                return null;
            }
        }

        #region Private implementation


        /// <summary>
        /// Writes the names separated by ', ' with no trailing separator, then ends the line. A, B,
        /// C gives 'A, B, C' plus a newline; an empty list writes only the newline.
        /// </summary>
        private void AppendFieldList(StringBuilder report, List<string> fieldList)
        {
            for (int i = 0; i < fieldList.Count; ++i)
            {
                report.Append(fieldList[i]);
                if (i != fieldList.Count - 1)
                {
                    report.Append(", ");
                }
            }
            report.Append("\n");
        }

        #endregion // Private implementation

    }
}
