using System;
using System.Collections.Generic;
using System.Data;

namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// Typed DataSet of a SQL Server database's schema, filled by SqlDataPersistenceAssistant.LoadDBSchema
    /// from the six result sets of Scripts.LoadDBSchema.sql: schemas, schema properties, tables (and views),
    /// table properties, columns and column properties (the properties are the extended properties).
    /// CompleteLoad indexes tables by schema and name and columns by name, without regard to case.
    /// A column carrying the extended property "Encrypted" (1 or true) is stored encrypted; its property
    /// "ApplicationDataType" names the .NET type the value decrypts to.
    /// </summary>
    public class DSDBSchema : DataSet
    {
        private Dictionary<string, SysTableRow> m_Tables = new Dictionary<string, SysTableRow>(StringComparer.OrdinalIgnoreCase);

        public DSDBSchema()
        {
            DataSetName = "DSDBSchema";
            Tables.Add(SysSchema = new DataTable("SysSchema"));
            Tables.Add(SchemaProp = new DataTable("SchemaProp"));
            Tables.Add(SysTable = new SysTableDataTable());
            Tables.Add(TableProp = new DataTable("TableProp"));
            Tables.Add(SysColumn = new SysColumnDataTable());
            Tables.Add(ColumnProp = new DataTable("ColumnProp"));
            Lookup = new LookupHandler(this, "", "");
        }

        public DataTable SysSchema { get; private set; }
        public DataTable SchemaProp { get; private set; }
        public SysTableDataTable SysTable { get; private set; }
        public DataTable TableProp { get; private set; }
        public SysColumnDataTable SysColumn { get; private set; }
        public DataTable ColumnProp { get; private set; }

        /// <summary>
        /// Finds columns anywhere in the schema: Lookup[schema, table, column].
        /// </summary>
        public LookupHandler Lookup { get; private set; }

        /// <summary>
        /// Builds the indexes once the tables are filled.
        /// </summary>
        public void CompleteLoad()
        {
            m_Tables.Clear();
            Dictionary<int, SysTableRow> byId = new Dictionary<int, SysTableRow>();
            foreach (SysTableRow tr in SysTable.Rows)
            {
                m_Tables[tr.SchemaName + "." + tr.Name] = tr;
                byId[tr.ObjectId] = tr;
            }
            foreach (SysColumnRow cr in SysColumn.Rows)
            {
                SysTableRow tr;
                if (!byId.TryGetValue(cr.ObjectId, out tr)) continue;
                tr.m_Columns[cr.Name] = cr;
                if (!cr.IsNull("default_definition")) tr.DefaultConstraints[cr.Name] = cr["default_definition"].ToString();
            }
        }

        /// <summary>
        /// A table without a schema is looked up in dbo. Null for a missing or unnamed table reference.
        /// </summary>
        public LookupHandler LookupInTableReference(SqlDataPersistenceAssistant.TableReference tableRef)
        {
            if ((tableRef == null) || (!tableRef.IsValid)) return null;
            return new LookupHandler(this, tableRef.Schema, tableRef.Table);
        }

        internal SysTableRow FindTable(string schema, string table)
        {
            SysTableRow tr;
            m_Tables.TryGetValue((String.IsNullOrEmpty(schema) ? "dbo" : schema) + "." + table, out tr);
            return tr;
        }

        public class LookupHandler
        {
            private DSDBSchema m_Schema;
            private string m_SchemaName;
            private string m_Table;

            internal LookupHandler(DSDBSchema schema, string schemaName, string table)
            {
                m_Schema = schema;
                m_SchemaName = schemaName;
                m_Table = table;
            }

            public bool IsValid { get { return GetTable() != null; } }
            public SysTableRow GetTable() { return m_Schema.FindTable(m_SchemaName, m_Table); }

            public SysColumnRow this[string schema, string table, string column]
            {
                get
                {
                    SysTableRow tr = m_Schema.FindTable(schema, table);
                    return (tr == null) ? null : tr.GetColumn(column);
                }
            }
        }

        public class SysTableDataTable : DataTable
        {
            public SysTableDataTable() : base("SysTable") { }
            protected override Type GetRowType() { return typeof(SysTableRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new SysTableRow(builder); }
        }

        public class SysColumnDataTable : DataTable
        {
            public SysColumnDataTable() : base("SysColumn") { }
            protected override Type GetRowType() { return typeof(SysColumnRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new SysColumnRow(builder); }
        }

        public class SysTableRow : DataRow
        {
            internal Dictionary<string, SysColumnRow> m_Columns = new Dictionary<string, SysColumnRow>(StringComparer.OrdinalIgnoreCase);
            private Dictionary<string, object> m_CachedTableDefaults;
            internal object _DCLockObject = new object();

            internal SysTableRow(DataRowBuilder builder) : base(builder) { }

            public int ObjectId { get { return (int)this["object_id"]; } }
            public string SchemaName { get { return this["schema_name"].ToString(); } }
            public string Name { get { return this["name"].ToString(); } }
            public string FullName { get { return "[" + SchemaName + "].[" + Name + "]"; } }
            public LookupHandler Lookup { get { return new LookupHandler((DSDBSchema)Table.DataSet, SchemaName, Name); } }

            public SysColumnRow GetColumn(string column)
            {
                SysColumnRow cr;
                m_Columns.TryGetValue(column, out cr);
                return cr;
            }

            /// <summary>
            /// Column name to the text of its default constraint.
            /// </summary>
            public Dictionary<string, string> DefaultConstraints { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// The defaults are cacheable until they were once worked out without being cached.
            /// </summary>
            public Dictionary<string, object> CachedTableDefaults
            {
                get { return m_CachedTableDefaults; }
                set { m_CachedTableDefaults = value; SafeToCacheKnown = true; }
            }
            public bool SafeToCacheKnown { get; set; }
            public bool IsSafeToCache { get { return (!SafeToCacheKnown) || (m_CachedTableDefaults != null); } }
        }

        public class SysColumnRow : DataRow
        {
            internal SysColumnRow(DataRowBuilder builder) : base(builder) { }

            public int ObjectId { get { return (int)this["object_id"]; } }
            public string Name { get { return this["name"].ToString(); } }

            public SqlDbType SqlDbType
            {
                get
                {
                    SqlDbType tp;
                    return Enum.TryParse(this["type_name"].ToString(), true, out tp) ? tp : SqlDbType.Variant;
                }
            }
            public Type SystemDataType { get { return SqlDataPersistenceAssistant.DbType2SystemType(SqlDbType); } }
            public bool IsEncrypted { get { return (!IsNull("is_encrypted")) && (bool)this["is_encrypted"]; } }

            /// <summary>
            /// The type named by the column's ApplicationDataType property, else the column's own type.
            /// </summary>
            public Type ApplicationDataType
            {
                get { return (IsNull("application_data_type") ? null : Type.GetType(this["application_data_type"].ToString())) ?? SystemDataType; }
            }
        }
    }
}
