using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;

namespace EVRIVIK.Common
{
    /// <summary>
    /// Wraps plain values and collections in their assistants, so the null and blank rules of
    /// ValueAssistant apply to them.
    /// </summary>
    public static class AssistedValueExtenders
    {
        public static ObjectValue AssistedObjectValue(this object obj) { return ObjectValue.Get(obj); }

        public static StringValue AssistedStringValue(this string txt) { return StringValue.Get(txt); }

        /// <summary>
        /// The first value that ValueAssistant.IsNullValue does not reject, or default(T).
        /// </summary>
        public static T Coalesce<T>(this T[] values) { return ValueAssistant.Coalesce<T>(values); }

        public static DictionaryAssistant<TKey, TValue> AssistedDictionary<TKey, TValue>(this Dictionary<TKey, TValue> dict) { return new DictionaryAssistant<TKey, TValue>(dict); }

        public static NameValueCollectionAssistant AssistedCollection(this NameValueCollection collection) { return new NameValueCollectionAssistant(collection); }

        public static AssistedCastCollection AssistedCast(this string[] values)
        {
            var ret = new AssistedCastCollection();
            ret.AddRange(values.Select(StringValue.Get));
            return ret;
        }

        public static XmlElementAssistant AssistedElement(this XmlElement element, XmlNamespaceManager ns = null) { return new XmlElementAssistant(element, ns); }
    }

    /// <summary>
    /// Its Cast converts each text through ValueAssistant.ToType; LINQ's Cast would only unbox.
    /// </summary>
    public class AssistedCastCollection : List<StringValue>
    {
        public IEnumerable<T> Cast<T>() { return this.Select(v => (T)v.ToType(typeof(T))); }
    }

    /// <summary>
    /// An element's attribute of the given name wins over the same text read as an XPath.
    /// </summary>
    public class XmlElementAssistant : XmlNodeAssistant
    {
        public XmlElementAssistant(XmlElement element, XmlNamespaceManager ns = null) : base(element, ns) { }

        public static implicit operator XmlElementAssistant(XmlElement element) { return new XmlElementAssistant(element); }

        public StringValue Text { get { return new StringValue(m_Node == null ? null : m_Node.InnerText); } }

        protected override ValueAssistant Resolve(object key)
        {
            var element = m_Node as XmlElement;
            if (element != null && element.HasAttribute(key.ToString())) return new StringValue(element.GetAttribute(key.ToString()));
            return base.Resolve(key);
        }
    }
}
