using System.Data;
using EVRIVIK.DataAccess;
using Xunit;

namespace DaltaLio.Tests.EVRIVIK
{
    public class DataAccessTests
    {
        // The MS Access reader copies each fetched row into the mapped table this way: only the
        // listed columns, and a DBNull in the source leaves the target value alone.
        [Fact]
        public void CopyRow_copies_listed_columns_and_skips_nulls()
        {
            var src = new DataTable("src");
            src.Columns.Add("Name"); src.Columns.Add("City"); src.Columns.Add("Phone");
            var srcRow = src.Rows.Add("Ann", "Oslo", null);

            var tgt = new DataTable("tgt");
            tgt.Columns.Add("Name"); tgt.Columns.Add("City"); tgt.Columns.Add("Phone");
            var tgtRow = tgt.NewRow();
            tgtRow["City"] = "kept"; tgtRow["Phone"] = "kept";

            DataSetAssistant.CopyRow(tgtRow, srcRow, new[] { "Name", "Phone" }, null, true, true, true);

            Assert.Equal("Ann", tgtRow["Name"]);
            Assert.Equal("kept", tgtRow["City"]);
            Assert.Equal("kept", tgtRow["Phone"]);
        }
    }
}
