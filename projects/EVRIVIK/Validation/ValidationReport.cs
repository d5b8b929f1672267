using System.Xml;
using System.Collections.Generic;
using EVRIVIK.Reflection;
using EVRIVIK.Common;

namespace EVRIVIK.Validation
{
    /// <summary>
    /// Report keeps checkings results
    /// </summary>
    public class ValidationReport
    {
        /// <summary>
        /// Short structure to keep validation entry results (issues and warnings)
        /// </summary>
        public class ValidationEntry
        {
            /// <summary>
            /// If entry is an issue of warning
            /// </summary>
            public IssueSeverity severity;
            /// <summary>
            /// Could acceptance be selected as a result of issue
            /// In this case, user review is required if any acceptable issues were found
            /// </summary>
            public bool       acceptanceRequired;
            /// <summary>
            /// Could execution continue if this issue selected
            /// </summary>
            public bool       canContinue = true;
            /// <summary>
            /// Main text of iteam
            /// </summary>
            public string     text = "";
            /// <summary>
            /// Sub-items (each sub-item - separate string), should be kept empty if none
            /// </summary>
            public List<string>   items = new List<string>();
        }

        private List<ValidationEntry> m_Entries = new List<ValidationEntry>();
        private bool m_CanContinue = true;

        /// <summary>
        /// Returns if proccess could continue (ready to start any proccess)
        /// </summary>
        public bool CanContinue
        {
            get { return m_CanContinue; }
            // Setting true here overrides earlier errors. Entries stay in the list and still say
            // the process must stop.
            set { m_CanContinue = value; }
        }
        /// <summary>
        /// Creates and adds issue item. Use all parameters to fill issue struct
        /// </summary>
        /// <param name="text">Issue text</param>
        /// <param name="acceptanceRequired">If this issue could be ignored</param>
        /// <param name="canContinue">Could proccess continue if issue present</param>
        /// <returns>Issue structure for value filling</returns>
        public ValidationEntry AddIssue(string text, bool acceptanceRequired, bool canContinue)
        {
            ValidationEntry e = new ValidationEntry();
            e.severity = IssueSeverity.Issue;
            e.acceptanceRequired = acceptanceRequired;
            e.canContinue = canContinue;
            e.text = text;
            m_Entries.Add(e);
            // Any entry added with canContinue false clears the report-wide flag. Later entries
            // never set it back; only the CanContinue setter can.
            if (!canContinue) m_CanContinue = false;
            return e;
        }
        /// <summary>
        /// Creates and adds warning item. Use all parameters to fill issue struct
        /// </summary>
        /// <param name="text">Warning text</param>
        /// <param name="acceptanceRequired">If this warning could be ignored</param>
        /// <param name="canContinue">Could proccess continue if issue warning</param>
        /// <returns>Issue warning for value filling</returns>
        public ValidationEntry AddWarning(string text, bool acceptanceRequired, bool canContinue)
        {
            ValidationEntry e = new ValidationEntry();
            e.severity = IssueSeverity.Warning;
            e.acceptanceRequired = acceptanceRequired;
            e.canContinue = canContinue;
            e.text = text;
            m_Entries.Add(e);
            if (!canContinue) m_CanContinue = false;
            return e;
        }
        /// <summary>
        /// Creates and adds error issue item. Error means that proccess
        /// should be canceled and no acceptance available
        /// </summary>
        /// <param name="text">Error text</param>
        /// <returns>Error issue structure for value filling</returns>
        public ValidationEntry AddError(string text)
        {
            ValidationEntry e = new ValidationEntry();
            e.severity = IssueSeverity.Error;
            e.canContinue = false;
            e.text = text;
            m_Entries.Add(e);
            // An error always stops the process. It ignores acceptance, so acceptanceRequired
            // keeps its default of false.
            m_CanContinue = false;
            return e;
        }
        /// <summary>
        /// Returns collection of all issues
        /// </summary>
        public ICollection<ValidationEntry> AllEntries
        {
            // Hands out the live list, so callers adding or removing through it bypass the
            // CanContinue bookkeeping.
            get { return m_Entries; }
        }
        /// <summary>
        /// Returns iteration of all errors filtering report items by issues
        /// </summary>
        public IEnumerable<ValidationEntry> Errors
        {
            get { return BySeverity(IssueSeverity.Error); }
        }
        /// <summary>
        /// Returns iteration of all warnings filtering report items by issues
        /// </summary>
        public IEnumerable<ValidationEntry> Warnings
        {
            get { return BySeverity(IssueSeverity.Warning); }
        }
        /// <summary>
        /// Returns iteration of all issues filtering report items by issues
        /// </summary>
        public IEnumerable<ValidationEntry> Issues
        {
            get { return BySeverity(IssueSeverity.Issue); }
        }
        /// <summary>
        /// List items filtered by given severity
        /// </summary>
        /// <param name="severity">Any of errors, warnings and issues</param>
        /// <returns>Iteration of results for given severity</returns>
        private IEnumerable<ValidationEntry> BySeverity(IssueSeverity severity)
        {
            // Lazy iteration over the live list: entries added while a caller enumerates will
            // throw on the next step.
            foreach (ValidationEntry e in m_Entries)
            {
                if (e.severity != severity) continue;
                yield return e;
            }
        }
        /// <summary>
        /// Converts report issues to XML. Uses actual XmlSerialize method which parses class
        /// to XML. We could use this scheme since our structure is very simple and identical 
        /// to information we need to be written to XML
        /// </summary>
        /// <returns>XML-formatted structure of the report</returns>
        public XmlDocument ToXML()
        {
            XmlDocument doc = new XmlDocument();
			// The root attribute is written first so it sits on the root before any entry element
			// is appended.
			doc.LoadXml("<ValidationReport />");
            // XmlSerialize does not allow to write primitive type to XML. We need to write it
            // manually and following XmlSerialize.XmlFromStruct implementation
            doc.DocumentElement.SetAttribute("canContinue", m_CanContinue.DisplayedAsBooleanTrueFalse());
            foreach (ValidationEntry e in m_Entries)
            {
                // we have to allow XmlSerialize to write element, as long as inherite and
                // use it's behavior to recursivelly write entry items.
                XmlElement el = Serialize.XmlFromStruct(e, doc.DocumentElement) as XmlElement;
                // Each sub-item becomes its own Item child with a text attribute. An empty items
                // list writes no children, so items must never be null.
                foreach (string item in e.items)
                {
                    // make item always to be Item, since we will be able to parse it 
                    // and serialize each as string (parese value set) later on.
                    XmlElement itemElement = doc.CreateElement("Item");
                    itemElement.SetAttribute("text",item);
                    el.AppendChild(itemElement);
                }
            }
            return doc;
        }
    }
}
