/*
 * Hands out blocks of consecutive numeric IDs per token by keeping a "next ID" counter row for
 * each token in a maintenance table. The instance method reads the token's row on a locked
 * connection, returns its current value, and writes back that value plus the quantity before
 * committing, so the caller owns the range in between. The static overloads build a provider and
 * instance for one call. GenerateDatabaseStructure creates the maintenance table and allocation
 * procedure from embedded scripts, and AllocateIDsUsingProc does the allocation through that
 * procedure instead of through inline SQL.
 */
namespace EVRIVIK.DataAccess {
    using System;
    using System.Data;
    using System.Data.SqlClient;

    using EVRIVIK.Common;
    using EVRIVIK.Reflection;

    public class IDServer {
        /// <summary>
        /// Provider that each allocation opens its own connection from; the instance keeps no open
        /// connection between calls.
        /// </summary>
        private SqlConnectionProvider m_Conn;
        /// <summary>
        /// Maintenance table name, used both in the SQL text and as the lock target, and as the
        /// default token for AllocateID().
        /// </summary>
        private string m_MaintananceTable;

        public static long AllocateIDs(string strConnectionString, string strKeyMaintenanceTable, long lQty, long seedValue = 1) {
            return AllocateIDs(new SqlConnectionProvider(strConnectionString), strKeyMaintenanceTable, lQty, seedValue);
        }

        /// <summary>
        /// This overload passes the maintenance table name as the token, so the counter row is
        /// keyed by the table's own name.
        /// </summary>
        public static long AllocateIDs(SqlConnectionProvider conn, string strKeyMaintenanceTable, long lQty, long seedValue = 1) {
            IDServer idServer = new IDServer(conn, strKeyMaintenanceTable);
            return idServer.AllocateIDs(strKeyMaintenanceTable, lQty, seedValue);
        }

        public static long AllocateIDs(string strConnectionString, string strKeyMaintenanceTable, string token, long lQty, long seedValue = 1) {
            return AllocateIDs(new SqlConnectionProvider(strConnectionString), strKeyMaintenanceTable, token, lQty, seedValue);
        }

        /// <summary>
        /// Token overload: the counter row is chosen by the given token, while the table name only
        /// locates the table.
        /// </summary>
        public static long AllocateIDs(SqlConnectionProvider conn, string strKeyMaintenanceTable, string token, long lQty, long seedValue = 1) {
            IDServer idServer = new IDServer(conn, strKeyMaintenanceTable);
            return idServer.AllocateIDs(token, lQty, seedValue);
        }

        public IDServer(SqlConnectionProvider connProvider, string strKeyMaintenanceTable) {
            m_Conn = connProvider;
            m_MaintananceTable = strKeyMaintenanceTable;
        }

        /// <summary>
        /// With no token, the table name is the token, matching the static overloads that take no
        /// token.
        /// </summary>
        public long AllocateID() {
            return AllocateID(m_MaintananceTable);
        }

        /// <summary>
        /// A single ID is a block of one: the stored counter advances by 1 and its old value is
        /// returned.
        /// </summary>
        public long AllocateID(string token) {
            return AllocateIDs(token, 1);
        }

        /// <summary>
        /// Allocate an array of IDs for a given token.
        /// </summary>
        /// <param name="token">The token that identifies the automatically incremented field.</param>
        /// <param name="lQty">The number of IDs to be allocated.</param>
        /// <returns>The first of an array of IDs that have just been allocated.</returns>
        public long AllocateIDs(string token, long lQty, long seedValue = 1) {
            // The connection assistant lives for the whole read, update and commit, so all three
            // happen on one connection.
            using (SqlConnectionAssistant connAssistant = m_Conn.Connect(true)) {
                long lNextID;
                long lNewNextID;
                // The lock is taken before the fetch, so whatever it holds spans both the read and
                // the later write of the counter.
                connAssistant.LockConnection(m_MaintananceTable);

                //Fetch the next key for the requested token
                DataTable dt = new DataTable();
                // The table name is spliced into the text because identifiers can't be SQL
                // parameters; only the token is passed as a parameter.
                string sqlFetch = string.Format(@"select * from {0} where token=@token", m_MaintananceTable);
                using (SqlCommand cmdFetch = connAssistant.CreateCommand(sqlFetch)) {
                    using (SqlDataAdapter adpKey = new SqlDataAdapter(cmdFetch)) {
                        cmdFetch.Parameters.Add("@token", SqlDbType.VarChar).Value = token;
                        // FillSchema loads the source column types first, so the nextid value
                        // comes back typed from the table definition.
                        adpKey.FillSchema(dt, SchemaType.Source);
                        adpKey.Fill(dt);
                    }
                }

                lNextID = -1;
                lNewNextID = -1;

                // No row yet means the token is new and starts at seedValue; e.g. seed 1, qty 5
                // returns 1 and the upsert inserts nextid 6.
                if (dt.Rows.Count == 0) {
                    lNextID = seedValue;
                } else {
                    // The cast to long requires the nextid column to hold a bigint; e.g. stored
                    // 100 with qty 5 returns 100, stores 105, and the caller owns 100 to 104.
                    lNextID = (long)dt.Rows[0].AssistedDataRow()["nextid"];
                }

                //Update the last key value
                lNewNextID = lNextID + lQty;
                // One batch updates the row if the token exists and inserts it otherwise, covering
                // both outcomes of the fetch above.
                string sqlUpdate = string.Format(@"
if exists (select 1 from {0} where token=@token)
begin
    update {0} set nextID=@nextid where token=@token
end
else
begin
    insert into {0} (token,nextid) values (@token,@nextid)
end
                    ", m_MaintananceTable);

                using (SqlCommand cmdUpdate = connAssistant.CreateCommand(sqlUpdate)) {
                    cmdUpdate.Parameters.Add("@token", SqlDbType.VarChar).Value = token;
                    cmdUpdate.Parameters.Add("@nextid", SqlDbType.BigInt).Value = lNewNextID;
                    cmdUpdate.ExecuteNonQuery();
                }

                // The new counter is committed before the old value is returned, so a returned
                // block is already recorded as used.
                connAssistant.Commit();

                //Return the key
                return lNextID;
            }
        }

        /// <summary>
        /// Generates the necessary database components needed by IDServer.
        /// </summary>
        /// <param name="conn">The SqlConnectionProvider object that represents the database.</param>
        /// <param name="strSchema">The database schema under which to run the script.</param>
        /// <param name="strKeyMaintenanceTable">The IDServer maintenance table</param>
        /// <param name="strProcedure">The AllocateIDs stored procedure</param>
        public static void GenerateDatabaseStructure(SqlConnectionProvider conn, string strSchema = "", string strKeyMaintenanceTable = "IDServer", string strProcedure = "AllocateIDs", bool bCreateTable = false) {
            // The schema is taken from the table name if it names one, otherwise from strSchema,
            // and finally falls back to "dbo".
            SqlDataPersistenceAssistant.TableReference tableAuto = null;
            SqlDataPersistenceAssistant.TableReference proc = null;

            tableAuto = new SqlDataPersistenceAssistant.TableReference(strKeyMaintenanceTable);

            if (tableAuto.Schema.IsNullOrEmpty()) {
                tableAuto.Schema = strSchema;
            }

            if (tableAuto.Schema.IsNullOrEmpty()) {
                tableAuto.Schema = "dbo";
            }


            // An empty procedure name skips the procedure script; a procedure without its own
            // schema uses the table's schema.
            if (!strProcedure.IsNullOrEmpty()) {
                proc = new SqlDataPersistenceAssistant.TableReference(strProcedure);
                if (proc.Schema.IsNullOrEmpty()) {
                    proc.Schema = tableAuto.Schema;
                }
            }

            if (bCreateTable) {
                // The table script is formatted with {0} as schema and {1} as table name.
                string sql = ResourceStream.ReadResource(typeof(IDServer), "Scripts.IDServer.sql");
                sql = string.Format(sql, tableAuto.Schema, tableAuto.Table);

                using (SqlConnection conh = conn.CreateConnection(true)) {
                    // Each script runs on its own connection, and the provider's connection is
                    // released even when the batch throws.
                    try { SqlConnectionAssistant.ExecuteBatch(sql, conh); } finally { conn.ReleaseConnection(); }
                }
            }

            if (proc != null) {
                string sql = ResourceStream.ReadResource(typeof(IDServer), "Scripts.AllocateIDs.sql");
                // The procedure script gets {0} and {1} as the procedure's schema and name, and
                // {2} and {3} as the table's schema and name.
                sql = string.Format(sql, proc.Schema, proc.Table, tableAuto.Schema, tableAuto.Table);

                using (SqlConnection conh = conn.CreateConnection(true)) {
                    try { SqlConnectionAssistant.ExecuteBatch(sql, conh); } finally { conn.ReleaseConnection(); }
                }
            }

        }

        public static long AllocateIDsUsingProc(string strConnectionString, string strProcedureName, string strToken, long lQty, bool bSafe = true) {
            return AllocateIDsUsingProc(new SqlConnectionProvider(strConnectionString), strProcedureName, strToken, lQty, bSafe);
        }

        /// <summary>
        /// The procedure called is the given name plus "_Scalar"; e.g. "AllocateIDs" runs
        /// "AllocateIDs_Scalar", which returns the first ID as one value.
        /// </summary>
        public static long AllocateIDsUsingProc(SqlConnectionProvider conn, string strProcedureName, string strToken, long lQty, bool bSafe = true) {
            using (SqlConnectionAssistant connAssist = conn.Connect(true)) {
                using (SqlCommand cmd = connAssist.CreateCommand(strProcedureName + "_Scalar")) {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@token", strToken);
                    cmd.Parameters.AddWithValue("@qty", lQty);
                    // @safeTransaction is only sent when bSafe is false, so otherwise the
                    // procedure's own default applies.
                    if (!bSafe) {
                        cmd.Parameters.AddWithValue("@safeTransaction", false);
                    }

                    Object retVal = cmd.ExecuteScalar();
                    connAssist.Commit();
                    // The scalar is committed before being converted and returned as the first ID
                    // of the block.
                    return (long)retVal.AssistedObjectValue();
                }
            }
        }
    }

}
