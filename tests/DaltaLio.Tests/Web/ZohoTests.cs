using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using DaltaLio.DL;
using DaltaLio.DL.CSV;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.Zoho;
using DaltaLio.Engine.Documents;
using DaltaLio.Engine.Merge;
using DaltaLio.Engine.Rules;
using DaltaLio.Support;
using Xunit;
using static DaltaLio.Tests.DL.Connections;

namespace DaltaLio.Tests.Web
{
    /// <summary>
    /// The Zoho CRM reader and writer against the stand-in CrmServer. The providers are made here
    /// rather than taken from DataProviderFactory, whose instances keep the capabilities of the
    /// licence that was current when another test first asked for them.
    /// </summary>
    public class ZohoTests : IDisposable
    {
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly string m_Profile = "ZohoTest_" + Guid.NewGuid().ToString("N");
        private readonly LicenseInfo m_License = License.Current;

        public ZohoTests()
        {
            License.Current = new LicenseInfo { ProductID = "ACT", LicenseProductID = "ZOHO", Mode = LicenseMode.Pro };
        }

        public void Dispose()
        {
            License.Current = m_License;
            DeleteSupportFiles(m_Profile + "*");
            Directory.Delete(m_Folder, true);
        }

        private static void Add(DAConnection writer, string table, params object[][] rows)
        {
            DataTable dt = writer.GetTableForData(table);
            foreach (object[] row in rows)
            {
                DataRow dr = dt.NewRow();
                for (int i = 0; i < row.Length; i += 2)
                    dr[(string)row[i]] = row[i + 1];
                dt.Rows.Add(dr);
            }
            writer.WriteTable(dt);
        }

        [Fact]
        public void UnattendedProfile_CsvIntoContacts_UpdatesByKeyAddsTheRest_ReadBackWithAccountLookup()
        {
            using (var server = new ZohoServer())
            {
                DAConnection target = server.Open(new ZohoWriterDataAccessProvider());
                Add(target, "Accounts", new object[] { "Account_Name", "Acme" });
                Add(target, "Contacts", new object[] { "Last_Name", "Old", "Email", "ann@acme.example" });

                string file = Path.Combine(m_Folder, "contacts.csv");
                File.WriteAllText(file, "First;Last;Mail;Company\nAnn;Lee;ann@acme.example;Acme\nBen;Ode;ben@acme.example;Acme\n");
                DAConnection source = Csv<CSVDataAccessProvider>(file);

                Definition definition = new Definition(target, source);
                TableMapping tm = definition.CreateTableMapping("Contacts");
                tm.AssignSourceTable(source.OrderOfTables().Single().TableName);
                tm.AddKey("Email");
                tm.MatchFoundAction = FoundMergeAction.Update;
                tm.MatchNotFoundAction = NotFoundMergeAction.Add;
                foreach (var rule in new[] { "First_Name:First", "Last_Name:Last", "Email:Mail", "Account_Name:Company" })
                    tm.CreateFieldMappingRule(rule.Split(':')[0], rule.Split(':')[1], Transformation.NoTransformation, MergeSource.SourceColumn);
                definition["Contacts"] = tm;

                ProfileDocument profile = new ProfileDocument(m_Profile) { Mappings = new MappingsDocument { Definition = definition } };
                ProfileFactory.Instance.SaveProfile(profile);
                source.Close();
                target.Close();

                UnattendedExecution.Execute(m_Profile, "");

                DataTable contacts = Read(server.Open(new ZohoReaderDataAccessProvider()), "Contacts");
                Assert.Equal(new[] { "Ann Lee ann@acme.example Acme Administrator", "Ben Ode ben@acme.example Acme Administrator" },
                    contacts.Rows.Cast<DataRow>().Select(r => r["Full_Name"] + " " + r["Email"] + " " + r["Account_Name"] + " " + r["Owner"]).OrderBy(s => s));
            }
        }

        [Fact]
        public void ExpiredAccessToken_IsRefreshedBeforeTheNextCall()
        {
            using (var server = new ZohoServer(tokenSeconds: 1))
            {
                DAConnection writer = server.Open(new ZohoWriterDataAccessProvider());
                Thread.Sleep(1500);
                Add(writer, "Accounts", new object[] { "Account_Name", "Acme" });
                Thread.Sleep(1500);

                DataTable accounts = Read(server.Open(new ZohoReaderDataAccessProvider()), "Accounts");

                Assert.Equal("Acme", accounts.Rows.Cast<DataRow>().Single()["Account_Name"]);
            }
        }

        [Fact]
        public void Reading_PagesPastTheFirstPage_SkipAndPreviewAcrossThePageBoundary()
        {
            using (var server = new ZohoServer())
            {
                Add(server.Open(new ZohoWriterDataAccessProvider()), "Accounts",
                    Enumerable.Range(0, 450).Select(i => new object[] { "Account_Name", "A" + i.ToString("000") }).ToArray());
                DAConnection reader = server.Open(new ZohoReaderDataAccessProvider());

                Assert.Equal(450, Read(reader, "Accounts").Rows.Count);

                reader.SetReadingOptions(new DAConnection.ReadingOptions { RowsToSkip = 190, PreviewCount = 30 });
                Assert.Equal(Enumerable.Range(190, 30).Select(i => "A" + i.ToString("000")),
                    Read(reader, "Accounts").Rows.Cast<DataRow>().Select(r => (string)r["Account_Name"]));
            }
        }
    }
}
