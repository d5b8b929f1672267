/*
 * Wraps XmlElement nodes of a configuration document so settings and lists can be read and edited.
 * The base class holds the element, runs XPath queries relative to it and turns XPath failures
 * into ConfigurationException. Setting elements map the key and value attributes, and list
 * elements expose setting children as values and their other children as ConfigurationNode
 * objects, appending new elements into the same owner document.
 */
using System;
using System.IO;
using System.Xml;

using EVRIVIK.Instrumentation;
using EVRIVIK.Common;


namespace EVRIVIK.Configuration
{
	#region ConfigurationXMLElement

	[Serializable()]
	public class ConfigurationXMLElement
	{
		/// <summary>
		/// A null element marks the wrapper invalid, and the readers below then return null or
		/// empty results instead of querying.
		/// </summary>
		protected XmlElement m_node = null ;

		public ConfigurationXMLElement(XmlElement elt) {
			this.m_node = elt ;
		}

		public XmlElement Element { get { return m_node ;}}

		public override string ToString()
		{
			if (m_node == null) return "" ;
			else return m_node.OuterXml;
		}

		public bool IsValid { get { return m_node != null ; } }

		/// <summary>
		/// No match yields null, while a malformed expression surfaces as ConfigurationException
		/// with the XPath error as its inner exception.
		/// </summary>
		protected XmlNode getNodeByXPath(string strXPath) {
			if (m_node == null) {
				return null ;
			}
			try { 
				XmlNode node = m_node.SelectSingleNode(strXPath);
				return node;
			}
			catch (Exception exception) {
				throw new ConfigurationException("Configuration Exception", exception);
			}

		}

		protected XmlNodeList getNodesByXPath(string strXPath) {
			if (m_node == null) {
				return null ;
			}
			try { 
				XmlNodeList lst = m_node.SelectNodes(strXPath);
				return lst;
			}
			catch (Exception exception) {
				throw new ConfigurationException ("Configuration Exception", exception);
			}
		}
	}

	#endregion 
	#region ConfigurationSettingElement

	[Serializable()]
	public class ConfigurationSettingElement : ConfigurationXMLElement
	{
		internal ConfigurationSettingElement(XmlElement elt) : base(elt) {}

		public StringValue Value { 
			get {
				if (m_node == null) {
					return new StringValue(null);
				}
				// Reads pass the raw attribute through
				// ConfigurationFactory.Environment.ParseConfigurationEntry, but the setter below
				// stores its string as given.
				return (StringValue)ConfigurationFactory.Environment.ParseConfigurationEntry(m_node.GetAttribute("value")) ;
			}
			set {
				if (m_node == null) {
					return ; 
				}
				m_node.SetAttribute("value", (string)value);
			}

		}
		public StringValue Key { 
			get {
				if (m_node == null) {
					return new StringValue(null) ;
				}
				// GetAttribute gives an empty string rather than null when the key attribute is
				// absent, as for settings made by AddValueSetting.
				return (StringValue)m_node.GetAttribute("key");
			}
		}

		public delegate StringValue AdjustmentHandler(StringValue sv) ;

		/// <summary>
		/// The handler receives the parsed value, and its result overwrites the raw attribute, so
		/// the unparsed form of the entry is gone after the call.
		/// </summary>
		public void AdjustValue(AdjustmentHandler handler) {
			if (m_node == null) return;
			StringValue value = this.Value;
			this.Value = handler.Invoke(value);
		}

		/// <summary>
		/// elt must be non-null, because the conversion reads its Value.
		/// </summary>
		public static implicit operator StringValue (ConfigurationSettingElement elt) {return elt.Value;}

		internal static ConfigurationSettingElement Add(ConfigurationXMLElement parent, string strKey) {
			return ConfigurationSettingElement._Add(parent, strKey, null);
		}

		internal static ConfigurationSettingElement Add(ConfigurationXMLElement parent, string strKey, string strValue) {
			return ConfigurationSettingElement._Add(parent, strKey, strValue);
		}

		internal static ConfigurationSettingElement AddValueSetting(ConfigurationXMLElement parent, string strValue) {
			return ConfigurationSettingElement._Add(parent, null, strValue);
		}

		/// <summary>
		/// The element is appended before its attributes are set, and a null or empty key or value
		/// leaves that attribute out: _Add(parent, "port", "80") gives &lt;setting key="port"
		/// value="80"/&gt;, while AddValueSetting gives a setting with only a value.
		/// </summary>
		private static ConfigurationSettingElement _Add(ConfigurationXMLElement parent, string strKey, string strValue) {
			XmlElement eltSetting = parent.Element.OwnerDocument.CreateElement("setting");
			parent.Element.AppendChild(eltSetting);
			if (!string.IsNullOrEmpty(strKey)) eltSetting.SetAttribute("key",strKey);
			if (!string.IsNullOrEmpty(strValue)) eltSetting.SetAttribute("value", strValue);
			return new ConfigurationSettingElement(eltSetting);
		}

	}
	#endregion
	#region ConfigurationListElement

	[Serializable()]
	public class ConfigurationListElement : ConfigurationXMLElement
	{

		internal ConfigurationListElement(XmlElement elt) : base(elt) {}

		public StringValue[] Values {
			get {
				return getValuesByXPath("./setting");
			}
		}

		public ConfigurationNode[] GetNodes(string strNodeName) {
			try {
				// A null or empty name selects every child element except settings, so a list with
				// two settings and one server child yields one node. No match, or any failure,
				// returns null rather than an empty array.
				string strXPath = "./" + (string.IsNullOrEmpty(strNodeName) ? "*[name()!='setting']" : strNodeName);
				XmlNodeList lst = getNodesByXPath(strXPath);
				if (lst.Count == 0) return null;

				ConfigurationNode[] nd = new ConfigurationNode[lst.Count];

				XmlNode current = null;
				for (int i=0; i<lst.Count; ++i) {
					current = lst[i];
					XmlElement elt = (XmlElement)current;
					nd[i] = new ConfigurationNode(elt);
				}
				return nd;
			}
			catch {
				return null;
			}
		}

		public ConfigurationNode FindNode(string strNodeName, string settingKey, string settingValue) {
			ConfigurationNode[] nodes = GetNodes(strNodeName);
			if (nodes == null) return null;
			foreach (ConfigurationNode node in nodes)
			{
				// String equality is ordinal, and the first matching node is returned.
				if ((string)node[settingKey] == settingValue) return node;
			}
			return null;
		}

		private StringValue[] getValuesByXPath(string strXPath) {
			if (m_node == null) {
				return null;
			}
			try { 
				XmlNodeList lstNodes = getNodesByXPath(strXPath);
				StringValue[] cfgResult = new StringValue[lstNodes.Count];
				XmlNode current = null ;
 
				for (int i=0; i<lstNodes.Count; ++i) {
					current = lstNodes[i];
					XmlElement elt = (XmlElement)current;
					// The implicit operator is used here, so each value comes back
					// environment-parsed.
					cfgResult[i] = (StringValue)new ConfigurationSettingElement(elt);
				}

				return cfgResult;
			}
			catch (Exception exception) {
				throw new ConfigurationException("Configuration Exception", exception);
			}
		}

		public void AddValue(string strValue) {
			ConfigurationSettingElement.AddValueSetting(this, strValue);
		}

		public void AddValues(string[] values) {
			foreach (string value in values) this.AddValue(value) ;
		}

		public ConfigurationNode AddNode(string strNodeName) {
			return ConfigurationNode.Add(this, strNodeName);
		}

		internal static ConfigurationListElement Add(ConfigurationNode parent, string strKey, string [] values) {
			XmlElement eltList = parent.Element.OwnerDocument.CreateElement("list");
			parent.Element.AppendChild(eltList);

			ConfigurationListElement listNode = new ConfigurationListElement(eltList);
			// The list is attached to the parent first, and each value then becomes a value-only
			// setting child.
			if (!string.IsNullOrEmpty(strKey)) eltList.SetAttribute("key",strKey);
			if (values != null) listNode.AddValues(values);
			return listNode;
		}

		public ConfigurationNode AddNode(ConfigurationNode configurationNode) {
		
			// The node's XML is re-read into this list's document, because an XmlNode from another
			// document cannot be appended directly. The returned node wraps a separate copy of the
			// whole list, not the appended child.
			StringReader sr = new StringReader(configurationNode.Element.OuterXml);
			XmlTextReader myXR = new XmlTextReader(sr); 
			m_node.AppendChild(this.m_node.OwnerDocument.ReadNode(myXR));

			return ConfigurationFactory.LoadConfigurationNode(this.m_node.OuterXml);


		}
	}

	#endregion 
}
