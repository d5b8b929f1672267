// Stand-in for the DevExpress control library (XtraRichEdit), written from the project's calls: RTF is read by RtfPipe.
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using RtfPipe;

namespace DevExpress.XtraRichEdit
{
	public class RichEditInvalidFormatExceptionEventArgs : EventArgs
	{
		public RichEditInvalidFormatExceptionEventArgs(Exception exception) { Exception = exception; }
		public Exception Exception { get; }
	}

	/// <summary>Loads a document from RTF and gives back its plain text.</summary>
	public class RichEditDocumentServer : IDisposable
	{
		string m_Rtf = "";

		public event EventHandler<RichEditInvalidFormatExceptionEventArgs> InvalidFormatException;

		/// <summary>The loaded document as XHTML, or null when the RTF could not be read.</summary>
		public XDocument Document { get; private set; }

		/// <summary>The document's text, one line per paragraph.</summary>
		public string Text { get; private set; } = "";

		public string RtfText
		{
			get { return m_Rtf; }
			set
			{
				m_Rtf = value ?? "";
				Document = null;
				Text = "";
				try
				{
					var doc = new XDocument();
					using (XmlWriter w = doc.CreateWriter())
						Rtf.ToHtml(new RtfSource(new StringReader(m_Rtf)), w, null);
					var sb = new StringBuilder();
					AppendText(doc.Root, sb);
					Document = doc;
					Text = sb.ToString().TrimEnd('\r', '\n');
				}
				catch (Exception ex)
				{
					InvalidFormatException?.Invoke(this, new RichEditInvalidFormatExceptionEventArgs(ex));
				}
			}
		}

		static void AppendText(XElement element, StringBuilder sb)
		{
			if (element == null) return;
			foreach (XNode node in element.Nodes())
			{
				if (node is XText) sb.Append(((XText)node).Value);
				else if (node is XElement)
				{
					var child = (XElement)node;
					string name = child.Name.LocalName;
					if (name == "br") { sb.Append(Environment.NewLine); continue; }
					AppendText(child, sb);
					if (name == "p" || name == "div" || name == "li" || name == "tr") sb.Append(Environment.NewLine);
				}
			}
		}

		public void Dispose() { }
	}
}
