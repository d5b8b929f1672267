/*
 * Reads Excel workbooks through OLE DB as a read-only data source. MSExcelConnectionInfo stores
 * the file name, the first-row-as-header flag and the provider as named attributes, and hands them
 * to an MSExcelConnectionProvider. MSExcelConnection opens an OleDbConnection in _Open that the
 * schema and table reads depend on. Every entry in the Tables collection becomes an empty
 * DataTable, with columns in the order the schema returns them, while a table read copies the
 * named columns of every row by name. Writing throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using EVRIVIK.Common;
using EVRIVIK.DataAccess;
using OM = DaltaLio.DL;
using OMD = DaltaLio.DL.DataAccess;

namespace DaltaLio.DL.MSOffice.DataAccess
{
    public class MSExcelConnectionInfo : OMD.DAConnectionInfo
    {
        #region Attributes
        /// <summary>
        /// Keys used with the inherited indexer; they are not the same as the keys
        /// NativeExcelConnectionInfo uses.
        /// </summary>
        const string AttrFileName            = "DataSource";
        const string AttrFirstRowAsHeader = "HDR";
        const string AttrProvider = "Provider";
        #endregion

        #region Properties
        public string FileName
        {
            get { return this[AttrFileName]; }
            set { this[AttrFileName] = value; }
        }

        public string OleDbProvider
        {
            get { return this[AttrProvider]; }
            internal set { this[AttrProvider] = value; }
        }

        /// <summary>
        /// The flag is stored as text in the attribute collection and converted back to bool on
        /// each read.
        /// </summary>
        public bool FirstRowAsHeader
        {
            get { return (bool)StringValue.Get(this[AttrFirstRowAsHeader]); }
            set { this[AttrFirstRowAsHeader] = ObjectValue.Get(value).TextValue; }
        }

        #endregion

        #region Constructor
        internal MSExcelConnectionInfo()
        {
        }
        internal MSExcelConnectionInfo(string file, bool firstRowAsHeader)
        {
            this.FileName = file;
            this.FirstRowAsHeader = firstRowAsHeader;
        }
        /// <summary>
        /// The provider is set after the connection string, so oleDbProv overrides any Provider
        /// value the string carried.
        /// </summary>
        internal MSExcelConnectionInfo(string strConnectionString, string oleDbProv)
        {
            this.ConnectionString = strConnectionString;
            this.OleDbProvider = oleDbProv;
        }

        internal MSExcelConnectionInfo(string strConnectionString)
            : base(strConnectionString)
        {
        }
        #endregion

        #region Validation
        /// <summary>
        /// After the base checks pass, the only extra rule is a non-empty file name.
        /// </summary>
        public override bool Validate(ref string strErrorInfo)
        {
            if (!base.Validate(ref strErrorInfo))
                return false;

            if (FileName.Length == 0)
            {
                strErrorInfo = "File name is missing.";
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Builds a new provider on each read, carrying the header flag so the driver knows whether
        /// row one holds column names.
        /// </summary>
        internal MSExcelConnectionProvider ConnectionToDatabase
        {
            get
            {
                MSExcelConnectionProvider provider = new MSExcelConnectionProvider();
                provider.DatabaseFileName = this.FileName;
                provider.UseFirstRowAsHeader = this.FirstRowAsHeader;
                provider.Provider = this.OleDbProvider;
                return provider;
            }
        }
    }

    public class MSExcelConnection : OMD.DAConnection
    {
        private OleDbConnection m_Conn;

        public MSExcelConnection(OMD.DAConnectionInfo daConnectionInfo) : base(daConnectionInfo)
        {
        }

        /// <summary>
        /// The cast requires an MSExcelConnectionInfo, and the result is true only when the new
        /// connection is in the Open state.
        /// </summary>
        protected override bool _Open()
        {
            MSExcelConnectionInfo ci = (MSExcelConnectionInfo)this.ConnectionInfo;
            m_Conn = ci.ConnectionToDatabase.CreateConnection(true);

            return (m_Conn.State == ConnectionState.Open);
        }

        /// <summary>
        /// When no connection is open, nothing happens, so repeated calls are harmless.
        /// </summary>
        protected override void _Close()
        {
            if (m_Conn != null)
            {
                m_Conn.Close();
                m_Conn.Dispose();
                m_Conn = null;
            }
        }

        protected override DataSet _ReadSchema()
        {
            DataSet ds = new DataSet();

            // Unlike the Access connection, no TABLE_TYPE filter is applied, so every row of the
            // Tables collection becomes a DataTable; column 2 is TABLE_NAME.
            System.Data.DataTable schema = m_Conn.GetSchema(OleDbMetaDataCollectionNames.Tables);

            for (int i = 0; i < schema.Rows.Count; i++)
            {
                string tableName = schema.Rows[i][2].ToString();
                DataTable dt = new DataTable(tableName);

                DataTable oleColumns = m_Conn.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, tableName, null });

                // Columns are added in the order the schema returns them and are not sorted by
                // ordinal.
                for (int j = 0; j < oleColumns.Rows.Count; j++)
                {
                    // Column 11 is DATA_TYPE, parsed from text to an int before the cast to
                    // OleDbType; column 3 is COLUMN_NAME.
                    Type dbType = OleDbDataPersistenceAssistant.DbType2SystemType((OleDbType)int.Parse(oleColumns.Rows[j].ItemArray[11].ToString()));

                    DataColumn col = new DataColumn(oleColumns.Rows[j].ItemArray[3].ToString(), dbType);
                    dt.Columns.Add(col);
                }

                ds.Tables.Add(dt);
            }
            return ds;
        }


        protected override void _ReadTable(DataTable dt, List<string> columns)
        {
            DataSet ds = new DataSet();

            // Doubling "]" keeps a name containing it inside the brackets; for example, Sheet]1
            // becomes [Sheet]]1].
            using (OleDbCommand cmd = new OleDbCommand(string.Format("SELECT * FROM [{0}]", dt.TableName.Replace("]", "]]")), m_Conn))
            {
                using (OleDbDataAdapter da = new OleDbDataAdapter(cmd))
                {
                    da.Fill(ds);
                }
            }

            // Rows are appended to dt without clearing it, and each row copies only the names in
            // columns; a name missing from either table makes the DataRow indexer throw
            // ArgumentException.
            foreach (DataRow srowA in ds.Tables[0].Rows)
            {
                DataRow row = dt.NewRow();
                for (int l = 0; l < columns.Count; l++)
                {
                    string f = columns[l];
                    row[f] = srowA[f];
                }

                dt.Rows.Add(row);
            }
        }

        protected override void _WriteTable(DataTable dt, List<string> columns)
        {
            // Writing is not offered for this source.
            throw new NotSupportedException("The method or operation is not implemented.");
        }
    }
}
