using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using EVRIVIK.IO;
using CSV = EVRIVIK.IO.CSV;
using Xunit;

namespace DaltaLio.Tests.EVRIVIK
{
    public class IOTests
    {
        [Fact]
        public void Text_saved_to_a_binary_file_reads_back_and_empty_text_leaves_an_empty_file()
        {
            string file = Path.GetTempFileName();
            try
            {
                TextIO.ToBinaryFile(file, "Zo\u00eb\u20ac", Encoding.Unicode);
                Assert.Equal(8, new FileInfo(file).Length);
                Assert.Equal("Zo\u00eb\u20ac", TextIO.FromBinaryFile(file, Encoding.Unicode));

                TextIO.ToBinaryFile(file, "", Encoding.Unicode);
                Assert.Equal(0, new FileInfo(file).Length);
                Assert.Equal("", TextIO.FromBinaryFile(file, Encoding.Unicode));
            }
            finally { File.Delete(file); }
        }

        // The CSV provider exports a table with a header and its delimiter, and reads it back
        // through ImportSchema and Fill.
        [Fact]
        public void Csv_export_and_import_round_trip_keeps_quoted_fields_with_the_delimiter()
        {
            var dt = new DataTable("People");
            dt.Columns.Add("Name");
            dt.Columns.Add("Note");
            dt.Columns.Add("Skipped");
            dt.Rows.Add("Smith; John", "said \"hi\"", "x");
            dt.Rows.Add("Ann", "", "y");
            string file = Path.GetTempFileName();
            try
            {
                CSV.DataSetOperations.Export(dt, file, Encoding.UTF8, true, ';', true, new List<string> { "Name", "Note" });
                Assert.StartsWith("Name;Note", File.ReadAllText(file).TrimStart('\ufeff'));

                DataTable read;
                using (Stream s = File.OpenRead(file))
                    read = CSV.DataSetOperations.ImportSchema(s, Encoding.UTF8, true, ';').Tables[0];
                Assert.Equal(new[] { "Name", "Note" }, read.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                read.Rows.Clear();
                using (Stream s = File.OpenRead(file))
                    CSV.DataSetOperations.Fill(s, Encoding.UTF8, true, ';', read, false);

                Assert.Equal(2, read.Rows.Count);
                Assert.Equal("Smith; John", read.Rows[0]["Name"]);
                Assert.Equal("said \"hi\"", read.Rows[0]["Note"]);
                Assert.Equal("Ann", read.Rows[1]["Name"]);
            }
            finally { File.Delete(file); }
        }

        // A reader that filled a supplied table reads the next file without a table into a new DataSet.
        [Fact]
        public void Csv_reader_that_filled_a_table_reads_the_next_file_into_a_new_DataSet()
        {
            var reader = new CSV.DataSetReader(Encoding.UTF8, ';', true);
            var dt = new DataTable("Given");
            reader.ReadFile(new MemoryStream(Encoding.UTF8.GetBytes("Name;City\nAnna;Oslo\n")), dt, true);

            DataSet ds = reader.ReadFile(new MemoryStream(Encoding.UTF8.GetBytes("Name;City\nBen;Rome\n")));

            Assert.NotNull(ds);
            Assert.Equal("Ben", ds.Tables[0].Rows.Cast<DataRow>().Single()["Name"]);
            Assert.Equal("Anna", dt.Rows.Cast<DataRow>().Single()["Name"]);
        }

        // A fixed-length file of header lines (H + 3-digit id) each followed by its detail lines.
        [Fact]
        public void Fixed_length_import_links_each_detail_row_to_its_header()
        {
            var eng = new global::EVRIVIK.IO.FixedLength.Import.Engine();
            eng.InitFromText(@"<records>
  <field name=""RowTypeDescriptor"" from=""1"" to=""1"" len=""1""><name>RowTypeDescriptor</name></field>
  <record type=""H"" table_name=""Headers"" length=""4""><field name=""HT"" from=""1"" to=""1"" len=""1""/><field name=""Id"" column=""HeaderId"" type=""System.Int32"" from=""2"" to=""4"" len=""3""/></record>
  <record type=""D"" length=""6"" parent_type=""H"" key_field_name=""Id""><field name=""DT"" from=""1"" to=""1"" len=""1""/><field name=""Val"" from=""2"" to=""6"" len=""5""/></record>
</records>");
            DataSet ds = eng.ReadDataSet(new StringReader("H001\nDaaaaa\nH002\nDbbbbb\n"));
            DataTable d = ds.Tables["D"];
            Assert.Equal(new object[] { 1, 2 }, d.Rows.Cast<DataRow>().Select(r => r["HeaderId"]));
        }

        [Fact]
        public void Timestamp_with_a_guid_keeps_the_timestamp()
        {
            Assert.StartsWith("b_stamp_.", PathEx.AppendTimestamp("b.txt", true, "'stamp'"));
        }

        // A DBF table with a double and a text column of no set length, which goes to the memo file.
        [Fact]
        public void Dbf_written_from_a_table_reads_back_the_fractions_and_the_memo_text()
        {
            var dt = new DataTable("T");
            dt.Columns.Add("Price", typeof(double));
            dt.Columns.Add("Note");
            dt.Rows.Add(12.25, "hello");
            string file = Path.GetTempFileName();
            try
            {
                global::EVRIVIK.IO.DBF.DBFAccess.Write(file, dt);
                DataRow read = global::EVRIVIK.IO.DBF.DBFAccess.Read(file).Rows[0];
                Assert.Equal(12.25, read["Price"]);
                Assert.Equal("hello", read["Note"]);
            }
            finally { File.Delete(file); File.Delete(Path.ChangeExtension(file, ".dbt")); }
        }

        public class Reply
        {
            public string Code { get; set; } = "c";
            public string Note { get; set; } = "n";
            public bool ShouldSerializeNote() { return false; }
        }

        [Fact]
        public void Json_keeps_a_member_out_when_its_ShouldSerialize_method_says_so()
        {
            string json = JSON.Serialize(new Reply());
            Assert.Contains("Code", json);
            Assert.DoesNotContain("Note", json);
        }

        // An interface record (16-byte header, 20-byte pipe records) with two endpoints.
        [Fact]
        public void Usb_interface_info_parses_an_interface_with_two_pipes()
        {
            byte[] data = new byte[56];
            BitConverter.GetBytes((ushort)56).CopyTo(data, 0);
            BitConverter.GetBytes(2u).CopyTo(data, 12);
            BitConverter.GetBytes((ushort)64).CopyTo(data, 16); data[18] = 0x81;
            BitConverter.GetBytes((ushort)64).CopyTo(data, 36); data[38] = 0x02;
            var info = (Evrivik.IO.Usb.InterfaceInfo)typeof(Evrivik.IO.Usb.InterfaceInfo)
                .GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(byte[]) }, null)
                .Invoke(new object[] { data });

            Assert.Equal(2u, info.PipeCount);
            Assert.Equal(0x81, info[0].EndpointAddress);
            Assert.Equal(0x02, info[1].EndpointAddress);
        }
    }
}
