/*
 * Extends the generic data access object for SQL Server: it turns annotated query objects into
 * SqlCommand parameters, saves DataTables through SqlDataPersistenceAssistant, and lazily caches a
 * broker helper and the database schema. Query.AddCommandParameters reflects over a Query
 * subclass's public properties and then its fields, and AddParam picks a parameter style for each
 * member from its type and attributes. Table saves either open their own writing connection and
 * commit it, or run on a caller's connection that the caller commits. Save adapters obtained
 * through GetSaveImpl own a writing connection: CompleteSaving commits it and Dispose releases it.
 * SqlDataAccessObjectEx adds static typed accessors that cast the base factory results to T.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

using EVRIVIK.Common;
using EVRIVIK.Configuration;
using EVRIVIK.Security.Crypt;

namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// The attribute names the DefaultConnectionProviderFactory of the base class, closed over the
    /// Sql types, as the connection provider factory for this class.
    /// </summary>
    [DataAccessObject.ConnectionProviderFactory(typeof(DataAccessObject<SqlDataAccessObject, SqlConnectionProvider, SqlConnectionAssistant, SqlConnection, SqlTransaction, SqlCommand>.DefaultConnectionProviderFactory))]
    public class SqlDataAccessObject : DataAccessObject<SqlDataAccessObject, SqlConnectionProvider, SqlConnectionAssistant, SqlConnection, SqlTransaction, SqlCommand>
    {
        #region sub-classes
        /// <summary>
        /// Base for save adapters that share one writing connection; the self-referencing TImpl
        /// with new() lets GetSaveImpl create the concrete adapter and call Init before returning
        /// it.
        /// </summary>
        public class SaveAdapterBase<TImpl> : IDisposable
            where TImpl : SaveAdapterBase<TImpl>, new()
        {
            /// <summary>
            /// Set only by Init, so both fields are null until GetSaveImpl initialises the adapter,
            /// and m_Conn is null again after Dispose.
            /// </summary>
            protected internal SqlDataAccessObject m_DAL;
            protected SqlConnectionAssistant m_Conn;

            internal SaveAdapterBase()
            {
            }

            /// <summary>
            /// Called by GetSaveImpl right after construction; the fields are assigned before
            /// PostInit so overrides can already use m_DAL and m_Conn.
            /// </summary>
            internal void Init(SqlDataAccessObject dal, SqlConnectionAssistant conn)
            {
                m_DAL = dal;
                m_Conn = conn;
                PostInit();
            }

            /// <summary>
            /// Hook for subclasses to prepare state once the DAL and connection are known; it does
            /// nothing here.
            /// </summary>
            protected virtual void PostInit()
            {
            }

            /// <summary>
            /// Commits the work done on the shared connection; it must run before Dispose, because
            /// Dispose nulls m_Conn and a later call would hit a null reference.
            /// </summary>
            public virtual void CompleteSaving()
            {
                m_Conn.Commit();
            }
            /// <summary>
            /// Disposing the adapter disposes the connection it owns, and nulling the field makes a
            /// second Dispose do nothing; disposing without CompleteSaving leaves the work
            /// uncommitted.
            /// </summary>
            public virtual void Dispose()
            {
                if (m_Conn != null)
                {
                    m_Conn.Dispose();
                    m_Conn = null;
                }
            }
        }

        public class SaveAdapter<TDAL, TImpl> : SaveAdapterBase<TImpl>
            where TDAL : SqlDataAccessObject
            where TImpl : SaveAdapterBase<TImpl>, new()
        {
            /// <summary>
            /// Casts the stored DAL to the derived DAL type; this throws InvalidCastException if
            /// the adapter was initialised with a DAL of another type.
            /// </summary>
            protected TDAL ImplementingDAL => (TDAL)m_DAL;
        }

        public class Query : DataAccessObject.Query
        {
            public void AddCommandParameters(SqlCommand cmd)
            {
                AddCommandParameters(cmd.Parameters);
            }

            /// <summary>
            /// Public properties are visited before public fields, so parameters are added in that
            /// order; AddParam skips any member without ParamAttribute.
            /// </summary>
            public void AddCommandParameters(SqlParameterCollection parameters)
            {
                Type type = GetType();

                //first deal with properties
                foreach (PropertyInfo pi in type.GetProperties())
                    AddParam(parameters, pi);

                //now deal with fields
                foreach (FieldInfo fi in type.GetFields())
                    AddParam(parameters, fi);
            }

            #region Attributes
            /// <summary>
            /// Flag chooses between the varchar and non-varchar paths in AddParam for strings,
            /// chars and string lists; the parameterless form sets true, and a missing attribute
            /// also counts as true.
            /// </summary>
            public class TextAsVarchar : BooleanAttribute
            {
                public const bool Default = true;
                public TextAsVarchar() : base(true) { }
                public TextAsVarchar(bool b) : base(b) { }

            }
            /// <summary>
            /// Flag goes to StringParam.TreatAsText for string members; a missing attribute counts
            /// as false.
            /// </summary>
            public class TextAsText : BooleanAttribute
            {
                public const bool Default = false;
                public TextAsText() : base(false) { }
                public TextAsText(bool b) : base(b) { }
            }

            /// <summary>
            /// Parses a pipe-separated spec for List&lt;string&gt; and List&lt;int&gt; members:
            /// Type|Field, optionally followed by TVP, XML or JSON. "glbl.CodeList|Code" gives type
            /// glbl.CodeList and field Code with the enum's default method; "T|F|XML" gives T, F
            /// and XML; "Code|JSON" sets only field Code.
            /// </summary>
            public class ListParamDef : Attribute
            {
                private SqlParameterAssistant.ListParamMethod m_Impl;
                private string[] m_Tokens; //Type, Field and TP
                private string m_Type;
                private string m_Field;
                private bool m_TreatAsVarchar;
                /// <summary>
                /// Separates an explicit TreatAsVarChar = false from the unset default, so AddParam
                /// knows whether to fall back to TextAsVarchar or the type name.
                /// </summary>
                private bool m_TreatAsVarcharAssigned;

                public ListParamDef(string text)
                {
                    m_Tokens = text.Split("|");
                    if (m_Tokens.Length > 0)
                    {
                        string last = m_Tokens[m_Tokens.Length - 1];
                        // JSON needs no table type, so the type is never set for it, and a lone
                        // "JSON" leaves the field unset as well.
                        if (last.In("TVP", "XML", "JSON"))
                        {
                            m_Impl = Enumeration.ToEnum<SqlParameterAssistant.ListParamMethod>(last);
                            if (m_Impl == SqlParameterAssistant.ListParamMethod.JSON)
                            {
                                if (m_Tokens.Length > 1)
                                    m_Field = m_Tokens[0];
                            }
                            else
                            {
                                m_Type = m_Tokens[0];
                                m_Field = m_Tokens[1];
                            }
                        }
                        else
                        {
                            m_Type = m_Tokens[0];
                            m_Field = m_Tokens[1];
                        }
                    }
                }

                /// <summary>
                /// The explicit method replaces any method parsed from the text.
                /// </summary>
                public ListParamDef(string text, SqlParameterAssistant.ListParamMethod impl) : this(text) => m_Impl = impl;
                public ListParamDef(SqlParameterAssistant.ListParamMethod impl) : this("") => m_Impl = impl;

                public string TypeName { get { return m_Type; } }
                public string FieldName { get { return m_Field; } }
                public SqlParameterAssistant.ListParamMethod ImplementationMethod { get { return m_Impl; } }

                /// <summary>
                /// Settable as a named attribute argument; assigning it, even to false, takes
                /// precedence over every other varchar rule in AddParam.
                /// </summary>
                public bool TreatAsVarChar
                {
                    get { return m_TreatAsVarchar; }
                    set
                    {
                        m_TreatAsVarchar = value;
                        m_TreatAsVarcharAssigned = true;
                    }
                }
                public bool TreatAsVarCharAssigned
                {
                    get { return m_TreatAsVarcharAssigned; }
                }
            }

            /// <summary>
            /// Parses Type[|SortColumns][|TVP|XML|JSON] for DataTable and DataView members.
            /// "dbo.Rows|Id,Name" and "dbo.Rows|Id,Name|TVP" both give TVP with sort columns
            /// Id,Name; "dbo.Rows|TVP" has none; with a trailing XML or JSON neither the type nor
            /// the sort columns are kept.
            /// </summary>
            public class DataViewParamDef : Attribute
            {
                private SqlParameterAssistant.ListParamMethod m_Impl;
                private string[] m_Tokens; //Type and sortcolumns
                private string m_Type;
                private string m_SortColumns;

                public DataViewParamDef(string text)
                {
                    m_Tokens = text.Split("|");
                    if (m_Tokens.Length > 0)
                    {
                        string last = m_Tokens[m_Tokens.Length - 1];
                        if (last.In("TVP", "XML", "JSON"))
                        {
                            m_Impl = Enumeration.ToEnum<SqlParameterAssistant.ListParamMethod>(last);
                            if (m_Impl == SqlParameterAssistant.ListParamMethod.TVP)
                            {
                                m_Type = m_Tokens[0];

                                // When the method token is last, sort columns sit in the middle
                                // only when there are at least three tokens.
                                if (m_Tokens.Length > 2)
                                    m_SortColumns = m_Tokens[1]; //comma separated string of multiple column names
                            }
                        }
                        else
                        {
                            //defaults to TVP implementation method
                            //note that text is expected to have the form Type[|SortColumns[|Impl]]
                            m_Impl = SqlParameterAssistant.ListParamMethod.TVP;

                            m_Type = m_Tokens[0];

                            if (m_Tokens.Length > 1)
                                m_SortColumns = m_Tokens[1]; //comma separated string of multiple column names
                            
                        }
                    }
                    else
                    {
                        m_Impl = SqlParameterAssistant.ListParamMethod.JSON;
                        //no data expected, type and sort columns are derived from data set, data table or data view.
                    }
                }

                public DataViewParamDef(string text, SqlParameterAssistant.ListParamMethod impl) : this(text) => m_Impl = impl;
                /// <summary>
                /// "" splits into one empty token, so the type is empty and the given method
                /// replaces the TVP default.
                /// </summary>
                public DataViewParamDef(SqlParameterAssistant.ListParamMethod impl) : this("") => m_Impl = impl;

                public string TypeName { get { return m_Type; } }
                /// <summary>
                /// Splits on commas on every read and returns a new list, or null when no sort
                /// columns were given; "Id,Name" gives [Id, Name], and spaces are kept.
                /// </summary>
                public List<string> SortColumns
                {
                    get { return m_SortColumns.IsNullOrEmpty() ? null : new List<string>(m_SortColumns.Split(",")); }
                }
                public SqlParameterAssistant.ListParamMethod ImplementationMethod { get { return m_Impl; } }
            }
            #endregion

            /// <summary>
            /// Adds one parameter for a member. Only value types, string, DateTime,
            /// List&lt;int&gt;, List&lt;string&gt;, byte[] and subclasses of DataTable or DataView
            /// qualify; a member declared exactly as DataTable or DataView is not a subclass and is
            /// skipped. Lists and tables are tested before the null check, so a null list or table
            /// still goes to the list or data view helpers.
            /// </summary>
            private void AddParam(SqlParameterCollection parameters, MemberInfo mi)
            {
                Type type = (mi is PropertyInfo) ? ((PropertyInfo)mi).PropertyType : ((FieldInfo)mi).FieldType;

                if (!type.IsValueType && !type.Equals(typeof(string)) && !type.Equals(typeof(DateTime))
                    && !type.Equals(typeof(List<int>)) && !type.Equals(typeof(List<string>)) && !type.Equals(typeof(byte[])) &&
                    !type.IsSubclassOf(typeof(DataTable)) && !type.IsSubclassOf(typeof(DataView)))
                    return;

                ParamAttribute pa = mi.GetAttribute<ParamAttribute>(false);

                // we only process members that have ParamAttribute
                if (pa is not null)
                {
                    string paramName = pa.Text;

                    if (paramName.IsNullOrEmpty())
                        paramName = mi.Name;

                    // The name comes from ParamAttribute.Text or else the member name, and it is
                    // always passed through FixSqlParamName.
                    paramName = paramName.FixSqlParamName();

                    // get the value
                    Object fv = (mi is PropertyInfo) ? ((PropertyInfo)mi).GetValue(this, null) : ((FieldInfo)mi).GetValue(this);

                    if (type.Equals(typeof(List<string>)) || type.Equals(typeof(List<int>)))
                    {
                        ListParamDef ldef = mi.GetAttribute<ListParamDef>(false);

                        // A list member without ListParamDef fails the whole call with
                        // ArgumentException.
                        if (ldef == null)
                            throw new ArgumentException("List parameter needs the type and field names (through ListParamDef attribute)");

                        //handle the special cases of stringlist and the intlist
                        if (type.Equals(typeof(List<string>)))
                        {

                            // Varchar choice for string lists, first match wins: an explicit
                            // ListParamDef.TreatAsVarChar, then TextAsVarchar, then glbl.NCodeList
                            // (false) or glbl.CodeList (true), and otherwise true.
                            bool treatAsVarchar = true;

                            var varcharAttr = mi.GetAttribute<TextAsVarchar>(false);
                            if (ldef.TreatAsVarCharAssigned)
                                treatAsVarchar = ldef.TreatAsVarChar;
                            else if (varcharAttr is not null)
                                treatAsVarchar = varcharAttr.Flag;
                            else if (ldef.TypeName == "glbl.NCodeList")
                                treatAsVarchar = false;
                            else if (ldef.TypeName == "glbl.CodeList")
                                treatAsVarchar = true;

                            var stringVar = new SqlParameterAssistant.StringList
                            {
                                List = (List<string>)fv,
                                TableType = ldef.TypeName, //"glbl.CodeList",
                                FieldName = ldef.FieldName, //"Code",
                                TreatAsVarchar = treatAsVarchar,
                                ImplMethod = ldef.ImplementationMethod
                            };

                            parameters.AddWithListValue(paramName, stringVar);
                        }
                        else if (type.Equals(typeof(List<int>)))
                        {

                            var intVar = new SqlParameterAssistant.IntList
                            {
                                List = (List<int>)fv,
                                TableType = ldef.TypeName, //"glbl.IntList",
                                FieldName = ldef.FieldName, //"Value",
                                ImplMethod = ldef.ImplementationMethod
                            };

                            parameters.AddWithListValue(paramName, intVar);
                        }
                    }
                    else if (type.IsSubclassOf(typeof(DataTable)))
                    {
                        var dtdef = mi.GetAttribute<DataViewParamDef>(false);
                        // DataTable and DataView members need DataViewParamDef, which supplies the
                        // table type, sort columns and method.
                        if (dtdef == null)
                            throw new ArgumentException("DataViewParamDef attribute is needed");

                        var dtVar = new SqlParameterAssistant.DataViewParam
                        {
                            //treat it as DataTable and follow the same implementation of adding a list.
                            ImplMethod = dtdef.ImplementationMethod,
                            DT = (DataTable)fv,
                            TableType = dtdef.TypeName,
                            SortColumns = dtdef.SortColumns,
                        };

                        parameters.AddWithDataView(paramName, dtVar);
                    }
                    else if (type.IsSubclassOf(typeof(DataView)))
                    {
                        var dvdef = mi.GetAttribute<DataViewParamDef>(false);
                        if (dvdef == null)
                            throw new ArgumentException("DataViewParamDef attribute is needed");

                        var dvVar = new SqlParameterAssistant.DataViewParam
                        {
                            //treat it as DataTable and follow the same implementation of adding a list.
                            ImplMethod = dvdef.ImplementationMethod,
                            DV = (DataView)fv,
                            TableType = dvdef.TypeName,
                            SortColumns = dvdef.SortColumns,
                        };

                        parameters.AddWithDataView(paramName, dvVar);
                    }
                    else if (fv is null)
                    {
                        // Reached only by scalar members, so null strings, byte arrays and
                        // nullable values become DBNull.
                        parameters.AddWithValue(paramName, DBNull.Value);
                    }
                    else if (type.Equals(typeof(Int32)) || type.Equals(typeof(Int16)) || type.Equals(typeof(SByte)) ||
                            type.Equals(typeof(Byte)) || type.Equals(typeof(UInt16)) || type.Equals(typeof(UInt32)))
                    {
                        // for nullable "int" types (i.e. int?) need to preset the null value for that type instead of NULL
                        int i = 0;
                        // i stays 0 unless IntNullParamAttribute gives another value, and it is
                        // passed as the third argument of AddWithIntValue.
                        var nullParamDef = mi.GetAttribute<IntNullParamAttribute>(false);
                        if (nullParamDef is not null)
                            i = nullParamDef.Value;

                        // note that any value containing an asterisk is treated as NULL
                        parameters.AddWithIntValue(paramName, (Int32)fv.AssistedObjectValue(), i);
                    }
                    else if (type.Equals(typeof(Int64)) || type.Equals(typeof(UInt64)))
                    {
                        // ditto
                        int i = 0;
                        // Same null-value rule as the 32-bit branch, with the value cast to Int64.
                        var nullParamDef = mi.GetAttribute<IntNullParamAttribute>(false);
                        if (nullParamDef is not null)
                            i = nullParamDef.Value;

                        // note that any value containing an asterisk is treated as NULL
                        parameters.AddWithLongValue(paramName, (Int64)fv.AssistedObjectValue(), i);
                    }
                    else if (type.Equals(typeof(DateTime)))
                    {
                        // DateTime is a value type, so fv is not null here and unboxes directly.
                        parameters.AddWithDateTimeValue(paramName, (DateTime)fv);
                    }
                    else if (type.Equals(typeof(Char)))
                    {
                        // Char uses the varchar helper when TextAsVarchar is absent or true; only
                        // an explicit false selects the NChar helper.
                        var varcharAttr = mi.GetAttributeOrDefault<TextAsVarchar>(false);
                        if ((varcharAttr?.Flag == true) || varcharAttr is null)
                            parameters.AddWithCharValueAsChar(paramName, (Char)fv);
                        else
                            parameters.AddWithCharValueAsNChar(paramName, (Char)fv);
                    }
                    else if (type.Equals(typeof(String)))
                    {
                        // Defaults when the attributes are missing: varchar true, text false,
                        // blank-as-null true; all three go into StringParam with the unwrapped
                        // value.
                        var varcharAttr = mi.GetAttributeOrDefault<TextAsVarchar>(false);
                        bool treatAsVarchar = varcharAttr?.Flag ?? true;

                        var textAttr = mi.GetAttributeOrDefault<TextAsText>(false);
                        bool treatAsText = textAttr?.Flag ?? false;

                        BlankAsNull blankAttr = mi.GetAttributeOrDefault<BlankAsNull>(false);
                        var blankAsNull = blankAttr?.Flag ?? true;

                        var stringVar = new SqlParameterAssistant.StringParam
                        {
                            Value = (string)fv.AssistedObjectValue(),
                            TreatAsVarchar = treatAsVarchar,
                            TreatAsText = treatAsText,
                            BlankAsNull = blankAsNull
                        };

                        parameters.AddWithStringValue(paramName, stringVar);
                    }
                    else
                        parameters.AddWithValue(paramName, fv);
                }
            } // AddParam
        } // Query
        #endregion

        #region sql broker support section
        /// <summary>
        /// Guards the lazy creation of m_BrokerSupport.
        /// </summary>
        private object m_BrokerLock = new object();

        private SqlBrokerSupport m_BrokerSupport = null;

        /// <summary>
        /// Creates the broker helper from the provider on the first call and returns the same
        /// instance afterwards; the lock stops concurrent first calls from creating two.
        /// </summary>
        protected SqlBrokerSupport UseSQLBroker()
        {
            lock (m_BrokerLock)
                return m_BrokerSupport ??= Provider.UseBroker();
        }
        #endregion

        #region data table save operations section
        public virtual void SaveTableRowInSchema(DataRow dr, string schema)
        {
            SaveTableInSchema(dr.Table, schema);
        }

        /// <summary>
        /// Builds a bracketed two-part name and doubles every closing bracket: schema dbo and table
        /// Order]s give [dbo].[Order]]s].
        /// </summary>
        public virtual void SaveTableInSchema(DataTable dt, string schema)
        {
            SaveTable(dt, "[" + schema?.Replace("]", "]]") + "].[" + dt.TableName?.Replace("]", "]]") + "]");
        }

        public virtual void SaveTableRow(DataRow dr)
        {
            SaveTable(dr.Table);
        }

        public virtual void SaveTable(DataTable dt)
        {
            SaveTable(dt, "");
        }

        public virtual void SaveTableRow(DataRow dr, string strTable, bool validateSchema = true)
        {
            SaveTable(dr.Table, strTable, validateSchema);
        }

        /// <summary>
        /// Opens its own writing connection, saves and commits; if Save throws, Commit is skipped
        /// and the using block disposes the connection uncommitted.
        /// </summary>
        public virtual void SaveTable(DataTable dt, string strTable, bool validateSchema = true)
        {
            using (var conn = ConnectForWriting(true))
            {
                SaveTable(conn, dt, strTable, validateSchema);
                conn.Commit();
            }
        }

        /// <summary>
        /// Overloads that take a connection never commit; the caller owns the connection and its
        /// commit.
        /// </summary>
        public virtual void SaveTableRowInSchema(SqlConnectionAssistant conn, DataRow dr, string schema)
        {
            SaveTableInSchema(conn, dr.Table, schema);
        }

        public virtual void SaveTableInSchema(SqlConnectionAssistant conn, DataTable dt, string schema)
        {
            SaveTable(conn, dt, "[" + schema?.Replace("]", "]]") + "].[" + dt.TableName?.Replace("]", "]]") + "]");
        }

        public virtual void SaveTableRow(SqlConnectionAssistant conn, DataRow dr)
        {
            SaveTableRow(conn, dr, "");
        }

        public virtual void SaveTable(SqlConnectionAssistant conn, DataTable dt)
        {
            SaveTable(conn, dt, "");
        }

        protected virtual void SaveTableRow(SqlConnectionAssistant conn, DataRow dr, string strTable, bool validateSchema = true)
        {
            SaveTable(conn, dr.Table, strTable, validateSchema);
        }

        /// <summary>
        /// Every save overload ends here; a null or empty strTable falls back to dt.TableName, so
        /// SaveTable(dt) on a table named Orders saves to Orders.
        /// </summary>
        protected virtual void SaveTable(SqlConnectionAssistant conn, DataTable dt, string strTable, bool validateSchema = true)
        {
            SqlDataPersistenceAssistant.Save(conn, dt, strTable.IsNullOrEmpty() ? dt.TableName : strTable, validateSchema);
        }
        #endregion

        #region Database schema section
        private object m_SchemaLock = new object();

        /// <summary>
        /// Loaded on the first DBSchema read and reused afterwards; the lock stops concurrent first
        /// reads from loading it twice.
        /// </summary>
        DSDBSchema m_Schema = null;
        public DSDBSchema DBSchema
        {
            get
            {
                lock (m_SchemaLock)
                {
                    if (m_Schema == null)
                        m_Schema = SqlDataPersistenceAssistant.LoadDBSchema(this.Provider);

                    return m_Schema;
                }
            }
        }

        /// <summary>
        /// Reading DBSchema here loads the schema on first use.
        /// </summary>
        public void LinkToDBSchema(DataSet ds, string schema = "")
        {
            SqlDataPersistenceAssistant.LinkToDBSchema(DBSchema, ds, schema);
        }
        public void LinkToDBSchema(DataTable dt, string schema = "")
        {
            SqlDataPersistenceAssistant.LinkToDBSchema(DBSchema, dt, schema);
        }
        public void LinkToDBSchema(DataTable dt, SqlDataPersistenceAssistant.TableReference tableRef)
        {
            SqlDataPersistenceAssistant.LinkToDBSchema(DBSchema, dt, tableRef);
        }
        #endregion

        /// <summary>
        /// Caching is left to the provider, which also supplies DataEncryption.
        /// </summary>
        protected override void CacheDataEncryptionImplementation()
        {
            Provider.LinkToEncryptionImplementation();
        }

        public EncryptionImplementation DataEncryption => Provider.DataEncryption;

        /// <summary>
        /// The broker is released first and the field nulled, so a repeated Dispose skips it.
        /// </summary>
        public override void Dispose()
        {
            // release the broker
            if (m_BrokerSupport is not null)
            {
                m_BrokerSupport.Dispose();
                m_BrokerSupport = null;
            }

            // call it as late as possible
            base.Dispose();
        }

        /// <summary>
        /// Creates the adapter and gives it a new writing connection through Init; the caller owns
        /// the adapter and must call CompleteSaving to commit and Dispose to release the
        /// connection.
        /// </summary>
        protected TImpl GetSaveImpl<TImpl>() where TImpl : SaveAdapterBase<TImpl>, new()
        {
            var fs = new TImpl();
            fs.Init(this, ConnectForWriting(true));
            return fs;
        }
    }

    ///<summary>
    ///Gateway into the Database
    ///</summary>
    [System.Obsolete]
    public class SqlDataAccessObjectEx<T> : SqlDataAccessObject where T : SqlDataAccessObject
    {
        /// <summary>
        /// Each static accessor calls the non-generic base method with typeof(T) and casts the
        /// result to T, which throws InvalidCastException if the result is not a T.
        /// </summary>
        public static T Instance => GetInstance<T>();

        public static DataAccessObject.GenericDataAccessRouter<T> DynamicInstance => GetDynamicInstance<T>();

        public static T Connect(string connectionString, object cacheCode = null) => (T)Connect(typeof(T), connectionString, cacheCode);
        public static T Connect(ConfigurationNode cfg, object cacheCode = null) => (T)Connect(typeof(T), cfg, cacheCode);
        public static T Connect(SqlConnectionProvider prov, object cacheCode = null) => (T)Connect(typeof(T), prov, cacheCode);

        public static new T ConnectFromFacade(SqlDataAccessObject sourceFacade) => (T)ConnectFromFacade(sourceFacade, typeof(T));

        public static new T Reconnect(object cacheCode) => (T)Reconnect(typeof(T), cacheCode);
    }
}
