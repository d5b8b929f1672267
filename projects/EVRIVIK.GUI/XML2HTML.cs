/*
 * Turns XML into HTML text with XSLT, using either a stylesheet embedded in this assembly or one
 * passed as a string, and lets a WebBrowser show the result directly.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Reflection;

namespace EVRIVIK.GUI
{
	public static class XML2HTML
	{
    public static string Convert(string xml)
    {
      XmlDocument doc = new XmlDocument();
      // With no resolver, external references in the XML, such as DTDs, are not fetched during
      // loading.
      doc.XmlResolver = null;
      doc.LoadXml(xml);
      return Convert(doc);
    }
    /// <summary>
    /// NoInlining keeps GetExecutingAssembly returning this assembly, where the stylesheet resource
    /// lives.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string Convert(XmlDocument xml)
		{ 
			// The stylesheet is the embedded resource "EVRIVIK.GUI.XML2HTML.xsl". If it is
			// missing, the stream is null and loading throws.
			XmlReader xslReader = XmlReader.Create(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(XML2HTML).FullName + ".xsl"));
			XslCompiledTransform myXslTransform = new XslCompiledTransform(); 
			myXslTransform.Load(xslReader);
		 
			StringBuilder output = new StringBuilder(); 
			XmlWriter writer = XmlWriter.Create(output);
			myXslTransform.Transform(xml,writer);
			return output.ToString();
		}
    /// <summary>
    /// Any failure, from malformed XML to a faulty stylesheet, returns an empty string instead of
    /// throwing; the output follows the stylesheet's own output settings.
    /// </summary>
    public static string XsltConvert(string xml, string xsl)
    {
      try
      {
        StringWriter textWriter = new StringWriter();

        using (XmlReader xslReader = XmlReader.Create(new StringReader(xsl)))
        {
          using (XmlReader xmlReader = XmlReader.Create(new StringReader(xml)))
          {
            XslCompiledTransform myXslTransform = new XslCompiledTransform();
            myXslTransform.Load(xslReader);

            XmlWriter authorsWriter = XmlWriter.Create(textWriter, myXslTransform.OutputSettings);
            myXslTransform.Transform(xmlReader, authorsWriter);
          }
        }
        return textWriter.ToString();
      }
      catch
      {
        return string.Empty;
      }
    }

    public static void DocumentXml(this WebBrowser web, string xml)
    {
      // Extension method: the page shows the XML transformed through the embedded stylesheet.
      web.DocumentText = Convert(xml);
    }

    public static void DocumentXml(this WebBrowser web, XmlDocument xml)
    {
      web.DocumentText = Convert(xml);
    }


	}
}
