/*
 * Builds the extra text logged for a SqlException, one tab-indented field per line: class, state,
 * error code, number, the failing procedure and its line, server and source.
 */
using System;
using EVRIVIK.Instrumentation;
using EVRIVIK.Common;
using static EVRIVIK.Instrumentation.ExceptionInstrumentation;
using System.Data.SqlClient;

namespace EVRIVIK.DataAccess
{
    [ExceptionOwner]
    public static class SqlLoggingExtenders
    {
        [AdditionalDetailsHandler(typeof(SqlException))]
        internal static string SqlExceptionAdditionalDetails(Exception ex)
        {
            // The cast throws InvalidCastException for any other exception type.
            SqlException sqlEx = (SqlException)ex;
            // When Procedure is empty, the literal <script code> is printed in its place.
            string stmt = EVRIVIK.Common.StringExtenders.IsNullOrEmpty(sqlEx.Procedure) ? "<script code>" : sqlEx.Procedure;
            // ErrorCode is printed as eight hex digits, so -2146232060 becomes 80131904.
            string sqlex =
                "\tClass: " + sqlEx.Class.ToString() + ";\n"
                + "\tState: " + sqlEx.State.ToString() + ";\n"
                + "\tError code: " + sqlEx.ErrorCode.ToString("X8") + ";\n"
                + "\tNumber: " + sqlEx.Number.ToString() + ";\n"
                + "\tProcedure or statement: " + stmt + " (line " + sqlEx.LineNumber.ToString() + ")" +
                "\tServer: " + sqlEx.Server + ";\n"
                + "\tSource: " + sqlEx.Source + ";\n"
                ;

            return "Additional Details: \n" + sqlex;
        }
    }


}
