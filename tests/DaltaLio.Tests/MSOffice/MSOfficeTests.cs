using System;
using System.Data;
using System.IO;
using System.Linq;
using DaltaLio.DL;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.MSOffice;
using DaltaLio.DL.MSOffice.DataAccess;
using DaltaLio.DL.XML;
using DaltaLio.Engine.Merge;
using DaltaLio.Support;
using DaltaLio.Tests.Engine;
using OfficeOpenXml;
using Xunit;
using static DaltaLio.Tests.DL.Connections;

namespace DaltaLio.Tests.MSOffice
{
    /// <summary>
    /// The MS Office providers as the program finds them in bin/: native Excel (ExcelDataReader)
    /// as a source for the engine, and the OLE DB Excel/Access providers, which need Jet/ACE.
    /// </summary>
    public class MSOfficeTests : IDisposable
    {
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly string m_Name = "Test " + Guid.NewGuid().ToString("N");

        public MSOfficeTests()
        {
            License.Current = new LicenseInfo { ProductID = "ACT", Mode = LicenseMode.Pro };
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
            DeleteSupportFiles("*" + m_Name.Split(' ')[1] + "*");
        }

        [Fact]
        public void UnattendedRun_NativeExcelIntoXml_WritesTheSheetsRows()
        {
            string xlsx = Path.Combine(m_Folder, "in.xlsx"), xml = Path.Combine(m_Folder, "out.xml");
            using (var pkg = new ExcelPackage(new FileInfo(xlsx)))
            {
                var sheet = pkg.Workbook.Worksheets.Add("People");
                sheet.Cells["A1"].Value = "Name"; sheet.Cells["B1"].Value = "Age";
                sheet.Cells["A2"].Value = "Anna"; sheet.Cells["B2"].Value = 30;
                sheet.Cells["A3"].Value = "Ben"; sheet.Cells["B3"].Value = 41.5;
                pkg.Save();
            }
            DAConnection source = Open<NativeExcelDataAccessProvider>(i => { var c = (NativeExcelConnectionInfo)i; c.FileName = xlsx; c.FirstRowAsHeader = true; });
            ProfileTests.SaveProfile(m_Name, source, Xml<XMLWriterDataAccessProvider>(xml));

            UnattendedExecution.Execute(m_Name, "");

            DAConnection result = Xml<XMLDataAccessProvider>(xml);
            DataTable dt = Read(result, result.OrderOfTables().Single().TableName);
            Assert.Equal(new[] { "Anna/30", "Ben/41.5" }, dt.Rows.Cast<DataRow>().Select(r => r["Name"] + "/" + r["Age"]).ToArray());
        }

        [Fact]
        public void ProviderLists_HoldNativeExcel_AndLeaveOutTheOleDbProviders()
        {
            DataProviderFactory factory = DataProviderFactory.Instance;
            Assert.Contains(factory.GetSourceProviders(), p => p is NativeExcelDataAccessProvider);
            Assert.DoesNotContain(factory.GetTargetProviders(), p => p is NativeExcelDataAccessProvider);

            // Jet/ACE is not registered on this machine, so each OLE DB provider's _CanRun is false.
            foreach (DataAccessProvider p in new DataAccessProvider[] { new MSAccessDataAccess2003Provider(), new MSAccessDataAccess2007Provider(),
                new MSExcelDataAccess2003Provider(), new MSExcelDataAccess2007Provider() })
            {
                Assert.False(p.CanRun);
                Assert.Null(factory.GetDataProvider(p.UniqueName));
            }

            if (Type.GetType("Mono.Runtime") == null) return;
            // An Access connection opened anyway fails before an OleDbConnection exists; one left
            // for the finaliser would end the process at the next collection.
            var access = new MSAccessDataAccess2007Provider();
            string conn = new MSAccessConnectionInfo(Path.Combine(m_Folder, "a.accdb"), "", "").ConnectionString;
            Assert.Throws<NotSupportedException>(() => access.GetConnection(conn).Open());
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
