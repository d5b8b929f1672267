/*
 * Holds what the Jet and ACE file database providers share: InitPresetProperties sets the Jet 4.0
 * provider name as the default, the two properties read and write named connection-string entries
 * through the inherited indexer, and IsConnectionStringValid adds file and provider checks once
 * the base checks pass.
 */
using EVRIVIK.Configuration;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// Base connection provider for file databases opened through the Jet / ACE OLE DB engine
    /// </summary>
    public abstract class MSJetDatabaseConnectionProvider : OleDbConnectionProvider
    {
        /// <summary>
        /// Derived ACE classes call the base preset and then assign the 2007 name, so the Jet 4.0
        /// default set here is replaced for them.
        /// </summary>
        public const string ProviderVersionMSJet2003 = "Microsoft.Jet.OLEDB.4.0";
        public const string ProviderVersionMSJet2007 = "Microsoft.ACE.OLEDB.12.0";

        protected const string FILENAME_ATTR = "Data Source";
        protected const string TIMEOUT_ATTR = "Connect Timeout";
        protected const string PROVIDER_ATTR = "Provider";

        protected MSJetDatabaseConnectionProvider() { }
        protected MSJetDatabaseConnectionProvider(string connectionString) : base(connectionString) { }
        protected MSJetDatabaseConnectionProvider(ConfigurationNode cfg) : base(cfg) { }
        protected MSJetDatabaseConnectionProvider(NameValueCollection nvc) : base(nvc) { }
        protected MSJetDatabaseConnectionProvider(Dictionary<string, string> props) : base(props) { }

        protected override void InitPresetProperties()
        {
            base.InitPresetProperties();
            // Set after the base presets so this default is not undone by them.
            Provider = ProviderVersionMSJet2003;
        }

        /// <summary>
        /// Gets or sets the name of the database file.
        /// </summary>
        /// <value>The database file name.</value>
        public string DatabaseFileName
        {
            get { return this[FILENAME_ATTR]; }
            set { this[FILENAME_ATTR] = value; }
        }

        /// <summary>
        /// Gets or sets the OLE DB provider.
        /// </summary>
        /// <value>The OLE DB provider.</value>
        public string OleDbProvider
        {
            get { return this["Provider"]; }
            set { this["Provider"] = value; }
        }

        /// <summary>
        /// Checks stop at the first failure and leave its message in reason: the base rules first,
        /// then a set Data Source entry, then a non-empty Provider entry.
        /// </summary>
        protected override bool IsConnectionStringValid(ref string reason)
        {
            if (!base.IsConnectionStringValid(ref reason))
                return false;

            if (!IsPropertySet(FILENAME_ATTR))
            {
                reason = "Database file name is missing.";
                return false;
            }

            if (OleDbProvider.Length == 0)
            {
                reason = "Provider version is missing.";
                return false;
            }

            return true;
        }
    }
}
