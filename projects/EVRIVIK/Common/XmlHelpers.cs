/*
 * Renders an XmlNode as tab-indented markup, either as a string or written over a file, and
 * escapes plain text for use as XML content. The one-argument and file overloads both go through
 * the two-argument renderer with the declaration omitted.
 */
#region using ...
using System.Xml;
using System.IO;
using System.Text;

#endregion

namespace EVRIVIK.Common
{
	public static class XmlHelpers
	{
		#region Public Procedures

		public static string IndentedOuterXml(this XmlNode node)
		{
			return IndentedOuterXml(node, true);
		}
		
		public static string IndentedOuterXml(this XmlNode node, bool bOmitXmlDeclaration)
		{
			StringBuilder sb = new StringBuilder();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.IndentChars = "\t";
			settings.NewLineChars = System.Environment.NewLine;
			// Replace rewrites line breaks inside node text to the platform newline set above.
			settings.NewLineHandling = NewLineHandling.Replace;
			settings.OmitXmlDeclaration = bOmitXmlDeclaration;
			XmlWriter xmlwriter = XmlWriter.Create(sb, settings);
			node.WriteTo(xmlwriter);
			// Closing flushes the writer into sb, so reading sb before this could miss buffered
			// output.
			xmlwriter.Close();
			return sb.ToString();
		}

		/// <summary>
		/// Writes the node's indented markup, without an XML declaration, over the named file.
		/// </summary>
		public static void IndentedOuterXml(this XmlNode node, string fileName)
		{
			File.WriteAllText(fileName, IndentedOuterXml(node, true));
		}

		public static string XmlTextEncode(string srcText)
		{
			using (System.IO.StringWriter sw = new System.IO.StringWriter())
			{
				using (XmlTextWriter xtr = new XmlTextWriter(sw))
				{
					// WriteString escapes markup characters, e.g. "a<b" becomes "a&lt;b".
					xtr.WriteString(srcText);
					return sw.ToString();
				}
			}
		}

		#endregion

	} // EOC
} // EON
