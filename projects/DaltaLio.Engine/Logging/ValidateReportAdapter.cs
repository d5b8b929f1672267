/*
 * Base for validation reports that by default report nothing: empty text, a ValidationReport root
 * that allows continuation, and an empty log document. Subclasses override these members and build
 * entries with the protected helpers, which create elements through the parent's owning document.
 */
using System.Collections.Generic;
using System.Xml;

using EVRIVIK.Validation;

namespace DaltaLio.Engine.Logging
{
    public 
        abstract 
        class ValidateReportAdapter : IValidateReport
    {
        public virtual string Report
        {
            get 
            {
                return "";
            }
        }
        public virtual XmlDocument ValidateXML
        {
            get
            {
                // Each access builds a new document, so changes made to one returned document are
                // not seen by the next call.
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                XmlElement root = doc.CreateElement("ValidationReport");
                doc.AppendChild(root);
                // canContinue is stored as the string "true", matching the string arguments that
                // AddValidationEntry takes.
                root.SetAttribute("canContinue", "true");
                
                return doc;
            }
        }
        public virtual XmlDocument LogXML
        {
            get
            {
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                return doc;
            }
        }
        protected XmlElement AddValidationEntry(XmlElement parent, IssueSeverity severity,
            string canContinue, string acceptanceRequired, string text)
        {
            // The entry is created through the parent's document, so the parent must already
            // belong to one; the element is returned so Item children can be added to it.
            XmlElement root = parent.OwnerDocument.CreateElement("ValidationEntry");
            parent.AppendChild(root);
            root.SetAttribute("severity", severity.ToString());
            root.SetAttribute("canContinue", canContinue);
            root.SetAttribute("acceptanceRequired", acceptanceRequired);
            root.SetAttribute("text", text);
            parent.AppendChild(root);
            return root;
        }
        protected void AddItem(XmlElement parent, string text)
        {
            XmlElement item = parent.OwnerDocument.CreateElement("Item");
            item.SetAttribute("text", text);
            parent.AppendChild(item);
        }
        protected void AddItem(XmlElement parent, List<string> list)
        {
            foreach (string s in list)
                AddItem(parent, s);
        }
    }
}
