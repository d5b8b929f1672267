/*
 * Connects to a Microsoft Access database through OLE DB and exposes it as a read-only data
 * source. MSAccessConnectionInfo keeps the file name, user, password and provider as named
 * attributes of the base connection info, and builds an MSAccessConnectionProvider from them on
 * demand. MSAccessConnection opens an OleDbConnection in _Open; _ReadSchema, ValidTable and
 * _ReadTable all use that connection, so _Open must succeed before they run, and _Close releases
 * it. Reading the schema yields empty DataTables whose columns follow the OLE DB column ordinals.
 * Reading a table selects all rows and copies the requested columns into the caller's table, while
 * writing throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using EVRIVIK.Common;
using EVRIVIK.DataAccess;
using OM = DaltaLio.DL;
using OMD = DaltaLio.DL.DataAccess;

namespace DaltaLio.DL.MSOffice.DataAccess
{
    public class MSAccessConnectionInfo : OMD.DAConnectionInfo
    {
        #region Attributes
        /// <summary>
        /// These constants are the keys used with the indexer inherited from DAConnectionInfo;
        /// every property below reads and writes its value through one of them.
        /// </summary>
        const string AttrProvider = "Provider";
        const string AttrFileName = "DataSource";
        const string AttrUserId = "UserId";
        const string AttrPassword = "Password";
        #endregion

        #region Properties
        /// <summary>
        /// The setter is internal, and within this file only the two-argument constructor assigns
        /// it.
        /// </summary>
        public string OleDbProvider
        {
            get { return this[AttrProvider]; }
            internal set { this[AttrProvider] = value; }
        }

        public string FileName
        {
            get { return this[AttrFileName]; }
            set { this[AttrFileName] = value; }
        }

        public string User
        {
            get { return this[AttrUserId]; }
            set { this[AttrUserId] = value; }
        }

        public string Password
        {
            get { return this[AttrPassword]; }
            set { this[AttrPassword] = value; }
        }

        #endregion

        #region Encryption/Decryption
        /// <summary>
        /// Marks the Password key, through the In extension, as the one attribute the base class
        /// treats as needing encryption.
        /// </summary>
        protected override bool EncryptionRequired(string param)
        {
            return param.In(AttrPassword);
        }
        #endregion

        #region Constructor
        internal MSAccessConnectionInfo()
        {
        }

        public MSAccessConnectionInfo(string strConnectionString)
            : base(strConnectionString)
        {
        }

        /// <summary>
        /// The provider is assigned after the connection string, so oleDbProv wins over any
        /// Provider value the string set.
        /// </summary>
        internal MSAccessConnectionInfo(string strConnectionString, string oleDbProv)
        {
            this.ConnectionString = strConnectionString;
            this.OleDbProvider = oleDbProv;
        }

        public MSAccessConnectionInfo(string fileName, string user, string pwd)
        {
            this.FileName = fileName;
            this.User = user;
            this.Password = pwd;
        }

        #endregion

        #region Validation
        /// <summary>
        /// The base checks run first; after that, the only extra rule is a non-empty file name, and
        /// strErrorInfo is written only when a check fails.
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
        /// Each read builds a new provider from the current property values, so nothing is cached
        /// and later property changes take effect at the next open.
        /// </summary>
        internal MSAccessConnectionProvider ConnectionToDatabase
        {
            get
            {
                MSAccessConnectionProvider provider = new MSAccessConnectionProvider();
                provider.DatabaseFileName = this.FileName;
                provider.User = this.User;
                provider.Password = this.Password;
                provider.Provider = this.OleDbProvider;
                return provider;
            }
        }
    }

    public class MSAccessConnection : OMD.DAConnection
    {
        /// <summary>
        /// Created in _Open and set back to null in _Close; every schema and table read goes
        /// through it.
        /// </summary>
        private OleDbConnection m_Conn;

        public MSAccessConnection(OMD.DAConnectionInfo daConnectionInfo) : base(daConnectionInfo)
        {
        }

        /// <summary>
        /// The cast means an info object of any other type fails here with InvalidCastException;
        /// the result is true only if the new connection reports the Open state.
        /// </summary>
        protected override bool _Open()
        {
            MSAccessConnectionInfo ci = (MSAccessConnectionInfo)this.ConnectionInfo;
            m_Conn = ci.ConnectionToDatabase.CreateConnection(true);

            return (m_Conn.State == ConnectionState.Open);
        }

        /// <summary>
        /// The null check makes a second call, or a call before _Open, do nothing.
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

            // In the OLE DB Tables collection, column 2 is TABLE_NAME and column 3 is TABLE_TYPE,
            // which is what the loop reads.
            System.Data.DataTable schema = m_Conn.GetSchema(OleDbMetaDataCollectionNames.Tables);

            for (int i = 0; i < schema.Rows.Count; i++)
            {
                string tableName = schema.Rows[i][2].ToString();
                string type = schema.Rows[i][3].ToString().ToUpper();
                // Only TABLE and VIEW entries are kept, so other types such as SYSTEM TABLE are
                // skipped.
                if (ValidTable(tableName, type) == false) continue;

                DataTable dt = new DataTable(tableName);

                // The restriction array is catalog, schema, table and column, so only this table's
                // columns come back.
                DataTable oleColumns = m_Conn.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, tableName, null });

                List<Column> columns = new List<Column>();
                foreach (var item in oleColumns.Rows)
                {
                    DataRowAssistant row = ((DataRow)item).AssistedDataRow();

                    // Indexes of the OLE DB Columns rowset: 3 is COLUMN_NAME, 6 ORDINAL_POSITION,
                    // 11 DATA_TYPE and 13 CHARACTER_MAXIMUM_LENGTH.
                    Column column = new Column()
                    {
                        Name = (string)row[3],
                        OleDbType = row[11].ToEnum<OleDbType>(),
                        Ordinal = (int)row[6],
                        MaxLength = (int)row[13]
                    };

                    columns.Add(column);
                }

                // The schema rows need not arrive in table order; for example, rows with ordinals
                // 3, 1 and 2 are added as 1, 2 and 3.
                columns = columns.OrderBy(col => col.Ordinal).ToList();

                foreach (Column column in columns)
                {
                    // Maps the OLE DB type to the CLR type used for the DataColumn.
                    Type columnType = OleDbDataPersistenceAssistant.DbType2SystemType(column.OleDbType);
                    string columnName = column.Name;

                    DataColumn col = new DataColumn(columnName, columnType);

                    dt.Columns.Add(col);
                }

                ds.Tables.Add(dt);
            }
            return ds;
        }

        /// <summary>
        /// A TABLE is always accepted; a VIEW is accepted when the command built on its name has no
        /// parameters; any other type returns false.
        /// </summary>
        private bool ValidTable(string tableName, string type)
        {
            bool valid = false;
            if (type.ToUpper() == "TABLE")
                valid = true;
            else if (type.ToUpper() == "VIEW")
            {
                using (OleDbCommand cmd = new OleDbCommand(tableName, m_Conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    valid = cmd.Parameters.Count == 0;
                }
            }

            return valid;
        }

        /// <summary>
        /// Fills a temporary DataSet with every row and then appends copies to dt; dt is not
        /// cleared first, so rows already in it stay.
        /// </summary>
        protected override void _ReadTable(DataTable dt, List<string> columns)
        {
            DataSet ds = new DataSet();

            // Doubling "]" keeps the name one bracketed identifier; for example, a]b becomes
            // [a]]b].
            using (OleDbCommand cmd = new OleDbCommand(string.Format("SELECT * FROM [{0}]", dt.TableName.Replace("]", "]]")), m_Conn))
            {
                using (OleDbDataAdapter da = new OleDbDataAdapter(cmd))
                {
                    da.Fill(ds);
                }
            }

            // Tables[0] is the single table Fill created from the SELECT.
            foreach (DataRow srowA in ds.Tables[0].Rows)
            {
                DataRow row = dt.NewRow();
                // Only the column names listed in columns are passed on to the copy.
                DataSetAssistant.CopyRow(row, srowA, columns, null, true, true, true);
                dt.Rows.Add(row);
            }
        }

        protected override void _WriteTable(DataTable dt, List<string> columns)
        {
            // This connection is read-only; any attempt to write fails.
            throw new NotSupportedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Holds one row of the Columns schema so the columns can be sorted by ordinal before the
        /// DataTable is built.
        /// </summary>
        private class Column
        {
            public string Name { get; set; }
            public OleDbType OleDbType { get; set; }
            public int Ordinal { get; set; }
            public int MaxLength { get; set; }
        }
    }
}
