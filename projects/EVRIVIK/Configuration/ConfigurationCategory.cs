/*
 * Node for a category element; RedirectToFile gives its 'file' attribute, or an empty string when
 * that attribute is absent.
 */
namespace EVRIVIK.Configuration
{
	using System;
	using System.Xml;

	[Serializable]
	public class ConfigurationCategory : ConfigurationNode
	{
		internal ConfigurationCategory(XmlElement eltCategory)
			: base(eltCategory)
		{
		}
		public string RedirectToFile
		{
			get
			{
				if ( Element.HasAttribute("file") )
					return Element.GetAttribute("file");
				else
					return "";
			}
		}
	}
}
