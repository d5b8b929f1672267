using System;
using System.Data;
using System.IO;
using System.Linq;
using DaltaLio.DL;
using DaltaLio.DL.ActWebAPI;
using DaltaLio.DL.ActWebAPI.DataAccess;
using DaltaLio.DL.AE;
using DaltaLio.DL.AE.DataAccess;
using DaltaLio.DL.CSV;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;
using DaltaLio.Engine.Documents;
using DaltaLio.Engine.Merge;
using DaltaLio.Engine.Rules;
using DaltaLio.Support;
using Xunit;
using static DaltaLio.Tests.DL.Connections;

namespace DaltaLio.Tests.Web
{
    /// <summary>
    /// The Act! Web API (017) and AE (018) providers against the stand-in CrmServer: unattended runs
    /// of saved profiles write CSV rows into them, and their readers read the rows back.
    /// </summary>
    public class WebProviderTests : IClassFixture<CrmServerFixture>, IDisposable
    {
        private readonly CrmServerFixture m_Server;
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        // One store per test: the server keeps a store per Act! database and per AE API key.
        private readonly string m_Store = Guid.NewGuid().ToString("N");

        public WebProviderTests(CrmServerFixture server)
        {
            m_Server = server;
            License.Current = new LicenseInfo { LicenseProductID = "ACT", Mode = LicenseMode.Pro, SubscriptionMode = true };
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
            // The profiles and the runs' logs and reports carry the store's name.
            DeleteSupportFiles("*" + m_Store + "*");
        }

        /// <summary>
        /// Saves a profile that moves the CSV's columns into the target's columns of the same names,
        /// with rows matched on the key column, and runs it unattended, as the launcher does.
        /// </summary>
        private void RunUnattended(string csv, DAConnection target, string table, string key)
        {
            string file = Path.Combine(m_Folder, Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(file, csv);
            DAConnection source = Csv<CSVDataAccessProvider>(file);

            target.ReadSchema(source);
            Definition definition = new Definition(target, source);
            TableMapping tm = definition.CreateTableMapping(table);
            DataTable sourceTable = source.OrderOfTables().Single();
            tm.AssignSourceTable(sourceTable.TableName);
            foreach (DataColumn dc in sourceTable.Columns)
                tm.CreateFieldMappingRule(dc.ColumnName, dc.ColumnName, Transformation.NoTransformation, MergeSource.SourceColumn);
            // Matched on a mapped column instead of the service's Id.
            tm.ResetKeys();
            tm.AddKey(key);
            definition[table] = tm;
            string name = "Web " + m_Store + " " + table;
            ProfileFactory.Instance.SaveProfile(new ProfileDocument(name) { Mappings = new MappingsDocument { Definition = definition } });

            UnattendedExecution.Execute(name, "");
        }

        private DAConnection OpenAW(DataAccessProvider provider)
        {
            var info = (AWConnectionInfo)provider.GetConnectionInfo();
            info.URL = m_Server.Url;
            info.Database = m_Store;
            info.User = "anna";
            info.Password = "secret";
            DAConnection conn = provider.GetConnection(info.ConnectionString);
            Assert.True(conn.Open());
            return conn;
        }

        private DAConnection OpenAE(DataAccessProvider provider)
        {
            var info = (AEConnectionInfo)provider.GetConnectionInfo();
            info.APIKey = m_Store;
            DAConnection conn = provider.GetConnection(info.ConnectionString);
            Assert.True(conn.Open());
            return conn;
        }

        /// <summary>The writer as the program finds it, by its name in bin/.</summary>
        private static DataAccessProvider Writer<T>()
        {
            return DataProviderFactory.Instance.GetDataProvider(typeof(T).FullName);
        }

        /// <summary>Adds the rows to the named table by column name, as mapped, and writes it.</summary>
        private static void Write(DAConnection conn, string table, DataTable rows)
        {
            DataTable dt = conn.GetTableForData(table);
            foreach (DataRow src in rows.Rows)
            {
                DataRow dr = dt.NewRow();
                foreach (DataColumn dc in rows.Columns)
                    dr[dc.ColumnName] = src[dc];
                dt.Rows.Add(dr);
            }
            conn.WriteTable(dt);
        }

        private static string[] Values(DataTable dt, params string[] columns)
        {
            return dt.Rows.Cast<DataRow>().Select(r => string.Join("/", columns.Select(c => r[c].ToString()))).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void ActWebAPI_UnattendedRunsFromCsv_ContactsAndLinkedHistoryReadBack()
        {
            RunUnattended("FirstName;LastName;BusinessAddress_City\nAnna;Berg;Oslo\nBen;Holm;Rome\n", OpenAW(Writer<AWDataWriter>()), "Contacts", "LastName");

            DataTable read;
            using (DAConnection reader = OpenAW(new AWDataReader()))
                read = Read(reader, "Contacts");
            Assert.Equal(new[] { "Anna/Berg/Oslo", "Ben/Holm/Rome" }, Values(read, "FirstName", "LastName", "BusinessAddress_City"));
            string annaId = (string)read.Select("FirstName = 'Anna'").Single()["Id"];

            // History links to a contact through REF_ContactId, and reads back with LIST_Contacts.
            RunUnattended("Regarding;StartTime;HistoryTypeId;REF_ContactId\nCalled;2024-03-01 10:00;1;" + annaId + "\n", OpenAW(Writer<AWDataWriter>()), "History", "Regarding");
            using (DAConnection reader = OpenAW(new AWDataReader()))
                Assert.Equal(new[] { "Called/" + annaId }, Values(Read(reader, "History"), "Regarding", "LIST_Contacts"));
        }

        [Fact]
        public void AE_UnattendedRunsFromCsv_ContactsAndOpenAndCompletedActivitiesReadBack()
        {
            RunUnattended("FirstName;LastName;EmailAddress\nAnna;Berg;anna@example.com\nBen;Holm;ben@example.com\n", OpenAE(Writer<AEDataWriter>()), "Contacts", "LastName");

            string benId;
            using (DAConnection reader = OpenAE(new AEDataReader()))
            {
                DataTable read = Read(reader, "Contacts");
                Assert.Equal(new[] { "Anna/Berg/anna@example.com", "Ben/Holm/ben@example.com" }, Values(read, "FirstName", "LastName", "EmailAddress"));
                benId = (string)read.Select("FirstName = 'Ben'").Single()["Id"];
            }

            RunUnattended("Regarding;StartTime;IsCompleted;REF_ContactId\nMeet;2024-03-01 10:00;false;" + benId + "\nCall;2024-02-01 09:00;true;" + benId + "\n", OpenAE(Writer<AEDataWriter>()), "Activities", "Regarding");
            using (DAConnection reader = OpenAE(new AEDataReader()))
            {
                Assert.Equal(new[] { "Meet/" + benId }, Values(Read(reader, "Open Activities"), "Regarding", "LIST_Contacts"));
                Assert.Equal(new[] { "Call/" + benId }, Values(Read(reader, "Completed Activities"), "Regarding", "LIST_Contacts"));
            }
        }

        // Contacts come 100 to a page; reading goes on while pages are full.
        [Fact]
        public void ActWebAPI_ContactsPastOnePage_AllReadBack()
        {
            DataTable contacts = new DataTable();
            contacts.Columns.Add("LastName");
            for (int i = 0; i < 150; i++)
                contacts.Rows.Add("N" + i.ToString("000"));
            using (DAConnection writer = OpenAW(new AWDataWriter()))
                Write(writer, "Contacts", contacts);

            using (DAConnection reader = OpenAW(new AWDataReader()))
                Assert.Equal(Values(contacts, "LastName"), Values(Read(reader, "Contacts"), "LastName"));
        }

        // Notes are read per contact: a contact without notes (a client error such as Not Found) is
        // passed over, a server error ends the read.
        [Fact]
        public void ActWebAPI_NotesRead_SkipsNotFound_FailsOnAServerError()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var listener = new System.Net.HttpListener())
            {
                listener.Prefixes.Add(url + "/");
                listener.Start();
                System.Threading.Tasks.Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        var ctx = listener.GetContext();
                        string path = ctx.Request.Url.AbsolutePath;
                        ctx.Response.StatusCode = path.EndsWith("/a/Notes") ? 404 : path.EndsWith("/b/Notes") ? 500 : 200;
                        byte[] body = System.Text.Encoding.UTF8.GetBytes(path.EndsWith("authorize") ? "tok" : "[{\"Id\":\"a\"},{\"Id\":\"b\"}]");
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                });
                using (var conn = new DaltaLio.DL.ActWebAPI.API.Connection(url, "anna", "secret", "Sales"))
                    Assert.Throws<System.Net.WebException>(() => DaltaLio.DL.ActWebAPI.API.NotesReaderCalls.Resolve().Select(conn));
            }
        }

        // A database without contacts has no notes to read.
        [Fact]
        public void ActWebAPI_NotesRead_WithoutContacts_ReadsNoRows()
        {
            using (DAConnection reader = OpenAW(new AWDataReader()))
                Assert.Empty(Read(reader, "Contact Notes").Rows);
        }

        // The wizard shows each provider's connection UI with the saved connection, and takes it back.
        [Fact]
        public void ConnectUIs_GiveBackTheConnectionTheyShow_AndReportAMissingField()
        {
            DataAccessProvider aw = new AWDataWriter(), ae = new AEDataWriter();
            var awInfo = (AWConnectionInfo)aw.GetConnectionInfo();
            awInfo.URL = m_Server.Url;
            awInfo.Database = "Sales";
            awInfo.User = "anna";
            awInfo.Password = "secret";
            var aeInfo = (AEConnectionInfo)ae.GetConnectionInfo();
            aeInfo.APIKey = "key";
            string error = null;

            using (DAConnectionUI ui = aw.GetConnectionUI())
            {
                ui.ConnectionString = awInfo.ConnectionString;
                var back = (AWConnectionInfo)ui.GetConnectionInfo();
                Assert.Equal(new[] { m_Server.Url, "Sales", "anna", "secret" }, new[] { back.URL, back.Database, back.User, back.Password });
                ui.Reset();
                Assert.False(ui.Validate(ref error));
                Assert.Equal("URL is missing.", error);
            }
            using (DAConnectionUI ui = ae.GetConnectionUI())
            {
                ui.ConnectionString = aeInfo.ConnectionString;
                Assert.Equal("key", ((AEConnectionInfo)ui.GetConnectionInfo()).APIKey);
                ui.Reset();
                Assert.False(ui.Validate(ref error));
                Assert.Equal("API Key is missing.", error);
            }
        }
    }
}
