/*
 * Adapts the generic connection provider and connection assistant to OLE DB. The provider rejects
 * a connection string without a Provider key. The assistant builds commands from parallel lists of
 * names, types and optional values, refuses dictionary-based named binding, and runs scripts
 * directly on a connection with an optional transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

using EVRIVIK.Common;
using EVRIVIK.Configuration;

namespace EVRIVIK.DataAccess
{
    public class OleDbConnectionProvider : GenericConnectionProvider<OleDbConnectionProvider, OleDbConnectionAssistant, OleDbConnection, OleDbTransaction, OleDbCommand>
    {
        #region Constructors
        public OleDbConnectionProvider() { }
        public OleDbConnectionProvider(string connectionString) : base(connectionString) { }

        public OleDbConnectionProvider(ConfigurationNode cfg) : base(cfg) { }

        public OleDbConnectionProvider(System.Collections.Specialized.NameValueCollection nvc) : base(nvc) { }
        public OleDbConnectionProvider(Dictionary<string, string> props) : base(props) { }
        #endregion

        //ole db connection string specific properties
        protected const string PROVIDER_NAME = "Provider";
        public string Provider
        {
            get { return this[PROVIDER_NAME]; }
            set { this[PROVIDER_NAME] = value; }
        }

        #region private methods
        /// <summary>
        /// Sets reason and returns false when Provider is unset; any other set of properties passes
        /// this check.
        /// </summary>
        protected override bool IsConnectionStringValid(ref string reason)
        {
            if (!IsPropertySet(PROVIDER_NAME))
            {
                reason = "Provider is missing.";
                return false;
            }

            return true;
        }
        #endregion
    }

    public class OleDbConnectionAssistant : ConnectionAssistant<OleDbConnectionProvider, OleDbConnectionAssistant, System.Data.OleDb.OleDbConnection, System.Data.OleDb.OleDbTransaction, System.Data.OleDb.OleDbCommand>
    {
        #region Constructors
        public OleDbConnectionAssistant(string strConnection) : base(strConnection) { }
        public OleDbConnectionAssistant(string strConnection, bool bTransaction) : base(strConnection, bTransaction) { }
        public OleDbConnectionAssistant(string strConnection, System.Data.IsolationLevel iso) : base(strConnection, iso) { }
        #endregion

        /// <summary>
        /// The three lists are read by the same index, so lstOleDbType and any values list must be
        /// at least as long as lstParms; when values is null the parameters are typed but left
        /// without values, and null entries become DBNull.
        /// </summary>
        public OleDbCommand CreateCommand(string strCommandText, List<string> lstParms, List<OleDbType> lstOleDbType, List<Object> values = null)
        {
            var cmd = base.CreateCommand(strCommandText);

            for (int i = 0; i < lstParms.Count; i++)
            {
                OleDbParameter p = cmd.Parameters.Add(lstParms[i], lstOleDbType[i]);
                if (values != null) p.Value = values[i] ?? DBNull.Value;
            }

            return cmd;
        }

        /// <summary>
        /// Dictionary binding always throws here; parameters are built through CreateCommand
        /// instead.
        /// </summary>
        protected override void BindParameters(OleDbCommand cmd, Dictionary<string, object> parms)
        {
            throw new NotImplementedException("OLE DB does not support named parameters");
        }

        /// <summary>
        /// The transaction is attached only when one is given; the command is disposed after
        /// ExecuteNonQuery, and its row count is discarded.
        /// </summary>
        public static void ExecuteScript(string script, OleDbConnection con, OleDbTransaction trans)
        {
            using (var cmd = new OleDbCommand(script, con))
            {
                if (trans != null) cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
        }

        public static void ExecuteScript(string script, OleDbConnection con)
        {
            // The cast selects the three-argument overload with no transaction.
            ExecuteScript(script, con, (OleDbTransaction)null);
        }
    }
}
