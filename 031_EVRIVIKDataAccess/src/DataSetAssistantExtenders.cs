using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// Extension shortcuts that forward to DataSetAssistant and SqlDataPersistenceAssistant so
    /// callers can write them as member calls on tables, rows and sets.
    /// </summary>
    public static class DataSetAssistantExtenders
    {
        #region DataRow / DataTable / DataSet
        /// <summary>
        /// Returns the DataSet containing the DataTable identified by the argument, cast to T, or null if none.
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static T GetDataSet<T>(this DataTable dt)
            where T:DataSet
        {
            if (dt == null)
                return null;
            // The "as" cast yields null both when the table belongs to no DataSet and when its
            // DataSet is not a T.
            return dt.DataSet as T;
        }
        /// <summary>
        /// Returns the DataSet containing the DataTable owning the DataRow identified by the argument, cast to T, or null if none.
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        public static T GetDataSet<T>(this DataRow dr)
            where T:DataSet
        {
            if (dr == null)
                return null;
            // A detached row still has its Table, so this reaches the same null-or-cast outcome as
            // the table overload.
            return DataSetAssistantExtenders.GetDataSet<T>(dr.Table);
        }
        /// <summary>
        /// Executes a FillSchema operation on the argument SqlDataAdapter.
        /// When the SchemaType argument is SchemaType.Source, the seed and step of the first AutoIncrement column are set to -1,
        /// and, unless the SelectCommand is a StoredProcedure, the table-wise defaults are queried and applied to the table being handled.
        /// Table defaults may contain defaults for columns not in the query.
        /// </summary>
        /// <param name="da"></param>
        /// <param name="dt"></param>
        /// <param name="st"></param>
        public static void FillSchemaEx(this SqlDataAdapter da, DataTable dt, SchemaType st)
        {
            da.FillSchema(dt, st);
            if (st == SchemaType.Source)
            {
                foreach (DataColumn c in dt.Columns)
                {
                    if (c.AutoIncrement)
                    {
                        // Negative seed and step keep client-side keys for new rows from clashing
                        // with positive keys already stored in the database.
                        c.AutoIncrementSeed = -1;
                        c.AutoIncrementStep = -1;
                        // Only the first AutoIncrement column is changed; any later ones keep the
                        // schema's seed and step.
                        break;
                    }
                }
                // Table defaults are queried from the select command, which is skipped for stored
                // procedures, whose text is a procedure name rather than a query.
                if (da.SelectCommand.CommandType != CommandType.StoredProcedure)
                {
                    var defaultValues = SqlDataPersistenceAssistant.TableDefaults(da.SelectCommand);
                    // A null result means no defaults were obtained, and the table is left with
                    // the schema as filled.
                    if( defaultValues != null )
                        SqlDataPersistenceAssistant.ApplyTableDefaults(defaultValues, dt, false, true);
                }
            }
        }
        /// <summary>
        /// returns the first row in the table or null if the table is empty
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DataRow FirstRow(this DataTable dt)
        {
            // A null table is treated as empty, so callers need no separate null check.
            if (dt == null || dt.Rows.Count == 0)
                return null;
            return dt.Rows[0];
        }
        /// <summary>
        /// returns the first row in the enumeration argument or null if there are none
        /// </summary>
        /// <param name="drs"></param>
        /// <returns></returns>
        public static DataRow FirstRow(this DataRow[] drs)
        {
            // Null and zero-length arrays both yield null rather than throwing.
            if (drs == null || drs.Length == 0)
                return null;
            return drs[0];
        }
        /// <summary>
        /// Identifies the table columns with default value clauses and sets each NULL value to the corresponding default value.
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="ca"></param>
        /// <param name="tableExpression"></param>
        public static void ApplyDefaults(this DataTable dt, SqlConnectionAssistant ca, string tableExpression)
        {
            // The expression is wrapped in a TableReference so the defaults are looked up for that
            // table through the given connection assistant.
            SqlDataPersistenceAssistant.ApplyTableDefaults(ca, new SqlDataPersistenceAssistant.TableReference(tableExpression), dt);
        }
        /// <summary>
        /// Assigns default values to fields in the target argument if they contain NULLS.
        /// The default values may be acquired with SqlDataPersistenceAssistant.TableDefaults
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="defaultValues"></param>
        public static void ApplyDefaults(this DataTable dt, Dictionary<string, object> defaultValues)
        {
            // Uses the same flags as FillSchemaEx, so a dictionary fetched once with TableDefaults
            // can be reused here.
            SqlDataPersistenceAssistant.ApplyTableDefaults(defaultValues, dt, false, true);
        }
        /// <summary>
        /// Assigns default values to fields in the target arguments if they contain NULLS.
        /// The default values may be acquired with SqlDataPersistenceAssistant.TableDefaults
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="defaultValues"></param>
        public static void ApplyDefaults(this DataRow dr, Dictionary<string, object> defaultValues)
        {
            SqlDataPersistenceAssistant.ApplyTableDefaults(defaultValues, dr);
        }
        public static bool IsEmpty(this DataTable dt)
        {
            return DataSetAssistant.IsEmpty(dt);
        }
        public static bool IsEmpty(this DataSet ds)
        {
            return DataSetAssistant.IsEmpty(ds);
        }
        public static bool IsEmpty(this DataSet ds, string strTableName)
        {
            return DataSetAssistant.IsEmpty(ds, strTableName);
        }
        public static bool IsEmpty(this DataSet ds, int nTable)
        {
            return DataSetAssistant.IsEmpty(ds, nTable);
        }
        #endregion
    }
}
