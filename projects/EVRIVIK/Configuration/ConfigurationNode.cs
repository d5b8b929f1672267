/*
 * Wraps one XML element of a configuration document and reads or builds its contents. These are
 * groups reached by XPath, <setting key='...'> entries returned as StringValue, and <list> entries
 * returned as values or child nodes. Lookups go through getNodeByXPath on the wrapped element, and
 * missing items raise ConfigurationException; the Safe and bDoNotThrow variants turn that into an
 * empty or placeholder result. Keys, KeyEntries and PropertyBag gather every keyed child into a
 * Hashtable or a NameValueCollection, which the DataTable helpers reshape. The Add methods append
 * new elements to the same owner document.
 */
namespace EVRIVIK.Configuration
{
	using System;
	using System.Xml;
	using System.Data;
	using System.Collections;
	using System.Collections.Specialized;
	using EVRIVIK.Configuration;
	using EVRIVIK.Instrumentation;
	using EVRIVIK.Common;
	using EVRIVIK.Reflection;
	using ConverterObjectDst = System.Object;

	[Serializable]
	public class ConfigurationNode : ConfigurationXMLElement
	{
		public XmlElement Category
		{
			get { return m_node; }
		}
		internal ConfigurationNode(XmlElement eltNode)
			: base(eltNode)
		{
		}
		public bool GroupExists(string[] arrPath)
		{
			// Joins the segments into a relative path, e.g. {"a","b"} gives "./a/b"; an empty
			// array gives ".", which is this node itself.
			string strPath = ".";
			foreach ( string strName in arrPath )
			{
				strPath = strPath + "/" + strName;
			}
			return GroupExists(strPath);
		}
		public bool GroupExists(string strXPath)
		{
			return getNodeByXPath(strXPath) != null;
		}

		public ConfigurationNode GetGroup(string[] arrPath)
		{
			string strPath = ".";
			foreach ( string strName in arrPath )
			{
				strPath = strPath + "/" + strName;
			}
			return GetGroup(strPath);
		}
		public ConfigurationNode GetGroup(string strXPath)
		{
			try
			{
				XmlNode node = getNodeByXPath(strXPath); 
				if ( node == null )
				{
					throw new ConfigurationException("Group " + strXPath + " is missing.");
				}
				return new ConfigurationNode((XmlElement) node);
			}
			catch (Exception e)
			{
				// Any exception raised in the lookup, including the missing-group case above,
				// leaves as a ConfigurationException with the cause inside.
				throw new ConfigurationException("Configuration Exception.", e);
			}
		}
		public ConfigurationNode GetGroupSafe(string strXPath)
		{
			try
			{
				return GetGroup(strXPath);
			}
			catch (ConfigurationException)
			{
				// A missing group yields a fresh empty node parsed from '<EmptyNode/>' rather than
				// null; lookups on it then find nothing.
				return ConfigurationFactory.LoadConfigurationNode("<EmptyNode/>");
			}
		}
		// Settings
		public bool SettingExists(string key)
		{
			// Existence is tested by attempting the throwing lookup, and any exception counts as
			// absent.
			try
			{
				GetSetting(key);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public StringValue this[string key]
		{
			// The indexer never throws for a missing key; it returns whatever an element wrapping
			// null converts to.
			get { return GetSettingSafe(key); }
		}


		public StringValue GetSetting(string key)
		{
			return GetSetting(key, false);
		}
		public StringValue GetSetting(string key, bool bDoNotThrow)
		{
			return (StringValue) GetSettingElement(key, bDoNotThrow);
		}
		public StringValue GetSettingSafe(string key)
		{
			return GetSetting(key, true);
		}

		public ConfigurationSettingElement GetSettingElement(string key, bool bDoNotThrow)
		{
			try
			{
				return GetSettingElement(key);
			}
			catch (ConfigurationException e)
			{
				if ( bDoNotThrow )
				{
					// In no-throw mode the result is a placeholder element wrapping null rather
					// than null itself; AddSetting recognises it through IsValid.
					return new ConfigurationSettingElement(null);
				}
				else
				{
					throw e;
				}
			}
		}
		public ConfigurationSettingElement GetSettingElement(string key)
		{
			// Matches a direct child <setting> whose key attribute equals key; for example key
			// 'size' gives ./setting[@key='size'].
			return getValueByXPath("./setting[@key='" + key + "']");
		}
		public void AdjustSetting(string key, ConfigurationSettingElement.AdjustmentHandler handler)
		{
			ConfigurationSettingElement cse = GetSettingElement(key, true);
			// A missing key does not throw here, and AdjustValue is still called on the
			// placeholder the no-throw lookup returns.
			if ( cse != null ) cse.AdjustValue(handler);
		}

		// Lists
		public ConfigurationListElement GetListElement(string key, bool allowKeyAsElement = true)
		{
			// With allowKeyAsElement the XPath is a union that also accepts a child element named
			// after the key; for example key 'ids' gives "./list[@key='ids'] | ./ids".
			string strXPath = string.Format("./list[@key='{0}']" + (allowKeyAsElement ? " | ./{0}" : ""), key);
			XmlNode node = getNodeByXPath(strXPath);
			if ( node == null ) return null;
			return new ConfigurationListElement((XmlElement) node);
		}

		public bool ListExists(string key)
		{
			return GetListElement(key, true) != null;
		}
		/// <summary>
		/// Reads a list of values using the proper separator rules
		/// </summary>
		public StringValue[] GetList(string key)
		{
			// Only the <list key=...> form is accepted here, unlike ListExists and the node
			// overload, which also accept an element named after the key.
			ConfigurationListElement cle = GetListElement(key, false);
			if ( cle == null )
			{
				throw new ConfigurationException("List " + key + " not found.");
			}
			return cle.Values;
		}
		public ConfigurationNode[] GetList(string key, string strNodeName)
		{
			ConfigurationListElement cle = GetListElement(key);
			if ( cle == null )
			{
				throw new ConfigurationException("List " + key + " not found.");
			}
			return cle.GetNodes(strNodeName);
		}

		public ConfigurationNode FindListElement(string keyList, string strNodeName, string keySetting, string settingValue)
		{
			try
			{
				ConfigurationListElement cle = GetListElement(keyList);
				if ( cle == null )
				{
					return null;
				}
				return cle.FindNode(strNodeName, keySetting, settingValue);
			}
			catch
			{
				// Any failure, a missing list included, yields null instead of an exception.
				return null;
			}
		}
		// Utilitites
		public string[] Keys
		{
			get
			{
				if ( m_node == null )
				{
					Logic.Assert(false);
					return null;
				}
				// Collects the key attribute of every direct child element that has one, whatever
				// its element name, in document order.
				string strXPath = "./*[@key]";

				XmlNodeList nodes = m_node.SelectNodes(strXPath);
				if ( nodes.Count == 0 ) return new string[0];

				string[] ret = new string[nodes.Count];
				for ( int i = 0; i < nodes.Count; ++i )
				{
					XmlNode node = nodes [i];
					XmlElement elt = (XmlElement)node;
					ret [i] = elt.GetAttribute("key");
				}
				return ret;
			}
		}
		public Hashtable KeyEntries
		{
			get
			{
				Hashtable hash = new Hashtable();
				var keys = Keys;
				if ( keys == null ) return hash;
				foreach ( string key in keys )
				{
					// A key is tried as a setting first, then as a list. Child nodes are
					// preferred, and plain values are read only when GetList(key, null) returns
					// null. Two children with the same key make Hashtable.Add throw.
					if ( SettingExists(key) )
					{
						hash.Add(key, GetSetting(key));
					}
					else
					if ( ListExists(key) )
					{
						// see if it has a subnode after list node
						ConfigurationNode[] subset = null;
                        subset = GetList(key, null);
						if ( subset != null )
						{
							hash.Add(key, subset);
						}
						else // read as list of strings
						{
							StringValue[] list = GetList(key);
							hash.Add(key, list);
						}
					}
				}
				return hash;
			}
		}
		public NameValueCollection PropertyBag
		{
			get
			{
				NameValueCollection bag = new NameValueCollection();
				Hashtable hash = KeyEntries;
				foreach ( String key in hash.Keys )
				{
					Object obj = hash [key];
					// Only scalar entries reach the bag; list entries, stored as arrays, are
					// skipped.
					if ( obj is StringValue || obj is String )
					{
						bag.Add(key, (string) (ValueAssistant) new StringValue(obj));
					}
				}
				return bag;
			}
		}
		public DataTable GetListAsDataTable(string key)
		{
			StringValue[] values = GetList(key);
			if ( values == null ) return null;

			// Builds one 'Value' column with one row per list entry, in list order.
			DataTable dt = new DataTable();
			dt.Columns.Add("Value");
			foreach ( StringValue value in values )
			{
				DataRow row = dt.NewRow();
				row [0] = value.TextValue;
				dt.Rows.Add(row);
			}
			return dt;
		}
		public DataTable GetListAsDataTable(string keyList, string nodeName)
		{
			ConfigurationNode[] nodes = GetList(keyList, nodeName);
			if ( nodes == null ) return null;

			DataTable dt = new DataTable();
			dt.TableName = nodeName;
			foreach ( ConfigurationNode cn in nodes )
			{
				// The columns are the union of keys over all nodes, each added when it first
				// appears; a row holds DBNull in any column its node lacks.
				NameValueCollection col = cn.PropertyBag;
  
                foreach ( string key in col.AllKeys )
                {
                    if ( !dt.Columns.Contains(key) ) dt.Columns.Add(key);
                }
			    DataRow row = dt.NewRow();
                foreach ( string key in col.AllKeys )
                {
                  row [key] = col [key];
                }
			    dt.Rows.Add(row);
			}
			return dt;
		}
		private ConfigurationSettingElement getValueByXPath(string strXPath)
		{
			// Without a wrapped element the lookup returns null instead of throwing.
			if ( m_node == null )
			{
				return null;
			}
			try
			{
				XmlNode node = getNodeByXPath(strXPath);
				if ( node == null )
				{
					// Every failure, this not-found case included, leaves as a
					// ConfigurationException wrapping the cause; the bDoNotThrow overload of
					// GetSettingElement catches only that type.
					throw new ConfigurationException("Value for " + strXPath + " not found.");
				}
				XmlElement elt = (XmlElement) node;
				return new ConfigurationSettingElement(elt);
			}
			catch (Exception e)
			{
                throw new ConfigurationException("Configuration Exception", e);
			}
		}
		public void Serialize(ConverterObjectDst objDst, bool bFlatOnly)
		{
			EVRIVIK.Reflection.Serialize.ObjectFromNode(objDst, this, bFlatOnly);
		}
		// Building
		internal static ConfigurationNode Add(ConfigurationXMLElement parent, string strNodeName)
		{
			// A setting is treated as a leaf, so adding a child under one is refused.
			if ( parent is ConfigurationSettingElement )
			{
				throw new ConfigurationException("Invalid operation: cannot add node to a setting.");
			}
			// The new element is created in the parent's owner document and appended as its last
			// child; the returned node wraps that live element.
			XmlElement elt = parent.Element.OwnerDocument.CreateElement(strNodeName);
			parent.Element.AppendChild(elt);
			return new ConfigurationNode(elt);
		}
		public ConfigurationNode AddNode(string strNode)
		{
			return Add(this, strNode);
		}
		public ConfigurationNode AddNode(ConfigurationNode node)
		{
			// The element is appended as it is: AppendChild moves it if it already has a parent,
			// and throws if it was created by another document.
			Element.AppendChild(node.Element);
			return node;
		}
		public ConfigurationListElement AddList(string strKey)
		{
			// An existing list is returned unchanged, so values passed to the overload below are
			// not merged into it.
			ConfigurationListElement cle = GetListElement(strKey, true);
			if ( cle != null ) return cle;
			return ConfigurationListElement.Add(this, strKey, null);
		}
		public ConfigurationListElement AddList(string strKey, string[] values)
		{
			ConfigurationListElement cle = GetListElement(strKey, true);
			if ( cle != null ) return cle;
			return ConfigurationListElement.Add(this, strKey, values);
		}
		public ConfigurationSettingElement AddSetting(string strKey)
		{
			return AddSetting(strKey, "");
		}
		public ConfigurationSettingElement AddSetting(string strKey, string strValue)
		{
			ConfigurationSettingElement cse = GetSettingElement(strKey, true);
			// An existing setting is reused. Otherwise the invalid placeholder from the no-throw
			// lookup triggers a new setting element under this node. In both cases the value is
			// then overwritten.
			if ( cse == null || !cse.IsValid )
			{
				cse = ConfigurationSettingElement.Add((ConfigurationXMLElement) this, strKey);
			}
			cse.Value = (StringValue) strValue;
			return cse;
		}
	}
}
