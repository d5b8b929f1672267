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
    }
}
