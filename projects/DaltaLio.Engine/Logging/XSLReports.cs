/*
 * Applies an XSLT stylesheet, read from an embedded resource named "XSL." plus the given name, to
 * an XML document. The first overload compiles the stylesheet on each call and writes the result
 * to the caller's stream; the second collects that output in memory and returns it decoded as
 * UTF-8.
 */
using System;
using System.IO;
using System.Data;
using EVRIVIK.Reflection;
using System.Xml;
using System.Xml.Xsl;

namespace DaltaLio.Engine.Logging
{
    public class XSLReports
    {
        public static void BuildReport(XmlDocument doc, string strXSLName, Stream outStream)
        {
            using (Stream xslStream = ResourceStream.ReadResourceStream(typeof(XSLReports), "XSL." + strXSLName))
            {
                using (XmlReader xslReader = XmlReader.Create(xslStream))
                {
                    XslCompiledTransform transform = new XslCompiledTransform();
                    transform.Load(xslReader);
                    transform.Transform(doc, null, outStream);
                }
            }
        }

        public static string BuildReport(XmlDocument doc, string strXSLName)
        {
            using (Stream stream = new MemoryStream())
            {
                BuildReport(doc, strXSLName, stream);
                // Writing leaves the stream positioned at its end, so it is rewound before its
                // full length is read back.
                stream.Seek(0, SeekOrigin.Begin);
                Byte[] buf = new Byte[stream.Length];
                stream.Read(buf, 0, buf.Length);
                return System.Text.Encoding.UTF8.GetString(buf);
            }
        }
    }
}
