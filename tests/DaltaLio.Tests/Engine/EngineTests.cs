using System;
using System.Data;
using System.IO;
using System.Linq;
using DaltaLio.DL.CSV;
using DaltaLio.DL.DataAccess;
using DaltaLio.Engine.Documents;
using DaltaLio.Engine.Logging;
using DaltaLio.Engine.Merge;
using DaltaLio.Engine.Rules;
using DaltaLio.Support;
using EVRIVIK.Progress;
using Xunit;
using static DaltaLio.Tests.DL.Connections;

namespace DaltaLio.Tests.Engine
{
    /// <summary>
    /// The merge engine's rules: a CSV source merged by EngineController/STEngine into the memory
    /// target (table Contacts: Id, Name required and 8 long, City, Row int).
    /// </summary>
    public class EngineTests : IDisposable
    {
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly string m_Store = Guid.NewGuid().ToString("N");

        public EngineTests()
        {
            License.Current = new LicenseInfo { ProductID = "ACT", Mode = LicenseMode.Pro };
        }

        public void Dispose()
        {
            MemoryProvider.Stores.Remove(m_Store);
            Directory.Delete(m_Folder, true);
        }

        /// <summary>Source CSV (';', header) mapped Id and Name by column, Id the key; update on match, add otherwise.</summary>
        private TableMapping Map(string csv, bool mapIdAndName = true)
        {
            string file = Path.Combine(m_Folder, "src.csv");
            File.WriteAllText(file, csv);
            DAConnection source = Csv<CSVDataAccessProvider>(file);
            DAConnection target = new MemoryProvider().GetConnection("<connection Store=\"" + m_Store + "\" />");
            Assert.True(target.Open());
            target.ReadSchema(source);

            Definition definition = new Definition(target, source);
            TableMapping tm = definition.CreateTableMapping("Contacts");
            tm.AssignSourceTable(source.OrderOfTables().Single().TableName);
            tm.AddKey("Id");
            tm.MatchFoundAction = FoundMergeAction.Update;
            tm.MatchNotFoundAction = NotFoundMergeAction.Add;
            if (mapIdAndName)
            {
                tm.CreateFieldMappingRule("Id", "Id", Transformation.NoTransformation, MergeSource.SourceColumn);
                tm.CreateFieldMappingRule("Name", "Name", Transformation.NoTransformation, MergeSource.SourceColumn);
            }
            definition["Contacts"] = tm;
            return tm;
        }

        private RunResult Run(TableMapping tm, RunType runType = RunType.FullRun, int previewRows = -1)
        {
            ProfileDocument profile = new ProfileDocument("Engine test");
            profile.Mappings = new MappingsDocument { Definition = tm.Definition };
            ExecutionReport report = new ExecutionReport(Path.Combine(m_Folder, "test.run.log.xml"));
            report.Start();
            try
            {
                using (EngineController engine = new EngineController())
                {
                    engine.Init(new MergeContext(runType, previewRows, 0, profile, RowProcessingLoggingContext.Level.Full));
                    engine.RunUnattended(report);
                    return engine.ExecutionResult;
                }
            }
            finally
            {
                report.Finish();
            }
        }

        private void Seed(params object[][] rows)
        {
            DataTable dt = MemoryProvider.NewTable();
            foreach (object[] row in rows)
                dt.Rows.Add(row);
            MemoryProvider.Stores[m_Store] = dt;
        }

        private string[] Stored(string column = "Name")
        {
            return MemoryProvider.Stores[m_Store].Rows.Cast<DataRow>().Select(r => r["Id"] + ":" + r[column]).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void MatchingKey_UpdatesTheTargetRow_NewKey_AddsOne()
        {
            Seed(new object[] { "1", "Old", "Oslo", 0 });
            TableMapping tm = Map("Id;Name\n1;New\n2;Ann\n");

            Assert.Equal(RunResultType.Success, Run(tm).Type);

            Assert.Equal(new[] { "1:New", "2:Ann" }, Stored());
            Assert.Equal("Oslo", MemoryProvider.Stores[m_Store].Select("Id='1'")[0]["City"]);
        }

        [Fact]
        public void DuplicateSourceKey_FirstRowWins_LaterOneDeduped()
        {
            TableMapping tm = Map("Id;Name\n1;First\n1;Second\n");

            Run(tm);

            Assert.Equal(new[] { "1:First" }, Stored());
        }

        [Fact]
        public void RequiredFieldLeftEmpty_RowIsNotAdded()
        {
            TableMapping tm = Map("Id;Name\n1;\n2;Ann\n");

            Run(tm);

            Assert.Equal(new[] { "2:Ann" }, Stored());
        }

        [Fact]
        public void RequiredFieldNotMapped_IsReported()
        {
            TableMapping tm = Map("Id;Name\n1;Ann\n", false);
            tm.CreateFieldMappingRule("Id", "Id", Transformation.NoTransformation, MergeSource.SourceColumn);

            Assert.False(tm.ValidateRequiredFields(out var unmapped));
            Assert.Equal(new[] { "Name" }, unmapped.ToArray());
        }

        [Fact]
        public void TextLongerThanFieldSize_IsTruncated()
        {
            TableMapping tm = Map("Id;Name\n1;Alexandrina\n");

            Run(tm);

            Assert.Equal(new[] { "1:Alexandr" }, Stored());
        }

        [Fact]
        public void RowKeyword_GivesEachRowItsPosition()
        {
            TableMapping tm = Map("Id;Name\n7;Ann\n8;Ben\n");
            tm.CreateFieldMappingRule("Row", "$ROW$", Transformation.NoTransformation, MergeSource.Constant);

            Run(tm);

            Assert.Equal(new[] { "7:1", "8:2" }, Stored("Row"));
        }

        [Fact]
        public void Transformation_OfTheTargetProvider_IsApplied()
        {
            TableMapping tm = Map("Id;Name;Town\n1;Ann;Oslo\n");
            tm.CreateFieldMappingRule("City", "Town", Transformation.ToUpperCase, MergeSource.SourceColumn);

            Run(tm);

            Assert.Equal(new[] { "1:OSLO" }, Stored("City"));
        }

        [Fact]
        public void PreviewTrialRun_WritesNothing()
        {
            Seed(new object[] { "1", "Old", null, 0 });
            TableMapping tm = Map("Id;Name\n1;New\n2;Ann\n");

            Assert.Equal(RunResultType.Success, Run(tm, RunType.PreviewTrialRun, 1).Type);

            Assert.Equal(new[] { "1:Old" }, Stored());
        }

        [Fact]
        public void AutoMatch_PairsDifferentlyNamedColumns()
        {
            TableMapping tm = Map("Cust_Id;Full Name;Town\n1;Ann;Oslo\n", false);

            TableMapping.AutoMatch(tm, true);

            Assert.Equal("Cust_Id", tm["Id"].SourceFieldName);
            Assert.Equal("Full Name", tm["Name"].SourceFieldName);
            Assert.False(tm.IsFieldMappingRuleDefined("City"));
        }
    }
}
