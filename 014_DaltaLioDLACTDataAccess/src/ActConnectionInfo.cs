/*
 * Holds the settings for an ACT database connection as named attributes in the base
 * DAConnectionInfo store under the keys database, user and pwd, each read and written through the
 * base indexer. Validation runs the base checks first, then requires a non-empty database name.
 */
using System;
using DaltaLio.DL.DataAccess;
using EVRIVIK.Common;

namespace DaltaLio.DL.ACT.DataAccess
{
    public class ActConnectionInfo : DAConnectionInfo
    {
        private const String AttrDatabase = "database";
        private const String AttrUserId = "user";
        private const String AttrPassword = "pwd";

        public const String ValidExt = "pad";

        #region Contructors

        internal ActConnectionInfo()
        {
        }

        /// <summary>
        /// Assigns each value through its property, so all three go into the base attribute store
        /// under their keys.
        /// </summary>
        internal ActConnectionInfo(String strDatabase, String strUserId, String strPassword)
        {
            Database = strDatabase;
            UserId = strUserId;
            Password = strPassword;
        }

        internal ActConnectionInfo(String strConnectionString) : base(strConnectionString)
        {
        }

        #endregion Contructors

        #region Public Properties
        public String Database
        {
            get { return this[AttrDatabase]; }
            set { this[AttrDatabase] = value; }
        }

        public String UserId
        {
            get { return this[AttrUserId]; }
            set { this[AttrUserId] = value; }
        }

        public String Password
        {
            get { return this[AttrPassword]; }
            set { this[AttrPassword] = value; }
        }

        #endregion Public Properties


        /// <summary>
        /// Receives an attribute key; only the pwd key is given to the In check, so the password is
        /// the one value flagged as needing encryption.
        /// </summary>
        protected override bool EncryptionRequired(String param)
        {
            return param.In(AttrPassword);
        }


        public override bool Validate(ref String strErrorInfo)
        {
            // On a base failure this returns at once, leaving strErrorInfo as the base set it.
            if (!base.Validate(ref strErrorInfo))
            {
                return false;
            }

            if (this.Database.Length == 0)
            {
                strErrorInfo = "Database name is missing.";
                return false;
            }

            return true;
        }

    }
}
