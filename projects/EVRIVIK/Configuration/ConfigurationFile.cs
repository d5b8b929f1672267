/*
 * Holds an XML configuration document, loaded from a path or wrapped from an existing XmlDocument,
 * and returns its top-level categories as ConfigurationCategory objects. AccessCategory throws
 * when a category is absent, while TrackCategory turns that failure into null.
 */
namespace EVRIVIK.Configuration
{
	using System;
	using System.Xml;

	[Serializable]
	public class ConfigurationFile
	{
		public XmlDocument Document
		{
			get { return m_config; }
		}
		private XmlDocument m_config = null;
		internal ConfigurationFile(string strFullName)
		{
			m_config = new XmlDocument();
			m_config.Load(strFullName);
		}
		internal ConfigurationFile(XmlDocument config)
		{
			m_config = config;
		}
		public ConfigurationCategory AccessCategory(string strCategory)
		{
			try
			{
				if ( m_config == null )
				{
					return null;
				}
				XmlNode node = m_config.SelectSingleNode("./*/" + strCategory);
				if ( node == null )
				{
					throw new ConfigurationException("Category " + strCategory + " is missing.");
				}
				return new ConfigurationCategory((XmlElement) node);
			}
			catch (Exception e)
			{
				// Any error here, including the missing-category exception just above, is
				// rewrapped as a ConfigurationException with the cause as its inner exception.
				throw new ConfigurationException("Configuration Exception.", e);
			}
		}

		public ConfigurationCategory TrackCategory(string strCategory)
		{
			try
			{
				return AccessCategory(strCategory);
			}
			catch (ConfigurationException)
			{
				// Only ConfigurationException is caught, but AccessCategory wraps every error in
				// that type, so any failure gives null.
				return null;
			}
		}
		public override string ToString()
		{
			if ( m_config == null ) return "";
			return m_config.InnerXml;
		}
	}
}
