/*
 * Adapts the generic connection provider and connection assistant to ODBC. The provider adds a DSN
 * accessor over its keyed connection-string properties. The assistant binds parameters by adding
 * each value under its name, with null sent as DBNull, and offers a command builder that adds a
 * list of values under one shared parameter name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;

using EVRIVIK.Common;
using EVRIVIK.Configuration;

namespace EVRIVIK.DataAccess
{
    public class OdbcConnectionProvider : GenericConnectionProvider<OdbcConnectionProvider, OdbcConnectionAssistant, OdbcConnection, OdbcTransaction, OdbcCommand>
    {
        #region Constructors
        public OdbcConnectionProvider() { }
        public OdbcConnectionProvider(string connectionString) : base(connectionString) { }
        public OdbcConnectionProvider(ConfigurationNode cfg) : base(cfg) { }

        public OdbcConnectionProvider(System.Collections.Specialized.NameValueCollection nvc) : base(nvc) { }
        public OdbcConnectionProvider(Dictionary<string, string> props) : base(props) { }
        #endregion

        //odbc connection string specific properties
        public const string DSN_NAME = "DSN";
        /// <summary>
        /// Reads and writes the DSN key through the provider's indexer.
        /// </summary>
        public string DSN
        {
            get { return this[DSN_NAME]; }
            set { this[DSN_NAME] = value; }
        }
    }

    public class OdbcConnectionAssistant : ConnectionAssistant<OdbcConnectionProvider, OdbcConnectionAssistant, OdbcConnection, OdbcTransaction, OdbcCommand>
    {
        #region Constructors
        public OdbcConnectionAssistant(string strConnection) : base(strConnection) { }
        public OdbcConnectionAssistant(string strConnection, bool bTransaction) : base(strConnection, bTransaction) { }
        public OdbcConnectionAssistant(string strConnection, IsolationLevel iso) : base(strConnection, iso) { }
        #endregion

        /// <summary>
        /// Perform parameter binding upon the command object.
        /// </summary>
        protected override void BindParameters(OdbcCommand cmd, Dictionary<string, object> parms)
        {
            foreach (var kvp in parms)
            {
                // Null values become DBNull.Value, because a parameter whose Value is null is
                // treated as not supplied rather than sent as SQL NULL.
                cmd.Parameters.AddWithValue(kvp.Key, kvp.Value ?? DBNull.Value);
            }
        }

        public OdbcCommand CreateCommand(string strCommandText, string parameterName, List<object> parms)
        {
            OdbcCommand cmd = CreateCommand(strCommandText);

            // ODBC text commands bind by position to ? markers, so values are bound in list order
            // and the shared name does not tell them apart.
            foreach (object o in parms) cmd.Parameters.AddWithValue(parameterName, o ?? DBNull.Value);

            return cmd;
        }
    }
}
