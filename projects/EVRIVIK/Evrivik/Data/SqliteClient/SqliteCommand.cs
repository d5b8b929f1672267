/*
 * Executes SQL text against the native handle held by a SqliteConnection. ExecuteNonQuery prepares
 * the text, binds the parameter collection by position and steps through all rows. It then
 * finalizes the statement and returns the connection's change count. ExecuteReader runs nothing
 * itself: it hands the command to a SqliteDataReader, which prepares on its first Read and marks
 * the connection Executing until it is closed. Both paths refuse to run while the connection is
 * Closed or Executing, and ExecuteScalar is built on the reader path.
 */
using System;
using System.Data.SqlClient;
using System.ComponentModel;
using System.Data;

/*
* This class implements IDbCommand and all its methods
*/
namespace Evrivik.Data.SqliteClient
{
    using System.Data;
    using System.ComponentModel;

    public sealed class SqliteCommand : Component, IDbCommand, ICloneable
    {
        string _commandText = "";
        SqliteConnection _connection;
        SqliteParameterCollection _parameters = new SqliteParameterCollection();
        SqliteTransaction _transact;
        /// <summary>
        /// Written by each Prepare; _tail receives the SQL after the first statement, and that
        /// remainder is never run.
        /// </summary>
        IntPtr _statement = IntPtr.Zero, _tail = IntPtr.Zero;
        int _commandTimeout = 0;

        #region SqliteCommand Members
        public SqliteCommand()
        {
        }

        public SqliteCommand(string cmdText)
        {
            _commandText = cmdText;
        }

        public SqliteCommand(string cmdText, SqliteConnection connection)
        {
            _commandText = cmdText;
            _connection = connection;
        }

        internal SqliteCommand(SqliteConnection connection)
        {
            _connection = connection;
        }
        #endregion

        #region IDbCommand Members
        public void Cancel()
        {
            throw new SqliteException("Currently not supported.");
        }

        public string CommandText
        {
            get
            {
                return _commandText;
            }
            set
            {
                _commandText = value;
            }
        }

        public int CommandTimeout
        {
            get
            {
                return _commandTimeout;
            }
            set
            {
                _commandTimeout = value;
            }
        }

        public CommandType CommandType
        {
            get
            {
                return CommandType.Text;
            }
            set
            {
                throw new SqliteException("Only Text Commant Type is currently supported.");
            }
        }

        /// <summary>
        /// Requires Connection to be set; with a null connection the first state check throws
        /// NullReferenceException.
        /// </summary>
        public int ExecuteNonQuery()
        {
            if (_connection.State == ConnectionState.Executing)
                throw new SqliteException("Connection is still executing an SQL Command. Close any existing data readers first.");
            if (_connection.State == ConnectionState.Closed)
                throw new SqliteException("Connection is closed. Cannot execute SQL Command.");

            Prepare();
            // Binding is positional: the first parameter in the collection fills SQLite position
            // 1, whatever its ParameterName is.
            int pindex = 1;
            foreach (SqliteParameter parameter in _parameters)
                BindParameter(parameter, pindex++);

            // Result rows are discarded; the loop stops on Done or on any error code.
            while (Sqlite.sqlite3_step(_statement) == SqliteResult.Row)
            {
            }
            // Finalize reports the error from a failing step, so a failed execution is detected
            // here rather than inside the loop.
            SqliteResult r = Sqlite.sqlite3_finalize(_statement);
            if (r != SqliteResult.OK)
                throw new SqliteException("Error executing sql statement.");

            // For a statement that changes no rows, such as a SELECT, this still returns the count
            // left by the last INSERT, UPDATE or DELETE on the connection.
            return Sqlite.sqlite3_changes(_connection.DatabasePtr);
        }

        public void Prepare()
        {
            // Passes a negative length so the text is read up to its terminating null.
            if (Sqlite.sqlite3_prepare(_connection.DatabasePtr, _commandText, -1, out _statement, out _tail) != SqliteResult.OK)
                throw new SqliteException("Error in sql statement.");
        }

        /// <summary>
        /// Accepts only DbType.Binary parameters, whose Value must be a byte[] and whose Size is
        /// passed as the byte count; any other DbType throws.
        /// </summary>
        private void BindParameter(SqliteParameter parameter, int index)
        {
            // Passing -1 as the destructor asks SQLite to copy the bytes during the call, so the
            // managed array is not referenced afterward.
            if (parameter.DbType == System.Data.DbType.Binary)
                Sqlite.sqlite3_bind_blob(_statement, index, (byte[])parameter.Value, parameter.Size, new IntPtr(-1));
            else
                throw new SqliteException("Unsupported data type!");
        }

        /// <summary>
        /// Syntax errors surface from the reader's first Read, not here, because preparation
        /// happens there.
        /// </summary>
        public IDataReader ExecuteReader(CommandBehavior behavior)
        {
            if (_connection.State == ConnectionState.Executing)
                throw new SqliteException("Connection is still executing an SQL Command. Close any existing data readers first.");
            if (_connection.State == ConnectionState.Closed)
                throw new SqliteException("Connection is closed. Cannot execute SQL Command.");

            return new SqliteDataReader(_connection, this);
        }

        public IDataReader ExecuteReader()
        {
            return ExecuteReader(CommandBehavior.Default);
        }

        /// <summary>
        /// Returns the first column of the first row, or DBNull.Value when there is no row; the
        /// reader is closed on both paths so the connection returns to Open.
        /// </summary>
        public object ExecuteScalar()
        {
            SqliteDataReader myReader = (SqliteDataReader)ExecuteReader();

            if (myReader.Read() == true)
            {
                object ret = myReader.GetValue(0);
                myReader.Close();
                return ret;
            }

            myReader.Close();
            return DBNull.Value;
        }

        /// <summary>
        /// Returns the live collection, so parameters added to it are bound on the next
        /// ExecuteNonQuery.
        /// </summary>
        public IDataParameterCollection Parameters
        {
            get
            {
                return _parameters;
            }
        }

        public IDbTransaction Transaction
        {
            get
            {
                throw new SqliteException("Currently not supported.");
            }
            set
            {
                throw new SqliteException("Currently not supported.");
            }
        }

        public UpdateRowSource UpdatedRowSource
        {
            get
            {
                throw new SqliteException("Currently not supported.");
            }
            set
            {
                throw new SqliteException("Currently not supported.");
            }
        }

        /// <summary>
        /// The setter casts, so a connection of another IDbConnection type throws
        /// InvalidCastException.
        /// </summary>
        public IDbConnection Connection
        {
            get
            {
                return _connection;
            }
            set
            {
                _connection = (SqliteConnection)value;
            }
        }

        public IDbDataParameter CreateParameter()
        {
            throw new SqliteException("Currently not supported.");
        }
        #endregion

        #region ICloneable Members

        /// <summary>
        /// Copies text, timeout and connection only; the clone starts with its own empty parameter
        /// collection.
        /// </summary>
        public object Clone()
        {
            return new SqliteCommand { _commandText = _commandText, _commandTimeout = _commandTimeout, _connection = _connection };
        }

        #endregion
    }
}
