/*
 * Pretty-prints LINQ to XML nodes, and wraps nodes and elements in assistants that read values by
 * XPath. XNodeAssistant evaluates each key as an XPath expression against its node in Resolve and
 * hands out StringValue results through its indexer. XElementAssistant maps plain attribute names
 * onto "./@name" paths through that same indexer. XExtenderes adds wrapping shortcuts and child or
 * attribute lookups that return null when absent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using EVRIVIK.IO;

namespace EVRIVIK.Common
{

    public static class XHelpers
    {
        public static string IndentedOuterXml(this XNode node)
        {
            return IndentedOuterXml(node, true);

        }

        public static string IndentedOuterXml(this XNode node, bool bOmitXmlDeclaration)
        {
            // Output uses tabs and the platform line ending; the one-argument overload passes
            // true, so its output never carries an XML declaration.
            var settings = new XmlWriterSettings {
                Indent = true,
                IndentChars = "\t",
                NewLineChars = Environment.NewLine,
                NewLineHandling = NewLineHandling.Replace,
                OmitXmlDeclaration = bOmitXmlDeclaration,
                Encoding = TextIO.DefaultEncoding
            };

            using (var ms = new MemoryStream())
            {
                using (var sw = new StreamWriter(ms, TextIO.DefaultEncoding))
                {
                    XmlWriter writer = XmlWriter.Create(sw, settings);
                    node.WriteTo(writer);
                    writer.Close();
                    ms.Position = 0;
                    return TextIO.StringFromStream(ms);
                }
            }
        }
    }

    public class XNodeAssistant : ValueCollectionAssistant
    {
        protected XNode m_Node;

        public static implicit operator XNodeAssistant(XNode node)
        {
            return new XNodeAssistant(node);
        }

        public XNodeAssistant(XNode node)
        {
            m_Node = node;
        }

        /// <summary>
        /// An empty match comes back as a StringValue holding null rather than a NullValue, so a
        /// missing node reads as a null string.
        /// </summary>
        public StringValue this[string xpath]
        {
            get
            {
                var val = base[xpath];
                if (val is NullValue)
                    return new StringValue((string)null);
                return (StringValue)val;
            }
        }

        /// <summary>
        /// Node-set results give only the value of their first node. Elements yield all descendant
        /// text, and attributes and text nodes yield their value. An empty set gives NullValue. A
        /// set that starts with another node kind, and other non-string results, are wrapped in
        /// ObjectValue.
        /// </summary>
        protected override ValueAssistant Resolve(object key)
        {
            // XPathEvaluate returns a string, a bool, a double or a node sequence; booleans and
            // numbers, such as from count(), end up in ObjectValue.
            var retVal = m_Node.XPathEvaluate(key.ToString());
            if (retVal == null)
                return new NullValue();

            if (retVal is string)
                return new StringValue((string)retVal);

            if (retVal is IEnumerable)
            {
                // Cast is lazy, so only the first node is read and converted.
                var objs = ((IEnumerable)retVal).Cast<XObject>();
                var first = objs.FirstOrDefault();
                if (first == null)
                    return new NullValue();

                if (first is XElement)
                    return new StringValue(((XElement)first).Value);
                if (first is XAttribute)
                    return new StringValue(((XAttribute)first).Value);
                if (first is XText)
                    return new StringValue(((XText)first).Value);
            }



            return new ObjectValue(retVal);
        }

        public XNode Node
        {
            get { return m_Node; }
        }
    }
    public class XElementAssistant : XNodeAssistant
    {
        public static implicit operator XElementAssistant(XElement elt)
        {
            return new XElementAssistant(elt);
        }

        public XElementAssistant(XElement elt) : base(elt)
        {
        }

        public StringValue this[string attribute]
        {
            get
            {
                if (attribute == "" || attribute == ".")
                    return base["."];

                if (attribute == "text()")
                    return base["text()"];

                return base["./@" + attribute];
            }
        }

        public XElement Element
        {
            get { return (XElement)m_Node; }
        }

        public StringValue GetAttribute(string strAttribute)
        {
            return this[strAttribute];
        }

        /// <summary>
        /// Only the first direct text node is returned, so mixed content can give less than the
        /// element's full value.
        /// </summary>
        public StringValue Text
        {
            get { return this["text()"]; }
        }
    }


    public static class XExtenderes
    {
        /// <summary>
        /// Each call builds a new wrapper through the implicit conversion.
        /// </summary>
        public static XNodeAssistant AssistedNode(this XNode node)
        {
            return node;
        }

        public static XElementAssistant AssistedElement(this XElement elt)
        {
            return elt;
        }
        public static string ElementValue(this XElement xElement, string elementName)
        {
            // Element returns the first child with that name; a missing child gives null, not an
            // empty string.
            var childElement = xElement.Element(elementName);
            if (childElement != null)
            {
                return childElement.Value;
            }
            return null;
        }

        public static ValueAssistant AssistedElementValue(this XElement xElement, string elementName)
        {
            // The string result reaches ValueAssistant through an implicit conversion, so a
            // missing child passes null into it.
            return xElement.ElementValue(elementName);
        }

        public static string AttributeValue(this XElement xElement, string attributeName)
        {
            var attr = xElement.Attribute(attributeName);
            if (attr != null)
            {
                return attr.Value;
            }
            return null;
        }


        public static ValueAssistant AssistedAttributeValue(this XElement xElement, string attributeName)
        {
            return xElement.AttributeValue(attributeName);
        }
    }

}
