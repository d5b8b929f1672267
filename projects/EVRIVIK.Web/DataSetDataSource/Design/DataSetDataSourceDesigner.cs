using System.Data;
using System.Linq;
using System.Web.UI.Design;

namespace EVRIVIK.Web.DataSetDataSource.Design
{
    /// <summary>
    /// Designer of the DataSetDataSource: one view per table of its DataSet, with sample data
    /// shaped like the table.
    /// </summary>
    public class DataSetDataSourceDesigner : DataSourceDesigner
    {
        private DataSetDataSource DataSource { get { return (DataSetDataSource)Component; } }

        public override string[] GetViewNames() { return DataSource.DataSet.Tables.Cast<DataTable>().Select(t => t.TableName).ToArray(); }

        public override DesignerDataSourceView GetView(string viewName)
        {
            DataTable dt = DataSource.GetTable(viewName);
            return dt == null ? new DataSetDesignerDataSourceView(this, viewName) : new DataSetDesignerDataSourceView(this, dt);
        }
    }
}
