/*
 * Keeps connection-string settings as a string dictionary, which BuildConnectionStringElements
 * hands to the ConnectionProvider base and which ProcessParsedConnection replaces from the
 * collection it receives. Writes made through the indexer, AddProperties or the two replacing
 * setters are checked by the virtual IsPropertyValid, which accepts everything unless a subclass
 * overrides it. Each constructor calls InitPresetProperties after the base constructor returns, so
 * subclasses can seed values there.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

using EVRIVIK.Configuration;
using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// This is a connection provider that is created from a configuration node or a name value collection.  The connection string will be built
    /// from those items.  This is the simplest possible method; The base class is built in such a way that any conceivable connection string
    /// can be built with that class, but it is arduous to alter standard properties.  This class allows for easy "customization" of connection 
    /// strings with a dictionary
    /// </summary>
    public class GenericConnectionProvider : ConnectionProvider
    {
        /// <summary>
        /// The field initializer runs before the base constructor, so the dictionary exists during
        /// construction. The Properties getter hands out this live dictionary, and writes made to
        /// it bypass IsPropertyValid.
        /// </summary>
        Dictionary<string, string> m_Properties = new Dictionary<string, string>();

        protected GenericConnectionProvider()
        {
            InitPresetProperties();
        }

        protected GenericConnectionProvider(string connectionString)
            : base(connectionString)
        {
            InitPresetProperties();
        }

        protected GenericConnectionProvider(ConfigurationNode cfg)
            : base(cfg)
        {
            InitPresetProperties();
        }

        protected GenericConnectionProvider(NameValueCollection nvc)
            : base(nvc)
        {
            InitPresetProperties();
        }

        protected GenericConnectionProvider(Dictionary<string,string> props) 
            : base(props)
        {
            InitPresetProperties();
        }

        protected virtual void InitPresetProperties()
        {
        }

        public Dictionary<string, string> Properties
        {
            get { return m_Properties; }
            set 
            {
                // The old set is dropped first; if a value then fails validation, the properties
                // added before it stay and the exception propagates.
                m_Properties = new Dictionary<string, string>();
                AddProperties(value);
            }
        }

        public NameValueCollection PropertiesCollection
        {
            get 
            {
                // Built fresh on every read, so edits to the returned collection do not reach the
                // provider.
                NameValueCollection nvc = new NameValueCollection();
                foreach (KeyValuePair<string, string> kvp in m_Properties)
                {
                    nvc[kvp.Key] = kvp.Value;
                }
                return nvc;
            }
            set
            {
                m_Properties = new Dictionary<string, string>();
                AddProperties(value);
            }
        }

        public string this[string key]
        {
            get
            {
                string s;
                m_Properties.TryGetValue(key, out s);

                // A missing key and a stored null both read as an empty string; IsPropertySet
                // tells a missing key apart from an empty value.
                if (s == null)
                {
                    s = "";
                }

                return s;
            }
            set
            {
                if (IsPropertyValid(key, value))
                {
                    m_Properties[key] = value;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("The property " + key + " is either not allowed, or its value is not allowed (" + value + ")");
                }
            }
        }

        public void AddProperties(Dictionary<string, string> props)
        {
            foreach (KeyValuePair<string, string> kvp in props)
            {
                this[kvp.Key] = kvp.Value;
            }
        }

        public void AddProperties(NameValueCollection nvc)
        {
            foreach (string key in nvc.AllKeys)
            {
                // nvc[key] joins several values stored under one key into a single comma-separated
                // string.
                this[key] = nvc[key];
            }
        }

        public bool IsPropertySet(string key)
        {
            string s;
            return m_Properties.TryGetValue(key, out s);
        }

        protected override NameValueCollection BuildConnectionStringElements(bool bSecure)
        {
            // bSecure is not consulted; the same properties are returned either way.
            return PropertiesCollection;
        }

        protected override void ProcessParsedConnection(NameValueCollectionAssistant nvca)
        {
            // Replaces all current properties with the parsed ones, each checked by
            // IsPropertyValid.
            PropertiesCollection = nvca.Collection;
        }

        protected virtual bool IsPropertyValid(string strProp, string strValue)
        {
            return true;
        }
    }
}
