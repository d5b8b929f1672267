using System;

/*
* This class implements the default exception-catching mechanism of the Sqlite class library, and
*   also provides exception handling for other objects within the scope of the library.
*/
namespace Evrivik.Data.SqliteClient
{
    /// <summary>
    /// Result defaults to Error unless it is given explicitly.
    /// </summary>
    public sealed class SqliteException : Exception
    {
        SqliteResult _result = SqliteResult.Error;

        public SqliteResult Result
        {
            get
            {
                return _result;
            }
        }

        public SqliteException()
            : base()
        {
        }

        public SqliteException(SqliteResult result)
            :base()
        {
            _result = result;
        }

        public SqliteException(string error)
            : base(error)
        {
        }

        public SqliteException(SqliteResult result, string error)
            : base(error)
        {
            _result = result;
        }

        public override string ToString()
        {
            // Appends the result code so logs show the native status.
            return base.ToString() + "\r\nSqlite Result: " + _result.ToString();
        }
    }
}
