/*
 * Helpers that add typed SqlParameters to a SqlParameterCollection. Scalar helpers make sure the
 * name starts with @ and send DBNull for null, for blank strings when asked, for '\0' or for a
 * sentinel the caller chooses. List and DataView helpers switch on ListParamMethod and pass the
 * data to the TVP or XML builders. For JSON they call a type that is resolved by name when the
 * class loads and invoked through reflection, and they throw NotSupportedException when that type
 * is absent. Column-based helpers take the parameter name from ParameterName and the SQL type from
 * SqlDataPersistenceAssistant.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using EVRIVIK.Common;
using System.Reflection;
using EVRIVIK.Reflection;

namespace EVRIVIK.DataAccess
{
    //NOTE: If you add new public methods to this class or its internals, please make sure that
    //they are reflected in DataAccess/NamingRules.cs if your methods cause DataAccess to play
    //isomorphic role to ADO.Net
    public static class SqlParameterAssistant
    {
        /// <summary>
        /// Chooses how a list or DataView reaches SQL Server: as a table-valued parameter, an XML
        /// document or JSON text. The AddWithListValue and AddWithDataView switches throw
        /// NotImplementedException for any other value.
        /// </summary>
        public enum ListParamMethod { TVP, XML, JSON };

        /// <summary>
        /// Shared list settings. TableType and FieldName are passed to the TVP and XML builders,
        /// while the JSON path reads only FieldName.
        /// </summary>
        public class ListParam
        {
            public ListParamMethod ImplMethod { get; set; }
            public string TableType { get; set; }
            public string FieldName { get; set; }
        }

        public class IntList : ListParam
        {
            public List<int> List { get; set; }
        }

        public class StringList : ListParam
        {
            public List<string> List { get; set; }
            /// <summary>
            /// Defaults to true and is passed on only along the TVP path; the XML and JSON builders
            /// never receive it.
            /// </summary>
            public bool TreatAsVarchar { get; set; } = true;
        }

        /// <summary>
        /// Input for AddWithDataView. ImplMethod defaults to JSON, and TableType and SortColumns
        /// are read only on the TVP path.
        /// </summary>
        public class DataViewParam
        { 
            public System.Data.DataView DV { get; set; }
            /// <summary>
            /// Setting DT stores the table's DefaultView in DV, so both properties share one
            /// backing value; reading DT before any view is set returns null.
            /// </summary>
            public System.Data.DataTable DT { set { this.DV = value.DefaultView; } get { return this.DV?.Table; } }
            public ListParamMethod ImplMethod { get; set; } = ListParamMethod.JSON;
            public string TableType { get; set; }
            public List<string> SortColumns { get; set; }
        }

        /// <summary>
        /// Options read by AddWithStringValue: TreatAsVarchar picks the non-Unicode type,
        /// TreatAsText picks the text type, and BlankAsNull sends an empty string as DBNull. All
        /// three default to false, so a bare instance yields NVarChar.
        /// </summary>
        public class StringParam
        {
            public string Value { get; set; }
            public bool TreatAsVarchar { get; set; }
            public bool TreatAsText { get; set; }
            public bool BlankAsNull { get; set; }
        }


        /// <summary>
        /// Resolved when the class is initialised through AssemblyAssistant.ResolveType. A null
        /// result makes each JSON helper throw NotSupportedException instead of calling into it.
        /// </summary>
        internal static Type s_ListParametersJSON = AssemblyAssistant.ResolveType("EVRIVIK.DataAccess.ListParametersJSON");
    }

    public static class SqlParameterCollectionExtenders
    {
        /// <summary>
        /// Names a parameter after the DataColumn's ColumnName under the same rules as the string
        /// overload.
        /// </summary>
        internal static string ParameterName(this DataColumn col, string prefix = "", string suffix = "", string name = "", string fullName = "", Dictionary<string, string> dictNameResolver = null)
        {
            return ParameterName(col.ColumnName, prefix, suffix, name, fullName, dictNameResolver);
        }

        internal static string ParameterName(this string columnName, string prefix = "", string suffix = "", string name = "", string fullName = "", Dictionary<string, string> dictNameResolver = null)
        {
            // A non-empty fullName wins and is returned verbatim, with no @ added and no spaces
            // replaced.
            var sName = fullName;
            if (StringExtenders.IsNullOrEmpty(sName))
            {
                if (StringExtenders.IsNullOrEmpty(name))
                {
                    name = columnName;
                    if (dictNameResolver != null)
                    {
                        string resolvedName = "";
                        // A missing key leaves resolvedName null, and only a value that IsNotEmpty
                        // accepts replaces the column name, so unmapped columns keep their own
                        // name.
                        dictNameResolver.TryGetValue(name, out resolvedName);
                        if (StringExtenders.IsNotEmpty(resolvedName))
                        {
                            name = resolvedName;
                        }
                    }
                }
                if (StringExtenders.IsNotEmpty(prefix))
                {
                    prefix += "_";
                }
                if (StringExtenders.IsNotEmpty(suffix))
                {
                    suffix = "_" + suffix;
                }
                // Only spaces in the base name become underscores, while prefix and suffix are
                // used as given. Column "Order Id" with prefix "p" and suffix "x" gives
                // @p_Order_Id_x; with both empty it gives @Order_Id.
                sName = string.Format("@{0}{1}{2}", prefix, name.Replace(' ', '_'), suffix);
            }
            return sName;
        }

        internal static string FixSqlParamName(this string paramName)
        {
            if (!paramName.StartsWith("@"))
                return "@" + paramName;
            else
                return paramName;
        }

        /// <summary>
        /// Builds a parameter that is not yet in any collection. SourceColumn ties it to the
        /// column, the SQL type comes from SystemType2DbType, and Size is set only for a positive
        /// MaxLength because DataColumn reports -1 when it has no limit.
        /// </summary>
        public static SqlParameter CreateParameter(DataColumn col, string prefix = "", string suffix = "", string name = "", string fullName = "", Dictionary<string, string> dictNameResolver = null)
        {
            SqlParameter param = new SqlParameter(ParameterName(col, prefix, suffix, name, fullName, dictNameResolver), SqlDataPersistenceAssistant.SystemType2DbType(col));
            if (col.MaxLength > 0)
                param.Size = col.MaxLength;
            param.SourceColumn = col.ColumnName;
            return param;
        }

        public static SqlParameter AddDataColumn(this SqlParameterCollection parameters, DataColumn col, string prefix = "", string suffix = "", string name = "", string fullName = "", Dictionary<string, string> dictNameResolver = null)
        {
            return parameters.Add(CreateParameter(col, prefix, suffix, name, fullName, dictNameResolver));
        }

        /// <summary>
        /// Both null and empty strings reach SQL as NULL.
        /// </summary>
        public static SqlParameter AddWithVarCharValueAsOptional(this SqlParameterCollection parameters, string paramName, string value)
        {
            return parameters.AddWithVarCharValue(paramName, value, true);
        }

        /// <summary>
        /// An empty string is kept as an empty VarChar value, and only null becomes DBNull.
        /// </summary>
        public static SqlParameter AddWithVarCharValueAsNonOptional(this SqlParameterCollection parameters, string paramName, string value)
        {
            return parameters.AddWithVarCharValue(paramName, value, false);
        }

        /// <summary>
        /// Throws ArgumentException before anything is added when the value is null or empty, which
        /// leaves the collection unchanged on failure.
        /// </summary>
        public static SqlParameter AddWithVarCharValueAsRequired(this SqlParameterCollection parameters, string paramName, string value)
        {
            if (value.IsNullOrEmpty())
            {
                throw new ArgumentException("The parameter value cannot be Null or empty");
            }
            return parameters.AddWithVarCharValue(paramName, value, false);
        }

        /// <summary>
        /// Adds a VarChar parameter with no Size. Null becomes DBNull, an empty string becomes
        /// DBNull only when blankAsNull is true, and any other text is sent as it is.
        /// </summary>
        public static SqlParameter AddWithVarCharValue(this SqlParameterCollection parameters, string paramName, string value, bool blankAsNull = false)
        {
            SqlParameter item = parameters.Add(paramName.FixSqlParamName(), SqlDbType.VarChar);
            if (value == null)
                item.Value = System.DBNull.Value;
            else if (value.Length == 0)
            {
                if (blankAsNull)
                    item.Value = System.DBNull.Value;
                else
                    item.Value = value;
            }
            else
                item.Value = value.ToString();
            return item;
        }

        /// <summary>
        /// Unlike AddWithVarCharValueAsRequired, nothing is rejected here: null still becomes
        /// DBNull and an empty string is sent as an empty NVarChar.
        /// </summary>
        public static SqlParameter AddWithStringValueAsRequired(this SqlParameterCollection parameters, string paramName, string value)
        {
            return parameters.AddWithStringValue(paramName, value, false);
        }

        /// <summary>
        /// Empty strings become DBNull, and the type stays NVarChar because the other StringParam
        /// flags default to false.
        /// </summary>
        public static SqlParameter AddWithStringValueAsOptional(this SqlParameterCollection parameters, string paramName, string value)
        {
            return parameters.AddWithStringValue(paramName, value, true);
        }

        public static SqlParameter AddWithStringValue(this SqlParameterCollection parameters, string paramName, string value, bool blankAsNull = false)
        {
            return parameters.AddWithStringValue(paramName, new SqlParameterAssistant.StringParam() { Value = value, BlankAsNull = blankAsNull });
        }

        /// <summary>
        /// Sends non-Unicode Text. The nullable argument maps to BlankAsNull, so by default an
        /// empty string becomes DBNull.
        /// </summary>
        public static SqlParameter AddWithStringValueAsText(this SqlParameterCollection parameters, string paramName, string value, bool nullable=true)
        {
            return parameters.AddWithStringValue(paramName, new SqlParameterAssistant.StringParam() { Value = value, TreatAsVarchar=true, TreatAsText = true, BlankAsNull = nullable });
        }

        /// <summary>
        /// Unicode counterpart of AddWithStringValueAsText, producing NText.
        /// </summary>
        public static SqlParameter AddWithStringValueAsNText(this SqlParameterCollection parameters, string paramName, string value, bool nullable=true)
        {

            return parameters.AddWithStringValue(paramName, new SqlParameterAssistant.StringParam() { Value = value, TreatAsText = true, BlankAsNull = nullable });
        }

        /// <summary>
        /// Neither flag gives NVarChar, TreatAsVarchar alone gives VarChar, TreatAsText alone gives
        /// NText, and both give Text. Null and blank handling matches AddWithVarCharValue and is
        /// driven by sp.BlankAsNull.
        /// </summary>
        public static SqlParameter AddWithStringValue(this SqlParameterCollection parameters, string paramName, SqlParameterAssistant.StringParam sp)
        {
            SqlDbType sqlDbType = sp.TreatAsVarchar ? SqlDbType.VarChar : SqlDbType.NVarChar;
            if (sp.TreatAsText)
                sqlDbType = sp.TreatAsVarchar ? SqlDbType.Text : SqlDbType.NText;

            SqlParameter item = parameters.Add(paramName.FixSqlParamName(), sqlDbType);
            if (sp.Value == null)
                item.Value = System.DBNull.Value;
            else if (sp.Value.Length == 0)
            {
                if (sp.BlankAsNull)
                    item.Value = System.DBNull.Value;
                else
                    item.Value = sp.Value;
            }
            else
                item.Value = sp.Value;
            return item;
        }

        /// <summary>
        /// Adds a one-character Char parameter, with the char '\0' serving as the null sentinel
        /// that is sent as DBNull.
        /// </summary>
        public static SqlParameter AddWithCharValueAsChar(this SqlParameterCollection parameters, string paramName, char value)
        {
            SqlParameter item = parameters.Add(paramName.FixSqlParamName(), SqlDbType.Char, 1);
            if (value == '\0')
                item.Value = System.DBNull.Value;
            else
                item.Value = value;
            return item;
        }

        /// <summary>
        /// NChar twin of AddWithCharValueAsChar, with the same '\0' sentinel.
        /// </summary>
        public static SqlParameter AddWithCharValueAsNChar(this SqlParameterCollection parameters, string paramName, char value)
        {
            SqlParameter item = parameters.Add(paramName.FixSqlParamName(), SqlDbType.NChar, 1);
            if (value == '\0')
                item.Value = System.DBNull.Value;
            else
                item.Value = value;
            return item;
        }

        /// <summary>
        /// Only sp.TreatAsVarchar is read, choosing Char over NChar. sp.Value and the other flags
        /// are ignored, and the char argument supplies the value.
        /// </summary>
        public static SqlParameter AddWithCharValue(this SqlParameterCollection parameters, string paramName, char value, SqlParameterAssistant.StringParam sp)
        {
            SqlParameter item = parameters.Add(paramName.FixSqlParamName(), sp.TreatAsVarchar ? SqlDbType.Char : SqlDbType.NChar, 1);
            if (value == '\0')
                item.Value = System.DBNull.Value;
            else
                item.Value = value;
            return item;
        }

        /// <summary>
        /// Switches on slist.ImplMethod. Any enum value outside the three, such as one cast from an
        /// integer, throws NotImplementedException before anything is added.
        /// </summary>
        public static SqlParameter AddWithListValue(this SqlParameterCollection parameters, string paramName, SqlParameterAssistant.StringList slist)
        {
            switch (slist.ImplMethod)
            {
                case SqlParameterAssistant.ListParamMethod.TVP: return parameters.AddWithListValueTVP(paramName, slist);
                case SqlParameterAssistant.ListParamMethod.XML: return parameters.AddWithListValueXML(paramName, slist);
                case SqlParameterAssistant.ListParamMethod.JSON: return parameters.AddWithListValueJSON(paramName, slist);
                default: throw new NotImplementedException("Unknown or not implemented parameter method");
            }
        }

        /// <summary>
        /// Integer counterpart of the StringList switch, with the same routing and the same
        /// exception.
        /// </summary>
        public static SqlParameter AddWithListValue(this SqlParameterCollection parameters, string paramName, SqlParameterAssistant.IntList ilist)
        {
            switch (ilist.ImplMethod)
            {
                case SqlParameterAssistant.ListParamMethod.TVP: return parameters.AddWithListValueTVP(paramName, ilist);
                case SqlParameterAssistant.ListParamMethod.XML: return parameters.AddWithListValueXML(paramName, ilist);
                case SqlParameterAssistant.ListParamMethod.JSON: return parameters.AddWithListValueJSON(paramName, ilist);
                default: throw new NotImplementedException("Unknown or not implemented parameter method");
            }
        }

        /// <summary>
        /// The TVP builder gets the view, TableType and SortColumns, the XML builder gets only the
        /// view, and JSON goes through the reflective helper below.
        /// </summary>
        public static SqlParameter AddWithDataView(this SqlParameterCollection parameters, string paramName, SqlParameterAssistant.DataViewParam dvp)
        {
            switch (dvp.ImplMethod)
            {
                case SqlParameterAssistant.ListParamMethod.TVP: return ListParametersTVP.AddWithDataViewTVP(parameters, paramName, dvp.DV, dvp.TableType, dvp.SortColumns);
                case SqlParameterAssistant.ListParamMethod.XML: return ListParametersXML.AddWithDataViewXML(parameters, paramName, dvp.DV);
                case SqlParameterAssistant.ListParamMethod.JSON: return parameters._AddWithDataViewJSON(paramName, dvp);
                default: throw new NotImplementedException("Unknown or not implemented parameter method");
            }
        }

        /// <summary>
        /// StringList.TreatAsVarchar reaches this builder only, because the XML and JSON paths drop
        /// it.
        /// </summary>
        public static SqlParameter AddWithListValueTVP(this SqlParameterCollection parameters, string paramName, SqlParameterAssistant.StringList slist)
        {
            return ListParametersTVP.AddWithListTVP(parameters, paramName, slist.List, slist.TableType, slist.FieldName, slist.TreatAsVarchar);
        }

        public static SqlParameter AddWithListValueTVP(this SqlParameterCollection parameters, string paramName, SqlParameterAssistant.IntList ilist)
        {
            return ListParametersTVP.AddWithListTVP(parameters, paramName, ilist.List, ilist.TableType, ilist.FieldName);
        }

        public static SqlParameter AddWithListValueXML(this SqlParameterCollection parameters, string paramName, SqlParameterAssistant.StringList slist)
        {
            return ListParametersXML.AddWithListXML(parameters, paramName, slist.List, slist.TableType, slist.FieldName);
        }

        public static SqlParameter AddWithListValueXML(this SqlParameterCollection parameters, string paramName, SqlParameterAssistant.IntList ilist)
        {
            return ListParametersXML.AddWithListXML(parameters, paramName, ilist.List, ilist.TableType, ilist.FieldName);
        }

        /// <summary>
        /// Looks up the static AddWithListJSON(SqlParameterCollection, string, List&lt;string&gt;,
        /// string) on the resolved type and invokes it with the list and FieldName. An exception
        /// thrown inside it arrives wrapped in TargetInvocationException, and the "as" cast yields
        /// null for any result that is not a SqlParameter.
        /// </summary>
        public static SqlParameter AddWithListValueJSON(this SqlParameterCollection parameters, string paramName, SqlParameterAssistant.StringList slist)
        {
            if (SqlParameterAssistant.s_ListParametersJSON == null)
                throw new NotSupportedException("JSON parameters are not supported withuout dependency on .Net 3.5 and higher");
            else
                return SqlParameterAssistant.s_ListParametersJSON.GetMethod(
                    "AddWithListJSON",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(SqlParameterCollection), typeof(string), typeof(List<string>), typeof(string) },
                    null)
                    .Invoke(null, new object[] { parameters, paramName, slist.List, slist.FieldName }) as SqlParameter;
        }

        /// <summary>
        /// Same reflective call as the string overload, matched to the List&lt;int&gt; signature.
        /// </summary>
        public static SqlParameter AddWithListValueJSON(this SqlParameterCollection parameters, string paramName, SqlParameterAssistant.IntList ilist)
        {
            if (SqlParameterAssistant.s_ListParametersJSON == null)
            {
                throw new NotSupportedException("JSON parameters are not supported withuout dependency on .Net 3.5 and higher");
            }
            else
            {
                return SqlParameterAssistant.s_ListParametersJSON.GetMethod(
                    "AddWithListJSON",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(SqlParameterCollection), typeof(string), typeof(List<int>), typeof(string) },
                    null)
                    .Invoke(null, new object[] { parameters, paramName, ilist.List, ilist.FieldName }) as SqlParameter;
            }
        }

        /// <summary>
        /// JSON path for AddWithDataView. Only dvp.DV is passed, so TableType and SortColumns have
        /// no effect here.
        /// </summary>
        static SqlParameter _AddWithDataViewJSON(this SqlParameterCollection parameters, string paramName, SqlParameterAssistant.DataViewParam dvp)
        {
            if (SqlParameterAssistant.s_ListParametersJSON == null)
            {
                throw new NotSupportedException("JSON parameters are not supported withuout dependency on .Net 3.5 and higher");
            }
            else
            {
                return SqlParameterAssistant.s_ListParametersJSON.GetMethod(
                    "AddWithDataViewJSON",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(SqlParameterCollection), typeof(string), typeof(System.Data.DataView) },
                    null)
                    .Invoke(null, new object[] { parameters, paramName, dvp.DV }) as SqlParameter;
            }
        }

        /// <summary>
        /// nullValue is a sentinel the caller chooses: ("Qty", 0, 0) sends DBNull while ("Qty", 5,
        /// 0) sends 5, so the sentinel itself can never be sent as a number.
        /// </summary>
        public static SqlParameter AddWithIntValue(this SqlParameterCollection parameters, string paramName, int value, int nullValue)
        {
            SqlParameter item = parameters.Add(paramName.FixSqlParamName(), SqlDbType.Int);
            if (value != nullValue)
                item.Value = value;
            else
                item.Value = System.DBNull.Value;
            return item;
        }

        /// <summary>
        /// BigInt version of AddWithIntValue, with the same sentinel rule.
        /// </summary>
        public static SqlParameter AddWithLongValue(this SqlParameterCollection parameters, string paramName, Int64 value, Int64 nullValue)
        {
            SqlParameter item = parameters.Add(paramName.FixSqlParamName(), SqlDbType.BigInt);
            if (value != nullValue)
                item.Value = value;
            else
                item.Value = System.DBNull.Value;
            return item;
        }

        public static SqlParameter AddWithDateTimeValue(this SqlParameterCollection parameters, string paramName, DateTime value)
        {
            SqlParameter item = parameters.Add(paramName.FixSqlParamName(), SqlDbType.DateTime);
            // IsNullValue decides what counts as null, but DateTimeValue.InfinitePast is then
            // turned back into a real value. It is sent as a date, while any other value that
            // IsNullValue flags becomes DBNull.
            bool isNull = value.IsNullValue();
            if (isNull && value == DateTimeValue.InfinitePast) isNull = false;
            if (!isNull)
                item.Value = value;
            else
                item.Value = System.DBNull.Value;
            return item;
        }

        /// <summary>
        /// The query object fills the collection itself through AddCommandParameters.
        /// </summary>
        public static void LoadFromQueryObject(this SqlParameterCollection parameters, SqlDataAccessObject.Query query)
        {
            query.AddCommandParameters(parameters);
        }

        /// <summary>
        /// Passes the whole command to the query's AddCommandParameters overload, not just its
        /// Parameters collection.
        /// </summary>
        public static void AddParametersFromQueryObject(this SqlCommand cmd, SqlDataAccessObject.Query query)
        {
            query.AddCommandParameters(cmd);
        }
    }
}
