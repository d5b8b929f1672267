using EVRIVIK.Common;
using EVRIVIK.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;


namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// Connection provider for MS Access databases (Jet Engine)
    /// </summary>
    public class MSAccessConnectionProvider : MSJetDatabaseConnectionProvider
    {
        private const string USER_ATTR = "User Id";
        private const string PWD_ATTR = "Password";
        private const string PWD_ONLY_ATTR = "Jet OLEDB:Database Password";

        public MSAccessConnectionProvider() { }
        public MSAccessConnectionProvider(string connectionString) : base(connectionString) { }
        public MSAccessConnectionProvider(ConfigurationNode cfg) : base(cfg) { }
        public MSAccessConnectionProvider(NameValueCollection nvc) : base(nvc) { }
        public MSAccessConnectionProvider(Dictionary<string, string> props) : base(props) { }

        /// <summary>
        /// Gets or sets the user id on the Jet Access engine.
        /// </summary>
        /// <value>The user id.</value>
        public string User
        {
            get { return this[USER_ATTR]; }
            // Setting the user while a password is set moves that password to the key that matches
            // the new user state.
            set
            {
                this[USER_ATTR] = value;
                if (Password.IsNotEmpty())
                    HandlePasswordOnlyCase();
            }
        }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>The password.</value>
        public string Password
        {
            // Returns the user password if one is set, otherwise the database-only password.
            get
            {
                string strPass = this[PWD_ATTR];
                string strPassOnly = this[PWD_ONLY_ATTR];
                string s = ValueAssistant.Coalesce(strPass, strPassOnly);
                return s;
            }
            set
            {
                // The key depends on User at the time of the call. Setting Password before User
                // can therefore leave it under the database-password key until the next rebalance.
                this[User.IsNullOrEmpty() ? PWD_ONLY_ATTR : PWD_ATTR] = value;
            }
        }

        /// <summary>
        /// If User is blank and Jet OLEDB:Database Password is specified, then
        /// behaviour of OLE DB provider on Access is inconsistent. In this case we need to swap:
        /// move Jet OLEDB:Database Password to Password
        /// Otherwise, if User is not blank and Password property is not blank, move
        /// the Password to Jet OLEDB:Database Password property
        /// </summary>
        private void HandlePasswordOnlyCase()
        {
            string pwd = Password;

            // if user is not specified...
            if (User.IsNullOrEmpty())
            {
                this[PWD_ATTR] = "";                                 // remove user password
                this[PWD_ONLY_ATTR] = pwd;                           // set Jet OLEDB:Database Password to a non-empty password
            }
            else
            {
                this[PWD_ONLY_ATTR] = "";                                // remove Jet OLEDB:Database Password in this case.
                this[PWD_ATTR] = pwd;                                // set user password
            }
        }
        /// <summary>
        /// Only provider, file name, user and the two password keys are accepted. The comparison is
        /// case-insensitive.
        /// </summary>
        protected override bool IsPropertyValid(string strProp, string strValue)
        {
            return strProp.ToUpper().In("Provider".ToUpper(), FILENAME_ATTR.ToUpper(), USER_ATTR.ToUpper(), PWD_ATTR.ToUpper(), PWD_ONLY_ATTR.ToUpper());
        }

        protected override NameValueCollection BuildConnectionStringElements(bool bSecure)
        {
            // The passwords are rebalanced just before the base class builds the elements, so the
            // order in which User and Password were set does not matter.
            HandlePasswordOnlyCase();
            return base.BuildConnectionStringElements(bSecure);
        }
    }
}
