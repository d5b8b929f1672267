using System;
using System.Data;
using System.IO;
using System.Linq;
using DaltaLio.DL;
using DaltaLio.DL.ACT;
using DaltaLio.DL.ACT.DataAccess;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;
using DaltaLio.Support;
using Xunit;

namespace DaltaLio.Tests.ACT
{
    /// <summary>
    /// The ACT! provider over the ACT! stand-in: a database file (.pad) with one user, admin/pw.
    /// </summary>
    public class ACTProviderTests : IDisposable
    {
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly LicenseInfo m_License = License.Current;

        public void Dispose()
        {
            License.Current = m_License;
            Directory.Delete(m_Folder, true);
        }

        internal static string NewDatabase(string folder, string schema = "0.0")
        {
            string path = Path.Combine(folder, "contacts.pad");
            File.WriteAllText(path, "<actdb schema=\"" + schema + "\"><record table=\"TBL_USER\" id=\"" + Guid.NewGuid() +
                "\" LOGON=\"admin\" PASSWORD=\"pw\" STATUS=\"0\"/></actdb>");
            return path;
        }

        internal static DAConnection Connect(DataAccessProvider provider, string database)
        {
            ActConnectionInfo info = (ActConnectionInfo)provider.GetConnectionInfo();
            info.Database = database;
            info.UserId = "admin";
            info.Password = "pw";
            return provider.GetConnection(info);
        }

        /// <summary>
        /// A trial reads and writes whatever the product; a Basic licence for another product than
        /// ACT neither reads nor writes (it needs Pro).
        /// </summary>
        [Fact]
        public void Capabilities_FollowLicenceModeAndProduct()
        {
            License.Current = new LicenseInfo { Mode = LicenseMode.Trial, LicenseProductID = "ZOHO" };
            Assert.True(new ACTReaderDataAccessProvider().ProviderCapabilities.IsReader);
            Assert.False(new ACTReaderDataAccessProvider().ProviderCapabilities.IsWriter);
            Assert.True(new ACTWriterDataAccessProvider().ProviderCapabilities.IsWriter);
            Assert.False(new ACTWriterDataAccessProvider().ProviderCapabilities.IsReader);

            License.Current = new LicenseInfo { Mode = LicenseMode.Basic, LicenseProductID = "ZOHO" };
            Assert.False(new ACTReaderDataAccessProvider().ProviderCapabilities.IsReader);
            Assert.False(new ACTWriterDataAccessProvider().ProviderCapabilities.IsWriter);
        }

        /// <summary>
        /// A contact written with a group membership, and a note written with its contact, are
        /// read back with those links.
        /// </summary>
        [Fact]
        public void Write_ContactWithGroupAndNote_ReadBackLinked()
        {
            License.Current = new LicenseInfo { Mode = LicenseMode.Standard, LicenseProductID = "ACT" };
            string db = NewDatabase(m_Folder);

            using (DAConnection writer = Connect(new ACTWriterDataAccessProvider(), db))
            {
                Assert.True(writer.Open());
                writer.ReadSchema();
                DataTable groups = writer.GetTableForData("Groups");
                DataRow group = groups.NewRow();
                group["NAME"] = "Customers";
                groups.Rows.Add(group);
                writer.WriteTable(groups);

                DataTable contacts = writer.GetTableForData("Contacts");
                DataRow contact = contacts.NewRow();
                contact["FIRSTNAME"] = "Ann";
                contact["LASTNAME"] = "Lee";
                contact["RECORD_GROUP"] = "Customers";
                contacts.Rows.Add(contact);
                writer.WriteTable(contacts);

                DataTable notes = writer.GetTableForData("Notes");
                DataRow note = notes.NewRow();
                note["NOTE_TEXT"] = "Called about the order";
                note["RECORD_CONTACT_NAME"] = "Ann Lee";
                notes.Rows.Add(note);
                writer.WriteTable(notes);
            }

            using (DAConnection reader = Connect(new ACTReaderDataAccessProvider(), db))
            {
                Assert.True(reader.Open());
                reader.ReadSchema();
                DataTable contacts = reader.GetTableForData("Contacts");
                reader.ReadTable(contacts);
                DataRow contact = Assert.Single(contacts.Rows.Cast<DataRow>(), r => (string)r["FULLNAME"] == "Ann Lee");
                Assert.Equal("Customers", contact["__GROUPS__"]);

                DataTable notes = reader.GetTableForData("Notes");
                reader.ReadTable(notes);
                DataRow note = Assert.Single(notes.Rows.Cast<DataRow>());
                Assert.Equal("Called about the order", note["NOTE_TEXT"]);
                Assert.Equal("Ann Lee", note["RECORD_CONTACT_NAME"]);
            }
        }

        /// <summary>
        /// A database whose schema is newer than the program is refused, unless the licence is a
        /// subscription.
        /// </summary>
        [Fact]
        public void Open_NewerSchema_RefusedUnlessSubscription()
        {
            string db = NewDatabase(m_Folder, "99.0");

            License.Current = new LicenseInfo { Mode = LicenseMode.Standard, LicenseProductID = "ACT" };
            using (DAConnection conn = Connect(new ACTReaderDataAccessProvider(), db))
                Assert.Contains("Error 254", Assert.Throws<ApplicationException>(() => conn.Open()).Message);

            License.Current = new LicenseInfo { Mode = LicenseMode.Standard, LicenseProductID = "ACT", SubscriptionMode = true };
            using (DAConnection conn = Connect(new ACTReaderDataAccessProvider(), db))
                Assert.True(conn.Open());
        }
    

        /// <summary>
        /// The connection UI starts on the database that ACT! opened last, and hands back the
        /// database, user, password and group that it was given.
        /// </summary>
        [Fact]
        public void ConnectionUI_DefaultsToLastDatabase_AndRoundTrips()
        {
            License.Current = new LicenseInfo { Mode = LicenseMode.Standard, LicenseProductID = "ACT" };
            string db = NewDatabase(m_Folder);
            ACTReaderDataAccessProvider provider = new ACTReaderDataAccessProvider();
            using (DAConnection conn = Connect(provider, db))
                Assert.True(conn.Open());

            using (DAConnectionUI ui = provider.GetConnectionUI())
            {
                ui.ApplyDefaults();
                Assert.Equal(Path.GetFullPath(db), ((ActConnectionInfo)ui.GetConnectionInfo()).Database);

                ActConnectionInfo info = (ActConnectionInfo)Connect(provider, "other.pad").ConnectionInfo;
                info.Group = "Customers";
                ui.ConnectionString = info.ConnectionString;
                ActConnectionInfo back = (ActConnectionInfo)provider.GetConnectionInfo(ui.ConnectionString);
                Assert.Equal(new[] { "other.pad", "admin", "pw", "Customers" }, new[] { back.Database, back.UserId, back.Password, back.Group });
            }
        }
    }
}
