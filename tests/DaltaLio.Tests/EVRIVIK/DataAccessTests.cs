using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EVRIVIK.DataAccess;
using Evrivik.Data.SqliteClient;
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

        [Fact]
        public void TransferDataTable_moves_a_parent_of_two_relations()
        {
            var ds = new DataSet();
            var parent = ds.Tables.Add("Company"); parent.Columns.Add("Id", typeof(int));
            var contacts = ds.Tables.Add("Contact"); contacts.Columns.Add("CompanyId", typeof(int));
            var notes = ds.Tables.Add("Note"); notes.Columns.Add("CompanyId", typeof(int));
            ds.Relations.Add("Contacts", parent.Columns["Id"], contacts.Columns["CompanyId"]);
            ds.Relations.Add("Notes", parent.Columns["Id"], notes.Columns["CompanyId"]);

            var target = DataSetAssistant.TransferDataTable(parent, null);

            Assert.Same(target, parent.DataSet);
            Assert.False(ds.Tables.Contains("Company"));
        }

        class Person { public string Name = "Ann"; public int? Age { get; set; } }

        [Fact]
        public void ConvertObjectToDataRow_takes_nullable_members()
        {
            var row = DataSetAssistant.ConvertObjectToDataRow(new Person { Age = 41 });
            var empty = DataSetAssistant.ConvertObjectToDataRow(new Person(), row.Table.DataSet);

            Assert.Equal(41, row["Age"]);
            Assert.True(empty.IsNull("Age"));
        }

        [Fact]
        public void FullOuter_join_is_written_as_full_outer_join()
        {
            var from = new FromBuilder();
            var on = new FromBuilder.OnClauseBuilder();
            on.AddJoin("a", "Id", "b", "Id");
            from.AddTable("B", "b", FromBuilder.JoinType.FullOuter, on);

            Assert.Contains(" FULL OUTER JOIN B AS b ", from.QuerySection);
        }

        // With a request limit, every pool clear must give back the slot it takes, or the next
        // connection waits for ever.
        [Fact]
        public void ClearPool_gives_back_its_connection_slot()
        {
            using (var prov = new SqlConnectionProvider("Data Source=nohost;Initial Catalog=db;Integrated Security=true"))
            {
                prov.ConnectionRequestsLimit = 1;
                prov.ClearPool();
                var next = Task.Run(() => prov.CreateConnection(false));

                Assert.True(next.Wait(5000));
                next.Result.Dispose();
                prov.ReleaseConnection();
            }
        }

        // Text, names and declared types that the reader returns belong to the statement; the
        // runtime must not free them.
        [Fact]
        public void SqliteDataReader_reads_text_columns_by_name_and_index()
        {
            string file = Path.GetTempFileName();
            var con = new SqliteConnection(file);
            con.Open();
            new SqliteCommand("create table t (name text)", con).ExecuteNonQuery();
            new SqliteCommand("insert into t values ('Ann')", con).ExecuteNonQuery();
            IDataReader reader = new SqliteCommand("select name from t", con).ExecuteReader();

            Assert.True(reader.Read());
            Assert.Equal("name", reader.GetName(0));
            Assert.Equal("Ann", reader.GetString(0));
            Assert.Equal("Ann", reader["name"]);
            reader.Close();
            con.Close();
            File.Delete(file);
        }

        // Disposing a connection closes its database, which ends its lock; a real column reads
        // back as a double; a failed query throws instead of reading as no rows.
        [Fact]
        public void SqliteConnection_dispose_closes_the_database_and_reals_read_as_double()
        {
            string file = Path.GetTempFileName();
            using (var con = new SqliteConnection(file))
            {
                con.Open();
                new SqliteCommand("create table t (v real)", con).ExecuteNonQuery();
                new SqliteCommand("begin exclusive", con).ExecuteNonQuery();
                new SqliteCommand("insert into t values (0.1)", con).ExecuteNonQuery();
                IDataReader reader = new SqliteCommand("select v from t", con).ExecuteReader();
                Assert.True(reader.Read());
                Assert.Equal(0.1, reader.GetValue(0));
                reader.Close();
                Assert.Throws<SqliteException>(() => new SqliteCommand("select v from none", con).ExecuteReader().Read());
            }
            var other = new SqliteConnection(file);
            other.Open();
            new SqliteCommand("insert into t values (0.2)", other).ExecuteNonQuery();
            other.Close();
            File.Delete(file);
        }

        // The table-valued list is declared unique and ascending; under the server's default
        // case-insensitive collation "a" and "A" are one value.
        [Fact]
        public void String_list_parameter_is_unique_and_sorted_ignoring_case()
        {
            var list = new List<string> { "b", "a", "A" };

            Assert.Equal(new[] { "a", "b" }, ListParameters.FromList(list, "Code").Select(r => r.GetString(0)));
            Assert.Equal(new[] { "a", "b" }, ListParametersTVP.FromList(list, "Code").Select(r => r.GetString(0)));
        }
    }
}
