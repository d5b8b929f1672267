using System;
using System.Data;
using System.IO;
using System.Linq;
using DaltaLio.DL;
using DaltaLio.DL.CSV;
using DaltaLio.DL.CSV.DataAccess;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;
using DaltaLio.DL.XML;
using DaltaLio.Support;
using Xunit;
using static DaltaLio.Tests.DL.Connections;

namespace DaltaLio.Tests.DL
{
    /// <summary>
    /// The CSV and XML providers as the program finds them: DataProviderFactory scans bin/ for
    /// provider DLLs, and data moves through the providers' own connections.
    /// </summary>
    public class ProviderTests : IDisposable
    {
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public ProviderTests()
        {
            // Providers decide their capabilities from the licence once, on first use.
            License.Current = new LicenseInfo { ProductID = "ACT", Mode = LicenseMode.Pro };
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        private static DataAccessProvider Provider<T>()
        {
            return DataProviderFactory.Instance.GetDataProvider(typeof(T).FullName);
        }

        /// <summary>Copies every table of the source into the target, as the engine's write step does.</summary>
        private static void Copy(DAConnection src, DAConnection tgt)
        {
            foreach (DataTable srcTable in src.OrderOfTables())
            {
                DataTable read = src.GetTableForData(srcTable.TableName);
                src.ReadTable(read);
                DataTable write = tgt.GetTableForData(srcTable.TableName);
                foreach (DataRow row in read.Rows)
                    write.Rows.Add(row.ItemArray);
                tgt.WriteTable(write);
            }
        }

        private static string[] Names(DataTable dt)
        {
            return dt.Rows.Cast<DataRow>().Select(r => r["Name"] + "/" + r["City"]).ToArray();
        }

        [Fact]
        public void Factory_FindsCsvAndXmlProvidersInBin_AndPairsReadersWithWriters()
        {
            DataProviderFactory factory = DataProviderFactory.Instance;

            Assert.Contains(factory.GetSourceProviders(), p => p is CSVDataAccessProvider && !(p is CSVWriterDataAccessProvider));
            Assert.Contains(factory.GetTargetProviders(), p => p is XMLWriterDataAccessProvider);
            Assert.IsType<CSVWriterDataAccessProvider>(factory.GetCorrespondingWriter(Provider<CSVDataAccessProvider>()));
            Assert.IsType<XMLDataAccessProvider>(factory.GetCorrespondingReader(Provider<XMLWriterDataAccessProvider>()));
        }

        [Fact]
        public void CsvFile_ReadThenWrittenAsXml_ReadsBackThroughXmlProvider()
        {
            string csv = Path.Combine(m_Folder, "people.csv"), xml = Path.Combine(m_Folder, "people.xml");
            File.WriteAllText(csv, "Name;City\nAnna;Oslo\nBen;\"Rome; Italy\"\n");

            using (DAConnection src = Csv<CSVDataAccessProvider>(csv))
            using (DAConnection tgt = Xml<XMLWriterDataAccessProvider>(xml))
            {
                Assert.NotNull(tgt.ReadSchema(src));
                Copy(src, tgt);
            }

            using (DAConnection back = Xml<XMLDataAccessProvider>(xml))
            {
                DataTable dt = Read(back, back.OrderOfTables().Single().TableName);
                Assert.Equal(new[] { "Anna/Oslo", "Ben/Rome; Italy" }, Names(dt));
            }
        }

        [Fact]
        public void XmlFile_WrittenAsCsv_ReadsBackThroughCsvProvider()
        {
            string xml = Path.Combine(m_Folder, "in.xml"), csv = Path.Combine(m_Folder, "out.csv");
            DataSet ds = new DataSet("People");
            DataTable people = ds.Tables.Add("People");
            people.Columns.Add("Name");
            people.Columns.Add("City");
            people.Rows.Add("Anna", "Oslo");
            people.Rows.Add("Ben", "Rome");
            ds.WriteXml(xml, XmlWriteMode.WriteSchema);

            using (DAConnection src = Xml<XMLDataAccessProvider>(xml))
            using (DAConnection tgt = Csv<CSVWriterDataAccessProvider>(csv))
            {
                tgt.ReadSchema(src);
                Copy(src, tgt);
            }

            using (DAConnection back = Csv<CSVDataAccessProvider>(csv))
            {
                DataTable dt = Read(back, back.OrderOfTables().Single().TableName);
                Assert.Equal(new[] { "Anna/Oslo", "Ben/Rome" }, Names(dt));
            }
        }
    
        /// <summary>
        /// The wizard's provider picker: a saved connection selects its provider, shows the
        /// provider's connection editor filled from it, and gives the same connection back.
        /// </summary>
        [Fact]
        public void ProviderPicker_InitFromConnection_ShowsEditorAndGivesConnectionBack()
        {
            string csv = Path.Combine(m_Folder, "people.csv");
            File.WriteAllText(csv, "Name;City\nAnna;Oslo\n");
            DataAccessInfo saved;
            using (DAConnection conn = Csv<CSVDataAccessProvider>(csv))
                saved = conn.DataAccessInfo;

            using (SelectProviderConnectionUI picker = new SelectProviderConnectionUI { CurrentProviderType = SelectProviderConnectionUI.ProviderType.IsReader })
            {
                picker.Init(saved);

                Assert.IsType<CSVDataAccessProvider>(picker.DAProvider);
                string error = "";
                Assert.True(picker.Validate(ref error), error);
                bool providerChanged, connectionChanged;
                Assert.False(picker.HasChanged(saved, out providerChanged, out connectionChanged));
                using (DAConnection conn = picker.GetConnection())
                    Assert.Equal(csv, ((CSVConnectionInfo)conn.ConnectionInfo).FileName);
            }
        }
    }
}
