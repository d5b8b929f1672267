using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using EVRIVIK.Common;
using EVRIVIK.Containers;
using EVRIVIK.Reflection;

namespace EVRIVIK.IO.TemplateParser.Legacy
{
    /// <summary>
    /// An element holding child elements, rendered and reconstructed in the order they were added.
    /// </summary>
    internal abstract class CompositeElement : Element
    {
        private List<Element> m_Elements = new List<Element>();

        internal void AddElement(Element elt)
        {
            elt.m_Parent = this;
            m_Elements.Add(elt);
        }

        protected void ExecuteRender(StringBuilder sb, DataRow dr, int rowSequence)
        {
            foreach (Element elt in m_Elements)
                elt.Render(sb, dr, rowSequence);
        }

        protected void ExecuteReconstruct(StringBuilder sb)
        {
            foreach (Element elt in m_Elements)
                elt.Reconstruct(sb);
        }

        public override bool ValidateRender(DataTable dt)
        {
            foreach (Element elt in m_Elements)
                if (!elt.ValidateRender(dt))
                    return false;
            return true;
        }

        public override void CollectDataSet(DataTable dtTgt)
        {
            foreach (Element elt in m_Elements)
                elt.CollectDataSet(dtTgt);
        }
    }

    /// <summary>
    /// Literal text between tokens.
    /// </summary>
    internal class SimpleText : Element
    {
        private string m_Text = "";

        /// <summary>
        /// skipLeadingCRLF drops the line break that follows a closing block marker.
        /// </summary>
        public SimpleText(string text, bool skipLeadingCRLF)
        {
            if (skipLeadingCRLF && text.StartsWith("\r\n"))
                text = text.SafeSubstring(2);
            else if (skipLeadingCRLF && text.StartsWith("\n"))
                text = text.SafeSubstring(1);
            m_Text = text;
        }

        public override void Render(StringBuilder sb, DataRow dr, int rowSequence)
        {
            sb.Append(m_Text);
        }

        public override void Reconstruct(StringBuilder sb)
        {
            sb.Append(m_Text);
        }
    }

    /// <summary>
    /// A value resolved per row, written with its format, or its default when blank.
    /// </summary>
    internal abstract class ValueElement : Element
    {
        protected string m_Definition;
        protected string m_FormatString = "";
        protected string m_DefaultValue = "";
        protected bool m_IsNested;

        protected ValueElement(string definition, string format, string defaultValue, bool nested)
        {
            m_Definition = definition;
            m_FormatString = format;
            m_DefaultValue = defaultValue;
            m_IsNested = nested;
        }

        public abstract object ResolveValue(DataRow dr, int rowSequence);

        public override void Render(StringBuilder sb, DataRow dr, int rowSequence)
        {
            ValueAssistant val = ObjectValue.Get(ResolveValue(dr, rowSequence));
            sb.Append(val.IsNotBlank ? val.ToString(m_FormatString, false) : m_DefaultValue);
        }

        /// <summary>
        /// Writes prefix.definition, and outside function parameters the [@...{format}&lt;default&gt;] shape.
        /// </summary>
        protected void Reconstruct(StringBuilder sb, string prefix)
        {
            if (!m_IsNested)
                sb.Append("[@");
            sb.Append(prefix).Append(m_Definition);
            if (m_IsNested)
                return;
            if (m_FormatString.Length > 0)
                sb.Append("{").Append(m_FormatString).Append("}");
            if (m_DefaultValue.Length > 0)
                sb.Append("<").Append(m_DefaultValue).Append(">");
            sb.Append("]");
        }
    }

    /// <summary>
    /// A column of the current row, passed through the template's column post-processing.
    /// </summary>
    internal class Column : ValueElement
    {
        public Column(string name, string format, string defaultValue, bool nested)
            : base(name, format, defaultValue, nested)
        {
        }

        public override object ResolveValue(DataRow dr, int rowSequence)
        {
            object value = null;
            if (dr != null && dr.Table.Columns.Contains(m_Definition) && !dr.IsNull(m_Definition))
                value = dr[m_Definition];
            return RootElement.PostProcessColumn(dr, rowSequence, m_Definition, value);
        }

        public override void Reconstruct(StringBuilder sb)
        {
            Reconstruct(sb, "row.");
        }

        public override bool ValidateRender(DataTable dt)
        {
            return dt.Columns.Contains(m_Definition);
        }

        public override void CollectDataSet(DataTable dtTgt)
        {
            if (!dtTgt.Columns.Contains(m_Definition))
                dtTgt.Columns.Add(m_Definition);
        }
    }

    /// <summary>
    /// Literal text given as a function parameter.
    /// </summary>
    internal class Constant : ValueElement
    {
        public Constant(string text)
            : base(text, "", "", true)
        {
        }

        public override object ResolveValue(DataRow dr, int rowSequence)
        {
            return m_Definition;
        }

        public override void Reconstruct(StringBuilder sb)
        {
            sb.Append(m_Definition);
        }
    }

    /// <summary>
    /// A function call: without a type it goes to the template's external function resolver,
    /// with one to that type's static member of the name.
    /// </summary>
    internal class Function : ValueElement
    {
        private string m_Type;
        private ListDictionary<string, ValueElement> m_Parameters;

        public Function(string type, string name, ListDictionary<string, ValueElement> parameters, string format, string defaultValue)
            : base(name, format, defaultValue, false)
        {
            m_Type = type;
            m_Parameters = parameters;
            if (m_Parameters != null)
                foreach (ValueElement param in m_Parameters.Values)
                    if (param != null)
                        param.m_Parent = this;
        }

        public override object ResolveValue(DataRow dr, int rowSequence)
        {
            ListDictionary<string, ValueAssistant> args = null;
            if (m_Parameters != null)
            {
                args = new ListDictionary<string, ValueAssistant>();
                foreach (string key in m_Parameters.KeysAsAdded)
                    args.Add(key, AssistedValueExtenders.AssistedObjectValue(m_Parameters[key].ResolveValue(dr, rowSequence)));
            }

            if (m_Type.IsNullOrEmpty())
                return RootElement.ResolveExternalFunction(dr, rowSequence, m_Definition, args);

            Type type = AssemblyAssistant.ResolveType(m_Type);
            if (type == null)
                throw new InvalidOperationException("Referring to unknown type " + m_Type);
            return Serialize.Invoke(type, null, m_Definition, args);
        }

        public override void Reconstruct(StringBuilder sb)
        {
            StringBuilder call = new StringBuilder();
            if (!m_Type.IsNullOrEmpty())
                call.Append(m_Type).Append("::");
            call.Append(m_Definition).Append("(");
            if (m_Parameters != null)
            {
                int i = 0;
                foreach (string key in m_Parameters.KeysAsAdded)
                {
                    if (i++ > 0) call.Append(",");
                    call.Append(key).Append("=");
                    m_Parameters[key].Reconstruct(call);
                }
            }
            call.Append(")");

            sb.Append("[@func.").Append(call);
            if (m_FormatString.Length > 0)
                sb.Append("{").Append(m_FormatString).Append("}");
            if (m_DefaultValue.Length > 0)
                sb.Append("<").Append(m_DefaultValue).Append(">");
            sb.Append("]");
        }

        public override void CollectDataSet(DataTable dtTgt)
        {
            if (m_Parameters != null)
                foreach (ValueElement param in m_Parameters.Values)
                    param.CollectDataSet(dtTgt);
        }
    }
}
