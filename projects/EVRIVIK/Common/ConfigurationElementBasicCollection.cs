/*
 * Gives configuration sections a BasicMap collection of T elements, with the child tag name taken
 * from T's type name via ClearSuffix, and works out each element's key by one of three rules.
 */
using System.Configuration;
using System.Linq;
using System.Reflection;

namespace EVRIVIK.Common
{
    public class ConfigurationElementBasicCollection<T> : ConfigurationElementCollection where T : ConfigurationElement, new()
    {
        private static readonly PropertyInfo? keyProp;
        private static string elementName;
        static ConfigurationElementBasicCollection()
        {
            // Finds, once per T, the first public property carrying a
            // ConfigurationPropertyAttribute with IsKey set; it stays null when no property has
            // one.
            keyProp = typeof(T).GetProperties().ToArray().FirstOrDefault(x => x.GetCustomAttributes(true).OfType<ConfigurationPropertyAttribute>().Any(y => y.IsKey));
            elementName = typeof(T).Name.ClearSuffix("Element", "Section", "Configuration");
        }

#nullable disable
        public T this[object elementKey] { get { return (T)(object)this.BaseGet(elementKey); } }

        public void Add(T provider)
        {
            this.BaseAdd(provider);
        }
#nullable restore

        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new T();
        }

        /// <summary>
        /// Key order: an IKeyedItem supplies its own key, else the key-marked property's value is
        /// used, else the element's hash code.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            if (element is IKeyedItem)
                return ((IKeyedItem)element).GetKey();
            if (keyProp != null)
                return keyProp.GetValue(element, new object[0]);
            return element.GetHashCode();
        }

        protected override string ElementName
        {
            get
            {
                return elementName;
            }
        }
    }
}
