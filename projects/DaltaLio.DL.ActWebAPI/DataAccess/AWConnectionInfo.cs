/*
 * Gives typed access to the URL, User, Password and Database attributes kept by the base
 * connection-info indexer. Password is the one attribute marked as needing encryption. Validate
 * runs the base checks first, then requires URL, Database and User in that order, and reports only
 * the first one missing.
 */
using EVRIVIK.Common;
using EVRIVIK.Security;
using DaltaLio.DL.DataAccess;

namespace DaltaLio.DL.ActWebAPI.DataAccess
{
	/// <summary>
	/// Summary description for AWConnectionInfo.
	/// </summary>
	public class AWConnectionInfo : DAConnectionInfo
	{
		const string AttrURL									= "URL";
		const string AttrUser                                   = "User";
		const string AttrPassword								= "Password";
        const string AttrDatabase                               = "Database";

        public string URL { get { return base[AttrURL]; } set { base[AttrURL] = value; } }
        public string User { get { return base[AttrUser]; } set { base[AttrUser] = value; } }
        public string Password { get { return base[AttrPassword]; } set { base[AttrPassword] = value; } }
        public string Database { get { return base[AttrDatabase]; } set { base[AttrDatabase] = value; } }

        /// <summary>
        /// Only the Password attribute needs encryption; the other three do not.
        /// </summary>
        protected override bool EncryptionRequired(string param)
        {
            return param.In(AttrPassword);
        }

        internal AWConnectionInfo(){}

        /// <summary>
        /// Writes through the properties, so each value lands in the base attribute store.
        /// </summary>
        internal AWConnectionInfo(string url, string user, string password, string database)
        {
            URL = url;
            User = user;
            Password = password;
            Database = database;
        }

        /// <summary>
        /// Attribute values come from parsing the connection string in the base class.
        /// </summary>
        internal AWConnectionInfo(string strConnectionString)
            : base(strConnectionString)
        {
        }

        public override bool Validate(ref string strErrorInfo)
        {
            // Checks stop at the first failure. If both URL and User are empty, only "URL is
            // missing." is reported, and Password is never required.
            if ( !base.Validate(ref strErrorInfo) ) return false;
            if (URL.IsNullOrEmpty())
            {
                strErrorInfo = "URL is missing.";
                return false;
            }
            if (Database.IsNullOrEmpty())
            {
                strErrorInfo = "Database is missing.";
                return false;
            }
            if (User.IsNullOrEmpty())
            {
                strErrorInfo = "User is missing.";
                return false;
            }

            return true;
        }
    }
}
