/*
 * Adapts .NET configuration sections into ConfigurationFile and ConfigurationCategory objects, and
 * wraps appSettings lookups. Each target has two forms: an IConfigurationSectionHandler whose
 * Create returns the built object, and a ConfigurationSection subclass that builds it in
 * DeserializeSection and exposes it through a property. AppSettings passes the raw appSettings
 * string through ConfigurationFactory.Environment.ParseConfigurationEntry.
 */
using System;
using System.IO;
using System.Xml;
using System.Configuration;

using EVRIVIK.Common;



namespace EVRIVIK.Configuration
	{
	#region // Obsolete


    [Obsolete]
    public class ConfigFileHandler : IConfigurationSectionHandler
        {
        #region IConfigurationSectionHandler Members


        public object Create(object parent, object configContext, System.Xml.XmlNode section)
            {
            XmlDocument doc = new XmlDocument();
            // The section's outer XML is re-parsed into a standalone document, so
            // ConfigurationFile receives a whole document rather than a node inside the config
            // file's tree.
            doc.LoadXml(section.OuterXml);

            return new ConfigurationFile(doc);
            }


        #endregion
        }


    [Obsolete]
    public class ConfigFileSection : ConfigurationSection
        {
        ConfigurationFile m_File;

        protected override void DeserializeSection(XmlReader reader)
            {
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);

            m_File = new ConfigurationFile(doc);
            }

        public ConfigurationFile File
            {
            get {return m_File; }
            }
        }


    #endregion


	public class ConfigCategoryHandler : IConfigurationSectionHandler
		{
		#region IConfigurationSectionHandler Members


		public object Create(object parent, object configContext, System.Xml.XmlNode section)
			{
			// The cast throws InvalidCastException if the section node is not an element.
			return new ConfigurationCategory((XmlElement)section);
			}


		#endregion
		}

		
	public class ConfigCategorySection : ConfigurationSection
		{
		ConfigurationCategory m_Category;

		protected override void DeserializeSection(XmlReader reader)
			{
			XmlDocument doc = new XmlDocument();
			doc.Load(reader);

			// DocumentElement is the section's root element, the same kind of input the handler
			// passes.
			m_Category = new ConfigurationCategory(doc.DocumentElement);
			}

		public ConfigurationCategory Category
			{
			get {return m_Category; }
			}
		}


    public class AppSettings
        {
        public static AppSettings Current
            {
            get {return new AppSettings();}
            }


        public ValueAssistant this[string key]
            {
            // ConfigurationManager.AppSettings returns null for a missing key. The cast throws if
            // the parsed result is not a ValueAssistant.
            get {return (ValueAssistant) ConfigurationFactory.Environment.ParseConfigurationEntry(System.Configuration.ConfigurationManager.AppSettings[key]);}
            }
        }
	}
