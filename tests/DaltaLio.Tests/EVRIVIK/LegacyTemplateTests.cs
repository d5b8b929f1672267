using System.Data;
using EVRIVIK.IO.TemplateParser.Legacy;
using Xunit;

namespace DaltaLio.Tests.EVRIVIK
{
    public class LegacyTemplateTests
    {
        // A DataRow template: columns with a format and a default, and a repeater over the row's
        // child rows that numbers them with the SEQUENCE keyword.
        [Fact]
        public void Row_template_renders_columns_and_repeats_the_child_rows()
        {
            var ds = new DataSet();
            DataTable order = ds.Tables.Add("Order");
            order.Columns.Add("Name");
            order.Columns.Add("Total", typeof(decimal));
            order.Columns.Add("Note");
            DataTable line = ds.Tables.Add("Line");
            line.Columns.Add("OrderName");
            line.Columns.Add("Item");
            ds.Relations.Add(order.Columns["Name"], line.Columns["OrderName"]);
            DataRow dr = order.Rows.Add("A-1", 12.5m, null);
            order.Rows.Add("B-2", 1m, "x");
            line.Rows.Add("A-1", "pen");
            line.Rows.Add("A-1", "ink");
            line.Rows.Add("B-2", "cap");

            string template = "Order [@Name] [@row.Total{0.00}] [@row.Note<none>]\n"
                            + "<!--[@@Line]-->\n"
                            + "[@$SEQUENCE]. [@row.Item]\n"
                            + "<!--[/@@Line]-->\n"
                            + "end";

            string text = TemplateProcessor.Render(template, dr);

            Assert.Equal("Order A-1 12.50 none\n1. pen\n2. ink\nend", text);
        }

        // Each token on a line keeps its own format and default, whatever closer follows it.
        [Fact]
        public void Two_formatted_or_two_defaulted_columns_on_one_line_render_each()
        {
            var dt = new DataTable("T");
            dt.Columns.Add("A", typeof(decimal));
            dt.Columns.Add("B");
            DataRow dr = dt.Rows.Add(1.5m, null);

            Assert.Equal("[{\"a\": 1.50, \"b\": 1.5}]", TemplateProcessor.Render("[{\"a\": [@row.A{0.00}], \"b\": [@row.A{0.0}]}]", dr));
            Assert.Equal("n/a ->", TemplateProcessor.Render("[@row.B<n/a>] [@row.B<->>]", dr));
            // The newer engine reads the same sections.
            Assert.Equal("[{\"a\": 1.50, \"b\": 1.5}]", global::EVRIVIK.IO.TemplateParser.TemplateProcessor.Render("[{\"a\": [@this.A{0.00}], \"b\": [@this.A{0.0}]}]", new { A = 1.5m }));
        }
    }
}
