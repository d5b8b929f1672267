/*
 * Extension methods for SqlCommand: one lets a SqlConnectionAssistant attach itself to the
 * command, and the other substitutes $(name) placeholders in the command text.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using EVRIVIK.Instrumentation;
using EVRIVIK.Common;


namespace EVRIVIK.DataAccess
{
    public static class SqlCommandAssistant
    {
        public static void AttachConnection(this SqlCommand cmd, SqlConnectionAssistant conn)
        {
            conn.AttachToCommand(cmd);
        }

        public static void ApplySQLCMDVariables(this System.Data.SqlClient.SqlCommand cmd, Dictionary<string, object> variables)
        {
            string cmdText = cmd.CommandText;
            foreach (var pd in variables)
            {
                string paramName = "$(" + pd.Key + ")";
                string paramValue = pd.Value == null ? "" : pd.Value.ToString();
                // Every occurrence is replaced as plain text and values are inserted unquoted, so
                // key Db with value Sales turns $(Db) into Sales, and a null value turns it into
                // nothing.
                cmdText = cmdText.Replace(paramName, paramValue);
            }
            cmd.CommandText = cmdText;
        }
    }

}
