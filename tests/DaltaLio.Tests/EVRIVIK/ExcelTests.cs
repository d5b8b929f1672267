using System;
using System.Data;
using System.IO;
using System.Linq;
using EVRIVIK.IO.Excel.EDR;
using EVRIVIK.IO.Excel.OLEDB;
using OfficeOpenXml;
using Xunit;

namespace DaltaLio.Tests.EVRIVIK
{
    public class ExcelTests : IDisposable
    {
        private readonly string m_File = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");

        public ExcelTests()
        {
            using (var pkg = new ExcelPackage(new FileInfo(m_File)))
            {
                var people = pkg.Workbook.Worksheets.Add("People");
                // Header: a name that a later empty header would take, an empty one, a repeat.
                people.Cells["A1"].Value = "Column2";
                people.Cells["C1"].Value = "Name";
                people.Cells["D1"].Value = "Name";
                people.Cells["A2"].Value = "a"; people.Cells["B2"].Value = 1; people.Cells["C2"].Value = "Ann"; people.Cells["D2"].Value = 30;
                people.Cells["A3"].Value = "b"; people.Cells["C3"].Value = "Bob"; people.Cells["D3"].Value = 41.5;

                var codes = pkg.Workbook.Worksheets.Add("Codes");
                codes.Cells["A1"].Value = "X1"; codes.Cells["B1"].Value = "Y1";
                codes.Cells["A2"].Value = "X2"; codes.Cells["B2"].Value = "Y2";
                pkg.Save();
            }
        }

        public void Dispose() { File.Delete(m_File); }

        // The native Excel provider's read: schema of every sheet, then each table loaded into
        // that schema from a fresh reader.
        [Fact]
        public void Workbook_schema_and_rows_read_as_the_native_provider_reads_them()
        {
            DataSet ds;
            using (var strm = File.OpenRead(m_File))
            using (var edr = Core.Open(strm))
            {
                ds = DataSetOperations.BuildSchema(edr, true);
                Assert.Equal(new[] { "People", "Codes" }, Core.Sheets(edr).ToArray());
            }
            Assert.Equal(new[] { "People", "Codes" }, new[] { ds.Tables[0].TableName, ds.Tables[1].TableName });
            DataTable dt = ds.Tables["People"];
            Assert.Equal(new[] { "Column2", "Column2_1", "Name", "Column4" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));

            using (var strm = File.OpenRead(m_File))
            using (var edr = Core.Open(strm))
            {
                DataSetOperations.LoadTable(edr, null, dt, null, true);
                // The reader is reset after a load, so another sheet can be read from it.
                DataSetOperations.LoadTable(edr, null, ds.Tables["Codes"], null, true);
            }
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(new object[] { "a", "1", "Ann", "30" }, dt.Rows[0].ItemArray);
            Assert.Equal(DBNull.Value, dt.Rows[1]["Column2_1"]);
            Assert.Equal("41.5", dt.Rows[1]["Column4"]);
            Assert.Equal(DataRowState.Unchanged, dt.Rows[1].RowState);
            Assert.Equal("X2", ds.Tables["Codes"].Rows[0]["X1"]);
        }

        // Without a header row the first row is data and the columns are named by position.
        [Fact]
        public void Sheet_without_header_keeps_first_row_as_data()
        {
            using (var strm = File.OpenRead(m_File))
            using (var edr = Core.Open(strm))
            {
                DataTable dt = DataSetOperations.LoadTable(edr, null, null, "Codes", false);
                Assert.Equal(new[] { "Column1", "Column2" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                Assert.Equal(new object[] { "X1", "Y1" }, dt.Rows[0].ItemArray);
                Assert.Equal(2, dt.Rows.Count);
            }
        }

        [Fact]
        public void Missing_or_blank_sheet_is_refused()
        {
            using (var strm = File.OpenRead(m_File))
            using (var edr = Core.Open(strm))
            {
                Assert.Throws<ArgumentException>(() => DataSetOperations.LoadTable(edr, null, null, "Nope", true));
                Assert.Throws<ArgumentException>(() => DataSetOperations.LoadTable(edr, null, null, "", true));
                // After the failed lookup the reader is back on the first sheet.
                Assert.Equal("People", edr.Name);
            }
        }

        // Mono has no OLE DB; the importer must fail without making a connection, whose finaliser
        // would end the process at the next collection.
        [Fact]
        public void OleDb_import_under_Mono_fails_without_leaving_a_connection()
        {
            if (Type.GetType("Mono.Runtime") == null) return;
            // The assistant is built by reflection, which wraps the refusal.
            var ex = Assert.ThrowsAny<Exception>(() => ExcelImportOLEDB.GetDataSet(m_File, true));
            Assert.IsType<NotSupportedException>(ex.GetBaseException());
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
