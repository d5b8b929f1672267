using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Linq;
using System.Web.Compilation;
using System.Web.UI;

namespace EVRIVIK.Web.DataSetDataSource
{
    /// <summary>
    /// Data source over a DataSet of the type DataSetType names; each table is a view, and the
    /// default view is the table DataTableName names.
    /// </summary>
    [Designer(typeof(Design.DataSetDataSourceDesigner))]
    public class DataSetDataSource : DataSourceControl
    {
        private DataSet m_DataSet;

        public DataSetType DataSetType { get; set; }

        public DataTableName DataTableName { get; set; }

        /// <summary>
        /// The data; unless set, a new empty DataSet of DataSetType (a plain DataSet without one).
        /// At design time the type is resolved through the designer's type resolution service.
        /// </summary>
        [Browsable(false)]
        public DataSet DataSet
        {
            get
            {
                if (m_DataSet == null)
                {
                    if (DataSetType == null || DataSetType.Name.Length == 0) return m_DataSet = new DataSet();
                    ITypeResolutionService trs = Site == null ? null : (ITypeResolutionService)Site.GetService(typeof(ITypeResolutionService));
                    Type tp = trs != null ? trs.GetType(DataSetType.Name, true) : BuildManager.GetType(DataSetType.Name, true);
                    m_DataSet = (DataSet)Activator.CreateInstance(tp);
                }
                return m_DataSet;
            }
            set { m_DataSet = value; }
        }

        /// <summary>
        /// The table of a view name; an empty name means DataTableName. Null when there is none.
        /// </summary>
        internal DataTable GetTable(string viewName)
        {
            if (String.IsNullOrEmpty(viewName) && DataTableName != null) viewName = DataTableName.Name;
            return String.IsNullOrEmpty(viewName) || !DataSet.Tables.Contains(viewName) ? null : DataSet.Tables[viewName];
        }

        protected override DataSourceView GetView(string viewName) { return new DataSetDataSourceView(this, viewName); }

        protected override ICollection GetViewNames() { return DataSet.Tables.Cast<DataTable>().Select(t => t.TableName).ToList(); }
    }

    /// <summary>
    /// Selects the rows of one table of the DataSetDataSource, read-only.
    /// </summary>
    public class DataSetDataSourceView : DataSourceView
    {
        private DataSetDataSource m_Owner;

        public DataSetDataSourceView(DataSetDataSource owner, string viewName) : base(owner, viewName) { m_Owner = owner; }

        protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
        {
            arguments.RaiseUnsupportedCapabilitiesError(this);
            DataTable dt = m_Owner.GetTable(Name);
            if (dt == null) throw new InvalidOperationException("The DataSet has no table named '" + Name + "'.");
            return new DataView(dt);
        }
    }

    internal static class Util
    {
        /// <summary>
        /// The DataSet classes the design host knows, DataSet itself and abstract ones left out.
        /// </summary>
        public static List<Type> GetTypes(ITypeDiscoveryService tds)
        {
            return tds.GetTypes(typeof(DataSet), false).Cast<Type>().Where(t => t != typeof(DataSet) && !t.IsAbstract).ToList();
        }
    }
}
