/*
 * Keeps a connection's parameters in a name-to-value dictionary and converts it to and from an XML
 * connection string. Assigning ConnectionString parses the attributes of the root element into the
 * dictionary, and reading it writes every entry back as an attribute of a "connection" element.
 * The indexer encrypts on write and decrypts on read for names that EncryptionRequired flags.
 * Derived classes shape validation, encryption and the XML through the virtual hooks.
 */
using System.Collections.Generic;
using System.Xml;
using EVRIVIK.Common;
using EVRIVIK.Security.Crypt;

namespace DaltaLio.DL.DataAccess
{
    public class DAConnectionInfo
    {
        #region Constructor
        public DAConnectionInfo()
        {
        }

        /// <summary>
        /// A null or empty string leaves the dictionary empty instead of failing to parse.
        /// </summary>
        public DAConnectionInfo(string strConnectionString)
        {
            if (!string.IsNullOrEmpty(strConnectionString))
                ConnectionString = strConnectionString;
        }

        #endregion

        #region Public Members

        private DataAccessProvider m_Provider = null;
        public DataAccessProvider Provider
        {
            get
            {
                return m_Provider;
            }

            internal set
            {
                m_Provider = value;
            }
        }

        public string ConnectionString
        {
            get
            {
                return BuildConnectionString();
            }

            set
            {
                // Empty values are ignored, so assigning one keeps the existing parameters rather
                // than clearing them.
                if (value.IsNotEmpty())
                    ProcessConnectionString(value);
            }
        }

        /// <summary>
        /// By default no parameter is encrypted, so the indexer stores and returns values
        /// unchanged.
        /// </summary>
        protected virtual bool EncryptionRequired(string param)
        {
            return false;
        }

        /// <summary>
        /// A missing name reads as an empty string. For flagged names, values loaded through
        /// ConnectionString are decrypted on read too, so they must already be in encrypted form.
        /// </summary>
        public string this[string param]
        {
            get
            {
                if (m_ParametersDictionary.ContainsKey(param))
                    return (EncryptionRequired(param) ? Symmetric.Decrypt(m_ParametersDictionary[param]) : m_ParametersDictionary[param]).ToEmptyIfBlank();
                else
                    return string.Empty;
            }

            set
            {
                string strWrittenValue = value;

                if (EncryptionRequired(param))
                    strWrittenValue = Symmetric.Encrypt(strWrittenValue);

                if (m_ParametersDictionary.ContainsKey(param))
                    m_ParametersDictionary[param] = strWrittenValue;
                else
                    m_ParametersDictionary.Add(param, strWrittenValue);
            }
        }


        /// <summary>
        /// Exposes the live dictionary, so entries written through it skip EncryptionRequired and
        /// appear in the next ConnectionString.
        /// </summary>
        public Dictionary<string, string> Properties
        {
            get
            {
                return m_ParametersDictionary;
            }
        }

        public DataAccessInfo DataAccessInfo
        {
            get
            {
                // Provider must be set first; this builds the connection string from scratch on
                // every read.
                return new DataAccessInfo(ConnectionString, m_Provider.UniqueName);
            }
        }

        #endregion

        #region Frozen Copy

        protected Dictionary<string, string> m_ParametersDictionary = new Dictionary<string, string>();

        #endregion

        #region Support Methods

        /// <summary>
        /// Both arguments must be non-null with a Provider set, since each side's DataAccessInfo
        /// reads its provider's UniqueName.
        /// </summary>
        public static bool Compare(DAConnectionInfo left, DAConnectionInfo right, out bool bDifferentProvider, out bool bDifferentConnectionString)
        {
            return DataAccessInfo.Compare(left.DataAccessInfo, right.DataAccessInfo, out bDifferentProvider, out bDifferentConnectionString);
        }

        // Must be implemented in concrete native connection info implementations
        public virtual bool Validate(ref string strErrorInfo)
        {
            strErrorInfo = string.Empty;

            return true;
        }

        /// <summary>
        /// Each entry becomes an attribute: {a: "1", b: "2"} yields &lt;connection a="1" b="2"
        /// /&gt;. Keys must be valid XML attribute names, or SetAttribute throws an XmlException.
        /// </summary>
        protected virtual string BuildConnectionString()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml("<connection />");
            XmlElement xmlDocumentElement = xmlDoc.DocumentElement;

            foreach (string key in m_ParametersDictionary.Keys)
            {
                xmlDocumentElement.SetAttribute(key, m_ParametersDictionary[key]);
            }

            // Have chance to process in derived
            PostBuild(xmlDoc);

            return xmlDoc.InnerXml;
        }

        // This method MUST be overriden in concrete native connection info implementations
        protected virtual void ProcessConnectionString(string strConnectionString)
        {
            // LoadXml throws an XmlException on malformed input. The root element's name is not
            // checked, and only its attributes are read, not its child elements.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(strConnectionString);

            foreach (XmlAttribute attribute in xmlDoc.DocumentElement.Attributes)
            {
                // A name already stored gets its value replaced, so ConnectionString can be set
                // again on the same instance. Values are stored as parsed,
                // without encryption.
                m_ParametersDictionary[attribute.Name] = attribute.Value;
            }

            // Have chance to process in derived
            PostProcess(xmlDoc);

        }

        protected virtual void PostBuild(XmlDocument xmlConnection)
        {
        }

        protected virtual void PostProcess(XmlDocument xmlConnection)
        {
        }

        #endregion
    }
}
