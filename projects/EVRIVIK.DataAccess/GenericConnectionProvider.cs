using System;
using System.Collections.Generic;
using System.Data.Common;
using EVRIVIK.Common;
using EVRIVIK.Configuration;
using System.Collections.Specialized;


namespace EVRIVIK.DataAccess
{
    public abstract class GenericConnectionProvider<TProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand> : ConnectionProvider<TProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>
        where TProvider : GenericConnectionProvider<TProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>
        where TConnectionAssistant : ConnectionAssistant<TProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>
        where TDbConnection : DbConnection
        where TDbTransaction : DbTransaction
        where TDbCommand : DbCommand
    {
        /// <summary>
        /// This class actually holds the properties.  Every provider must
        /// provide its own accessors (which typically do validations) for these
        /// properties.
        /// </summary>
        private Dictionary<string, string> m_Properties = new Dictionary<string, string>();

        /// <summary>
        /// Each constructor calls the virtual InitPresetProperties after the base constructor.
        /// Presets applied there run after any properties the base parsed, so a preset can
        /// overwrite a parsed value.
        /// </summary>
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

        protected GenericConnectionProvider(Dictionary<string, string> props)
            : base(props)
        {
            InitPresetProperties();
        }

        protected virtual void InitPresetProperties()
        { }

        public Dictionary<string, string> Properties
        {
            get { return m_Properties; }
            set
            {
                // Assigning replaces all properties. Each value is validated through the indexer,
                // and a rejected value leaves only the properties added before it.
                m_Properties = new Dictionary<string, string>();
                AddProperties(value);
            }
        }

        public NameValueCollection PropertiesCollection
        {
            get
            {
                // Builds a new copy on every read, so changes to the returned collection do not
                // reach the provider.
                NameValueCollection nvc = new NameValueCollection();
                foreach (KeyValuePair<string, string> kv in m_Properties)
                    nvc[kv.Key] = kv.Value;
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
                string strValue;
                m_Properties.TryGetValue(key, out strValue);
                // A missing key and a key whose stored value is null both come back as "". Use
                // IsPropertySet to tell the two apart.
                if (strValue == null)
                    strValue = "";  // returning null for a missing value throws an exception, applications usually like to deal with it themselves.
                return strValue;
            }
            set
            {
                // All writes go through IsPropertyValid, so subclasses can reject keys or values.
                if (IsPropertyValid(key, value))
                    m_Properties[key] = value;
                else
                    throw new System.ArgumentOutOfRangeException("The property " + key + " is either not allowed, or its value is not allowed (" + value + ")");
            }
        }

        public void AddProperties(Dictionary<string, string> props)
        {
            foreach (KeyValuePair<string, string> kv in props)
                this[kv.Key] = kv.Value;
        }

        public void AddProperties(NameValueCollection nvc)
        {
            // For a key with several values, NameValueCollection returns them joined by commas as
            // one string.
            foreach (string key in nvc.AllKeys)
                this[key] = nvc[key];
        }

        public bool IsPropertySet(string key)
        {
            string strValue;
            return m_Properties.TryGetValue(key, out strValue);
        }

        /// <summary>
        /// Build up the connection string.  This function should account for 
        /// reconnection strings as well.  This string contains key-value pairs
        /// to be used by the provider's supplied connection functionality.
        /// <para/>
        /// This is intended for internal use only.  If you want to get the ConnectionString
        /// for a given provider, try to use that property.
        /// </summary>
        /// <param name="bSecure"></param>
        /// <returns></returns>
        protected override NameValueCollection BuildConnectionStringElements(bool bSecure)
        {
            // The bSecure flag is ignored, so sensitive properties are included whichever value is
            // passed.
            return PropertiesCollection;
        }

        protected override void ProcessParsedConnection(NameValueCollectionAssistant nvca)
        {
            // Replaces all properties with the parsed ones, validating each of them.
            PropertiesCollection = nvca.Collection;
        }

        protected virtual bool IsPropertyValid(string strProp, string strValue)
        {
            return true;
        }
    }
}
