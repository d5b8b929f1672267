using System;
using System.Data;
using System.IO;
using DaltaLio.DL;
using DaltaLio.DL.CSV.DataAccess;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.XML.DataAccess;
using DaltaLio.Support;
using Xunit;

namespace DaltaLio.Tests.DL
{
    /// <summary>
    /// Test helper: open connections of the providers that DataProviderFactory finds in bin/, their
    /// tables read, and the removal of what a test's saved profiles and runs leave in the support folders.
    /// </summary>
    public static class Connections
    {
        public static DAConnection Open<T>(Action<DAConnectionInfo> setup)
        {
            DataAccessProvider provider = DataProviderFactory.Instance.GetDataProvider(typeof(T).FullName);
            DAConnectionInfo info = provider.GetConnectionInfo();
            setup(info);
            DAConnection conn = provider.GetConnection(info.ConnectionString);
            Assert.True(conn.Open());
            return conn;
        }

        /// <summary>A CSV file with ';' and a header row, no encoding chosen (as the connection UI gives it back).</summary>
        public static DAConnection Csv<T>(string file)
        {
            return Open<T>(i => { var c = (CSVConnectionInfo)i; c.FileName = file; c.FirstRowAsHeader = true; c.Delimiter = ';'; c.EncodingSelection = ""; });
        }

        public static DAConnection Xml<T>(string file)
        {
            return Open<T>(i => ((XMLConnectionInfo)i).FileName = file);
        }

        /// <summary>The rows of the connection's table.</summary>
        public static DataTable Read(DAConnection conn, string table)
        {
            DataTable dt = conn.GetTableForData(table);
            conn.ReadTable(dt);
            return dt;
        }

        /// <summary>Deletes the files of the Profiles and Logs support folders whose names match the pattern.</summary>
        public static void DeleteSupportFiles(string pattern)
        {
            foreach (string folder in new[] { "Profiles", "Logs" })
                foreach (string file in Directory.GetFiles(Folders.GetSupportFolder(folder), pattern))
                    File.Delete(file);
        }
    }
}
