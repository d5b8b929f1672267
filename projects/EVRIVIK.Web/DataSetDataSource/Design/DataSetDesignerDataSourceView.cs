using System.Collections;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.Design;

namespace EVRIVIK.Web.DataSetDataSource.Design
{
    /// <summary>
    /// The view associated with the DataSetDataSourceDesigner. This
    /// view supplies design-time sample data and a schema for its data table.
    /// </summary>
    internal sealed class DataSetDesignerDataSourceView : DesignerDataSourceView
    {
        private DataTable m_DataTable = null;
        public DataSetDesignerDataSourceView(DataSetDataSourceDesigner owner, string dataTableName) : base(owner, dataTableName) { }
        /// <summary>
        /// The name is taken from the table before the table is stored, so dataTable must not be
        /// null.
        /// </summary>
        public DataSetDesignerDataSourceView(DataSetDataSourceDesigner owner, DataTable dataTable) : this(owner, dataTable.TableName) { m_DataTable = dataTable; }

        public override IEnumerable GetDesignTimeData(int minimumRows, out bool isSampleData)
        {
            // Without a table the designer's default sample data is used.
            if (m_DataTable == null) return base.GetDesignTimeData(minimumRows, out isSampleData);
            isSampleData = true;
            using (DataView view = new DataView(m_DataTable))
            {
                // Sample rows follow the table's column schema, not its real data; minimumRows
                // sets how many there are.
                return DesignTimeData.GetDesignTimeDataSource(DesignTimeData.CreateSampleDataTable(view, true), minimumRows);
            }
        }
        public override IDataSourceViewSchema Schema
        {
            get
            {
                if (m_DataTable == null) return null;
                // The schema is built from the DataTable instance and its columns.
                return new DataSetViewSchema(m_DataTable);
            }
        }
    }
}
