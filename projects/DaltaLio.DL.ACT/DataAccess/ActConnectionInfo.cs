/*
 * Holds the settings for opening an Act database as named attributes on the DAConnectionInfo base:
 * database, user, password and contact group. Each property reads and writes the base indexer
 * under its own key.
 */
using DaltaLio.DL.DataAccess;
using EVRIVIK.Common;

namespace DaltaLio.DL.ACT.DataAccess
{
    public class ActConnectionInfo : DAConnectionInfo
    {
        private const string AttrDatabase = "database";
        private const string AttrUserId = "user";
        private const string AttrPassword = "pwd";
        private const string AttrContactGroup = "group";

        public const string ValidExt = "pad";

        public string Database
        {
            get { return this[AttrDatabase]; }
            set { this[AttrDatabase] = value; }
        }

        public string UserId
        {
            get { return this[AttrUserId]; }
            set { this[AttrUserId] = value; }
        }

        public string Password
        {
            get { return this[AttrPassword]; }
            set { this[AttrPassword] = value; }
        }

        public string Group
        {
            get { return this[AttrContactGroup]; }
            set { this[AttrContactGroup] = value; }
        }

        /// <summary>
        /// Only the password attribute is marked for encryption by the base class.
        /// </summary>
        protected override bool EncryptionRequired(string param)
        {
            return ((object)param).In(AttrPassword);
        }

        internal ActConnectionInfo()
        {
        }

        internal ActConnectionInfo(string strDatabase, string strUserId, string strPassword, string strGroup)
        {
            Database = strDatabase;
            UserId = strUserId;
            Password = strPassword;
            Group = strGroup;
        }

        /// <summary>
        /// Attribute values are parsed from the connection string by the base constructor.
        /// </summary>
        internal ActConnectionInfo(string strConnectionString) : base(strConnectionString)
        {
        }

        /// <summary>
        /// Base checks run first and their failure is returned as is; an empty Database name then
        /// fails with its own message.
        /// </summary>
        public override bool Validate(ref string strErrorInfo)
        {
            if (!base.Validate(ref strErrorInfo))
                return false;
            if (Database.Length == 0)
            {
                strErrorInfo = "Database name is missing.";
                return false;
            }
            return true;
        }
    }
}
