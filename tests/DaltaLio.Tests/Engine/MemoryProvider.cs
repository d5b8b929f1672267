using System.Collections.Generic;
using System.Data;
using DaltaLio.DL;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;

namespace DaltaLio.Tests.Engine
{
    /// <summary>
    /// Test helper: a reading and writing target with a fixed table Contacts (Id, Name required and
    /// 8 long, City, Row int), kept in memory under the connection string's Store name, so the
    /// engine can match, update and check against rows that are already there.
    /// </summary>
    internal class MemoryProvider : DataAccessProvider
    {
        public static readonly Dictionary<string, DataTable> Stores = new Dictionary<string, DataTable>();

        public override string DisplayName => "Memory";

        protected override Capabilities _InitCapabilities()
        {
            return new Capabilities { IsReader = true, IsWriter = true };
        }

        protected override DAConnectionUI _GetConnectionUI() => null;

        protected override DAConnectionInfo _GetConnectionInfo(string strConnectionString) => new DAConnectionInfo(strConnectionString);

        protected override DAConnection _GetConnection(DAConnectionInfo daInfo) => new MemoryConnection(daInfo);

        public static DataTable NewTable()
        {
            DataTable dt = new DataTable("Contacts");
            dt.Columns.Add("Id", typeof(string));
            DataColumn name = dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("City", typeof(string));
            dt.Columns.Add("Row", typeof(int));
            DASchema.AccessColumnProperties(name).RequiredStatus = DASchema.ColumnRequiredStatus.Required;
            DASchema.AccessColumnProperties(name).FieldSize = 8;
            return dt;
        }

        private class MemoryConnection : DAConnection
        {
            public MemoryConnection(DAConnectionInfo info) : base(info) { }

            private string Store => ConnectionInfo["Store"];

            protected override bool _Open() => true;

            protected override void _Close() { }

            protected override DataSet _ReadSchema()
            {
                DataSet ds = new DataSet();
                ds.Tables.Add(NewTable());
                return ds;
            }

            protected override void _ReadTable(DataTable dt, List<string> columns)
            {
                dt.Rows.Clear();
                if (Stores.TryGetValue(Store, out DataTable stored))
                    foreach (DataRow row in stored.Rows)
                        dt.Rows.Add(row.ItemArray);
            }

            protected override void _WriteTable(DataTable dt, List<string> columns)
            {
                DataTable copy = dt.Copy();
                copy.AcceptChanges();
                Stores[Store] = copy;
            }
        }
    }
}
