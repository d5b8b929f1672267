/*
 * Connects the provider to one XML file named in the connection string, read through NetFile so
 * that a local path or a web location can be the source. Each operation rebuilds an
 * XMLConnectionInfo from ConnectionInfo.ConnectionString to get FileName, and no state is kept
 * between calls, so _Close has nothing to release. Opening depends on the protocol: web sources
 * open only for a reading provider, FTP and undefined protocols fail, and any other path needs a
 * writing provider or an existing file.
 */
using System.Data;
using System.IO;
using EVRIVIK.Common;
using EVRIVIK.DataAccess;
using EVRIVIK.Net.Internet;
using DaltaLio.DL.DataAccess;

namespace DaltaLio.DL.XML.DataAccess
{
	public class XMLConnection : DAConnection
	{
		public XMLConnection(DAConnectionInfo daConnectionInfo)
			: base(daConnectionInfo)
		{
		}

		protected override bool _Open()
		{
			XMLConnectionInfo ci=new XMLConnectionInfo();
			ci.ConnectionString=ConnectionInfo.ConnectionString;

			NetFile rfile=new NetFile(ci.FileName);
			if (rfile.Protocol==NetFile.AccessProtocol.Web)
				return Provider.ProviderCapabilities.IsReader;
			else if (rfile.Protocol == NetFile.AccessProtocol.FTP
				|| rfile.Protocol == NetFile.AccessProtocol.Undefined)
				return false;

			return Provider.ProviderCapabilities.IsWriter || File.Exists(ci.FileName);	
		}

		protected override void _Close()
		{
		}

		protected override DataSet _ReadSchema()
		{
			XMLConnectionInfo ci=new XMLConnectionInfo();
			ci.ConnectionString=ConnectionInfo.ConnectionString;

			NetFile rfile=new NetFile(ci.FileName);
			Stream fs=rfile.GetStream();
			try
			{
				DataSet ds=new DataSet();
				// Only the schema is loaded into the new DataSet, with no rows.
				ds.ReadXmlSchema(fs);
				return ds;
			}
			finally
			{
				// The stream is closed in finally, so it is released even when ReadXmlSchema
				// throws.
				fs.Close();
			}
		}

        protected override void _ReadTable(DataTable dt, System.Collections.Generic.List<string> columns)
		{
			XMLConnectionInfo ci=new XMLConnectionInfo();
			ci.ConnectionString=ConnectionInfo.ConnectionString;
			// Rows are cleared first so that the read replaces the table's contents instead of
			// adding to them.
			dt.Rows.Clear();

			NetFile rfile=new NetFile(ci.FileName);

			Stream fs=rfile.GetStream();
			try
			{
				dt.ReadXml(fs);
			}
			finally
			{
				fs.Close();
			}
		}

        protected override void _WriteTable(DataTable dt, System.Collections.Generic.List<string> columns)
		{
			XMLConnectionInfo ci=new XMLConnectionInfo();
			ci.ConnectionString=ConnectionInfo.ConnectionString;

			// Unlike the reads, this step does not go through NetFile; the table's XML and the
			// file name go straight to XmlHelpers.
			XmlHelpers.IndentedOuterXml(DataSetAssistant.CreateDataTableXML(dt, ""), ci.FileName);
		}
	}
}
