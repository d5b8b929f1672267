using System;
using System.IO;
using System.Linq;
using DaltaLio.DL;
using DaltaLio.DL.ACT;
using DaltaLio.DL.CSV;
using DaltaLio.DL.CSV.DataAccess;
using DaltaLio.DL.DataAccess;
using DaltaLio.Engine.Documents;
using DaltaLio.Engine.Merge;
using DaltaLio.Engine.Rules;
using DaltaLio.Support;
using Xunit;

namespace DaltaLio.Tests.ACT
{
    /// <summary>
    /// Unattended runs of saved profiles: contacts from a CSV file into the ACT! stand-in, then
    /// out of it into another CSV file.
    /// </summary>
    public class ACTUnattendedTests : IDisposable
    {
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly string m_Profile = "ACTTest_" + Guid.NewGuid().ToString("N");
        private readonly LicenseInfo m_License = License.Current;

        public ACTUnattendedTests()
        {
            License.Current = new LicenseInfo { ProductID = "ACT", Mode = LicenseMode.Pro };
        }

        public void Dispose()
        {
            License.Current = m_License;
            foreach (string folder in new[] { "Profiles", "Logs" })
                foreach (string file in Directory.GetFiles(Folders.GetSupportFolder(folder), m_Profile + "*"))
                    File.Delete(file);
            Directory.Delete(m_Folder, true);
        }

        private static DAConnection Csv<T>(string file)
        {
            DataAccessProvider provider = DataProviderFactory.Instance.GetDataProvider(typeof(T).FullName);
            CSVConnectionInfo info = (CSVConnectionInfo)provider.GetConnectionInfo();
            info.FileName = file;
            info.FirstRowAsHeader = true;
            info.Delimiter = ';';
            return provider.GetConnection(info.ConnectionString);
        }

        private static DAConnection Act<T>(string database)
        {
            return ACTProviderTests.Connect(DataProviderFactory.Instance.GetDataProvider(typeof(T).FullName), database);
        }

        /// <summary>
        /// Saves a profile that adds every row of the source table of the same name (or the only
        /// one) to the target table, mapped column by column, and runs it.
        /// </summary>
        private void RunProfile(DAConnection target, DAConnection source, string targetTable, params string[] targetAndSource)
        {
            Assert.True(source.Open() && target.Open());
            target.ReadSchema(source);
            Definition definition = new Definition(target, source);
            TableMapping tm = definition.CreateTableMapping(targetTable);
            tm.AssignSourceTable((source.OrderOfTables().FirstOrDefault(t => t.TableName == targetTable) ?? source.OrderOfTables().Single()).TableName);
            tm.MatchNotFoundAction = NotFoundMergeAction.Add;
            for (int i = 0; i < targetAndSource.Length; i += 2)
                tm.CreateFieldMappingRule(targetAndSource[i], targetAndSource[i + 1], Transformation.NoTransformation, MergeSource.SourceColumn);
            definition[targetTable] = tm;
            ProfileDocument profile = new ProfileDocument(m_Profile);
            profile.Mappings = new MappingsDocument { Definition = definition };
            ProfileFactory.Instance.SaveProfile(profile);
            source.Close();
            target.Close();

            UnattendedExecution.Execute(m_Profile, "");
        }

        [Fact]
        public void Unattended_CsvIntoAct_ThenActIntoCsv()
        {
            string db = ACTProviderTests.NewDatabase(m_Folder);
            string input = Path.Combine(m_Folder, "in.csv"), output = Path.Combine(m_Folder, "out.csv");
            File.WriteAllText(input, "Name;Email\nAnn Lee;ann@example.com\nBen Ode;ben@example.com\n");

            RunProfile(Act<ACTWriterDataAccessProvider>(db), Csv<CSVDataAccessProvider>(input), "Contacts",
                "FULLNAME", "Name", "BUSINESS_EMAIL", "Email");
            RunProfile(Csv<CSVWriterDataAccessProvider>(output), Act<ACTReaderDataAccessProvider>(db), "Contacts",
                "FULLNAME", "FULLNAME", "BUSINESS_EMAIL", "BUSINESS_EMAIL");

            string[] lines = File.ReadAllLines(output);
            Assert.Equal(new[] { "FULLNAME;BUSINESS_EMAIL", "\"Ann Lee\";ann@example.com", "\"Ben Ode\";ben@example.com" }, lines);
        }
    }
}
