/*
 * Connects to the single delimited file named in the connection info. Each schema read or table
 * fill opens a fresh stream, and each export writes straight to the file path. Open decides
 * whether the file is usable from the provider's capabilities: a web file only when reading, an
 * unclassifiable path never, and a local path always for a writer but only if it already exists
 * for a reader. Close has nothing to release, because no stream outlives a single call.
 */
using System.Collections.Generic;
using System.Text;
using System.Data;

using EVRIVIK.IO;
using EVRIVIK.Net.Internet;

using DaltaLio.DL.DataAccess;

namespace DaltaLio.DL.CSV.DataAccess
{
	public class CSVConnection : DAConnection
	{
		public CSVConnection(DAConnectionInfo daConnectionInfo)
            : base(daConnectionInfo)
		{
		}

		protected override bool _Open()
		{
			CSVConnectionInfo csvConInfo = (CSVConnectionInfo)ConnectionInfo;

            NetFile csvFile = new NetFile(csvConInfo.FileName);

            if (csvFile.Protocol == NetFile.AccessProtocol.Web)
            {
                // A web file can be read but not written, so only a reading provider accepts it.
                return Provider.ProviderCapabilities.IsReader;
            }

            // Paths that cannot be classified are refused outright.
            if (csvFile.Protocol == NetFile.AccessProtocol.Undefined)
            {
                return false;
            }

            // A writer may create the file, so the file only has to exist when reading.
            return Provider.ProviderCapabilities.IsWriter ? true : System.IO.File.Exists(csvConInfo.FileName);
		}

		protected override void _Close()
		{
		}

        protected override DataSet _ReadSchema()
        {
            CSVConnectionInfo csvConInfo = (CSVConnectionInfo)ConnectionInfo;

            using(System.IO.Stream s = new NetFile(csvConInfo.FileName).GetStream())
            {
                return EVRIVIK.IO.CSV.DataSetOperations.ImportSchema(s, csvConInfo.Encoding, csvConInfo.FirstRowAsHeader, csvConInfo.Delimiter);
            }
        }

        protected override void _ReadTable(DataTable dt, List<string> columns)
        {
            CSVConnectionInfo csvConInfo = (CSVConnectionInfo)ConnectionInfo;

            dt.Rows.Clear(); //empty out dt first

            using (System.IO.Stream s = new NetFile(csvConInfo.FileName).GetStream())
            {
                // Every read reopens the file from its start, so repeated calls return the same
                // rows instead of continuing from where the last call stopped.
                EVRIVIK.IO.CSV.DataSetOperations.Fill(s, csvConInfo.Encoding, csvConInfo.FirstRowAsHeader, csvConInfo.Delimiter, dt, false/*append*/);
            }
        }

        protected override void _WriteTable(DataTable dt, List<string> columns)
        {
            CSVConnectionInfo csvConInfo = (CSVConnectionInfo)ConnectionInfo;

            // Export writes by file path instead of going through NetFile, and unlike the read
            // path it passes the columns list on.
            EVRIVIK.IO.CSV.DataSetOperations.Export(dt, csvConInfo.FileName, csvConInfo.Encoding, csvConInfo.FirstRowAsHeader, csvConInfo.Delimiter, true, columns);
        }
	}
}
