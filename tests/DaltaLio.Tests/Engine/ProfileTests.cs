using System;
using System.Data;
using System.IO;
using System.Linq;
using DaltaLio.DL;
using DaltaLio.DL.CSV;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.XML;
using DaltaLio.Engine.Documents;
using DaltaLio.Engine.Logging;
using DaltaLio.Engine.Merge;
using DaltaLio.Engine.Rules;
using DaltaLio.Support;
using static DaltaLio.Tests.DL.Connections;
using Xunit;

namespace DaltaLio.Tests.Engine
{
    /// <summary>
    /// Profiles as the program keeps them (ProfileFactory, in the Profiles support folder) and the
    /// unattended run from a saved profile (UnattendedExecution), with the CSV and XML providers.
    /// </summary>
    public class ProfileTests : IDisposable
    {
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly string m_Name = "Test " + Guid.NewGuid().ToString("N");

        public ProfileTests()
        {
            License.Current = new LicenseInfo { ProductID = "ACT", Mode = LicenseMode.Pro };
        }

        public void Dispose()
        {
            License.Current = new LicenseInfo { ProductID = "ACT", Mode = LicenseMode.Pro };
            Directory.Delete(m_Folder, true);
            // The profiles and the run's logs and reports carry the profile's name.
            DeleteSupportFiles("*" + m_Name.Split(' ')[1] + "*");
        }

        /// <summary>Saves a profile moving every column of the source's table into the target, matched by name.</summary>
        internal static ProfileDocument SaveProfile(string name, DAConnection source, DAConnection target, string key = null)
        {
            target.ReadSchema(source);
            Definition definition = new Definition(target, source);
            string table = target.OrderOfTables().Single().TableName;
            TableMapping tm = definition.CreateTableMapping(table);
            tm.AssignSourceTable(source.OrderOfTables().Single().TableName);
            TableMapping.AutoMatch(tm, true);
            if (key != null)
                tm.AddKey(key);
            definition[table] = tm;

            ProfileDocument profile = new ProfileDocument(name);
            profile.Mappings = new MappingsDocument { Definition = definition };
            ProfileFactory.Instance.SaveProfile(profile);
            return profile;
        }

        private static string[] Rows(DAConnection conn)
        {
            DataTable dt = Read(conn, conn.OrderOfTables().Single().TableName);
            return dt.Rows.Cast<DataRow>().Select(r => r["Name"] + "/" + r["City"]).ToArray();
        }

        [Fact]
        public void UnattendedRun_CsvIntoXml_ThenXmlIntoCsv_WritesTheRows()
        {
            string csv = Path.Combine(m_Folder, "in.csv"), xml = Path.Combine(m_Folder, "out.xml"), csv2 = Path.Combine(m_Folder, "out.csv");
            File.WriteAllText(csv, "Name;City\nAnna;Oslo\nBen;Rome\n");
            SaveProfile(m_Name + " a", Csv<CSVDataAccessProvider>(csv), Xml<XMLWriterDataAccessProvider>(xml));

            UnattendedExecution.Execute(m_Name + " a", "");

            Assert.Equal(new[] { "Anna/Oslo", "Ben/Rome" }, Rows(Xml<XMLDataAccessProvider>(xml)));

            SaveProfile(m_Name + " b", Xml<XMLDataAccessProvider>(xml), Csv<CSVWriterDataAccessProvider>(csv2));

            UnattendedExecution.Execute(m_Name + " b", "Errors");

            Assert.Equal(new[] { "Anna/Oslo", "Ben/Rome" }, Rows(Csv<CSVDataAccessProvider>(csv2)));
            // The run log, the unattended log and the HTML report go to the Logs support folder.
            string[] logs = Directory.GetFiles(Folders.GetSupportFolder("Logs"), m_Name.Replace(' ', '_') + "_b_*");
            Assert.Contains(logs, f => f.EndsWith(".unattended.log.xml"));
            Assert.Contains(logs, f => f.EndsWith(".run.log.xml"));
            string report = File.ReadAllText(logs.Single(f => f.EndsWith(".htm")));
            Assert.Contains("Import Report", report);
            Assert.Matches("Added</th>\\s*<td>2</td>", report);
        }

        [Fact]
        public void Profile_SavedListedAndLoadedBack()
        {
            string csv = Path.Combine(m_Folder, "in.csv");
            File.WriteAllText(csv, "Name;City\nAnna;Oslo\n");
            SaveProfile(m_Name, Csv<CSVDataAccessProvider>(csv), Xml<XMLWriterDataAccessProvider>(Path.Combine(m_Folder, "out.xml")), "Name");

            Assert.Contains(ProfileFactory.Instance.GetProfileList().ProfileList.Rows.Cast<ProfileDataSet.ProfileListRow>(), r => r.Name == m_Name);

            LoadResult loaded = ProfileFactory.Instance.LoadProfile(m_Name);
            Assert.Equal(LoadErrorTypes.Success, loaded.ReturnType);
            TableMapping tm = loaded.Profile.Mappings.Definition.TableMappingCollection.Values.Single();
            Assert.Equal(new[] { "Name" }, tm.KeyFields.Keys.ToArray());
            Assert.Equal("City", tm["City"].SourceFieldName);
            Assert.Equal(typeof(XMLWriterDataAccessProvider), loaded.Profile.Mappings.Definition.Target.Provider.GetType());
            // The settings report that the results page shows.
            Assert.Matches("<td>City</td>\\s*<td>Source Table Column</td>", XSLReports.BuildReport(loaded.Profile.XML, "ProfileSettings.xsl"));
        }

        [Fact]
        public void Mappings_ReloadedOntoNewConnections_TargetTakesTheSourceTables()
        {
            string csv = Path.Combine(m_Folder, "in.csv");
            File.WriteAllText(csv, "Name;City\nAnna;Oslo\n");
            ProfileDocument profile = SaveProfile(m_Name, Csv<CSVDataAccessProvider>(csv), Xml<XMLWriterDataAccessProvider>(Path.Combine(m_Folder, "out.xml")));

            MappingsDocument mappings = new MappingsDocument();
            LoadResult loaded = mappings.Reload(profile.Mappings.XML, Xml<XMLWriterDataAccessProvider>(Path.Combine(m_Folder, "out2.xml")), Csv<CSVDataAccessProvider>(csv));

            Assert.Equal(LoadErrorTypes.Success, loaded.ReturnType);
            Assert.Equal("City", mappings.Definition.TableMappingCollection.Values.Single()["City"].SourceFieldName);
        }

        [Fact]
        public void Profile_StampedByAHigherLicenceMode_IsRefused()
        {
            string csv = Path.Combine(m_Folder, "in.csv");
            File.WriteAllText(csv, "Name;City\nAnna;Oslo\n");
            SaveProfile(m_Name, Csv<CSVDataAccessProvider>(csv), Xml<XMLWriterDataAccessProvider>(Path.Combine(m_Folder, "out.xml")));

            License.Current = new LicenseInfo { ProductID = "ACT", Mode = LicenseMode.Basic };
            LoadResult loaded = ProfileFactory.Instance.LoadProfile(m_Name);

            Assert.Equal(LoadErrorTypes.Error, loaded.ReturnType);
            Assert.Null(loaded.Profile.Mappings);
            Assert.Contains(loaded.ErrorReport, e => e.Contains("higher license"));
        }

        [Fact]
        public void Profile_SavedWithoutMappings_LoadsWithAWarningAndGivesNoMappings()
        {
            ProfileFactory.Instance.SaveProfile(new ProfileDocument(m_Name));

            LoadResult loaded = ProfileFactory.Instance.LoadProfile(m_Name);

            Assert.Equal(LoadErrorTypes.Warning, loaded.ReturnType);
            Assert.Null(loaded.Profile.Mappings);
            Assert.Null(ProfileFactory.Instance.LoadMappingsFromProfileDocument(m_Name));
        }
    }
}
