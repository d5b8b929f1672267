/*
 * Carries the outcome of loading a profile or mappings file: a status, free-text errors,
 * missing-field reports for each table mapping, and the loaded documents and connections. The
 * constructor calls Init, which puts every field back into a failed, empty state. Loaders add to
 * ErrorReport or to BadMapping, where GetBadTableMappingReport creates the entries. ValidateXML
 * then turns both into entries on the validation document from ValidateReportAdapter.
 * ErrorReportToString flattens the errors into one string, which ProfileFactory uses in exception
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using DaltaLio.Engine.Logging;
using DaltaLio.Engine.Rules;
using DaltaLio.Support;

namespace DaltaLio.Engine.Documents
{
    public class LoadResult : ValidateReportAdapter
    {
        public LoadResult()
        {
            Init();
        }
        /// <summary>
        /// Starts as FatalError, so a result counts as successful only if a loader sets Success
        /// explicitly.
        /// </summary>
        public LoadErrorTypes ReturnType = LoadErrorTypes.FatalError;
        /// <summary>
        /// Each string becomes one Error-severity validation entry and one line of
        /// ErrorReportToString.
        /// </summary>
        public List<String> ErrorReport = new List<string>();
        /// <summary>
        /// Fill this through GetBadTableMappingReport, so that each mapping gets a single report
        /// that later checks add to.
        /// </summary>
        public Dictionary<TableMapping, BadTableMappingReport> BadMapping = new Dictionary<TableMapping, BadTableMappingReport>();
        public ProfileDocument Profile = null;
        public MappingsDocument Mappings = null;
        public DaltaLio.DL.DataAccess.DAConnection SrcConnection;
        public DaltaLio.DL.DataAccess.DAConnection TgtConnection;
        public XmlDocument ProfileDocument;
        /// <summary>
        /// Restores the same state the field initializers give. The collections are cleared rather
        /// than replaced, so lists already referenced elsewhere are emptied too.
        /// </summary>
        public void Init()
        {
            ReturnType = LoadErrorTypes.FatalError;
            ErrorReport.Clear();
            BadMapping.Clear();
            Profile = null;
            Mappings = null;
            SrcConnection = null;
            TgtConnection = null;
            this.ProfileDocument = null;
        }
        /// <summary>
        /// True only when Success was set, there are no errors and no bad-mapping entries, and at
        /// least one of Profile or Mappings was loaded.
        /// </summary>
        private bool IsOK
        {
            get
            {
                return ReturnType == LoadErrorTypes.Success && 
                       ErrorReport.Count == 0 &&
                       BadMapping.Count == 0 &&
                       (Profile != null || Mappings != null);
            }
        }
        /// <summary>
        /// Returns the stored report or stores an empty one first. The entry is added even if
        /// nothing is put into it, and an empty report still makes BadMapping non-empty, which
        /// turns IsOK false.
        /// </summary>
        public BadTableMappingReport GetBadTableMappingReport(TableMapping tableMapping)
        {
            if (!BadMapping.ContainsKey(tableMapping))
                BadMapping[tableMapping] = new BadTableMappingReport();
            return BadMapping[tableMapping];
        }
        /// <summary>
        /// Builds on the base document. It adds one Error entry per ErrorReport string, then up to
        /// three Warning entries per mapping, one for each non-empty list, each naming both tables.
        /// Example: a mapping with two missing target fields and no other gaps yields one warning
        /// listing those two fields.
        /// </summary>
        public override XmlDocument ValidateXML
        {
            get
            {
                XmlDocument doc = base.ValidateXML;
                System.Xml.XmlElement root = doc.DocumentElement;

                foreach (String strError in ErrorReport)
                {
                    AddValidationEntry(root, EVRIVIK.Validation.IssueSeverity.Error, "false", "false",
                        strError);
                }

                foreach (KeyValuePair<TableMapping, BadTableMappingReport> item in BadMapping)
                {
                    if (item.Value.targetKeyFields.Count != 0)
                    {
                        System.Xml.XmlElement trace = AddValidationEntry(root, EVRIVIK.Validation.IssueSeverity.Warning, "true", "true",
                        "Key Fields defined in mapping don't exist in Target Table");
                        AddItem(trace, "Target Table Name '" + item.Key.TargetTableName + "'");
                        AddItem(trace, "Source Table Name '" + item.Key.SourceTableName + "'");
                        AddItem(trace, item.Value.targetKeyFields);
                    
                    }
                    if (item.Value.targetFields.Count != 0)
                    {
                        System.Xml.XmlElement trace = AddValidationEntry(root, EVRIVIK.Validation.IssueSeverity.Warning, "true", "true",
                        "Some Fields defined in mapping don't exist in Target Table");
                        AddItem(trace, "Target Table Name '" + item.Key.TargetTableName + "'");
                        AddItem(trace, "Source Table Name '" + item.Key.SourceTableName + "'");
                        AddItem(trace, item.Value.targetFields);
                    }
                    if (item.Value.sourceFields.Count != 0)
                    {
                        System.Xml.XmlElement trace = AddValidationEntry(root, EVRIVIK.Validation.IssueSeverity.Warning, "true", "true",
                        "Some Fields defined in mapping don't exist in Source Table");
                        AddItem(trace, "Target Table Name '" + item.Key.TargetTableName + "'");
                        AddItem(trace, "Source Table Name '" + item.Key.SourceTableName + "'");
                        AddItem(trace, item.Value.sourceFields);
                    }
                }

                return doc;
            }
        }

        /// <summary>
        /// Load results produce no log document; callers get null.
        /// </summary>
        public override XmlDocument LogXML
        {
            get
            {
                return null;
            }
        }
        /// <summary>
        /// Joins the errors with "\n" between entries and no trailing newline. For example,
        /// ["a","b"] gives "a\nb", and no errors gives an empty string.
        /// </summary>
        public String ErrorReportToString
        {
            get
            {
                StringBuilder builder = new StringBuilder();
                foreach (String strError in ErrorReport)
                {
                    if (builder.Length != 0)
                        builder.Append("\n");
                    builder.Append(strError);
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Load results have no text report; callers get an empty string.
        /// </summary>
        public override string Report
        {
            get { return ""; }
        }
    }
}
