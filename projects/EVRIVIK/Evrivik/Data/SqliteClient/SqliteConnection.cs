/*
 * Owns the native database handle that commands and readers use through DatabasePtr. Open treats
 * the connection string as a file path, requires the file to exist, opens it and marks the state
 * Open. Close and Dispose release the handle and mark the state Closed. Readers move the state to
 * Executing and back through SetState, and commands check that state before running.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;

/*
* This class implements Sqlite's connection handler and all methods and all enumerations
*     associated with the handler.
*/
namespace Evrivik.Data.SqliteClient
{
    public sealed class SqliteConnection : Component, IDbConnection, ICloneable
    {
        /// <summary>
        /// Holds a bare file path, not a key=value string; Database returns the same value.
        /// </summary>
        string _connectionString = "";
        /// <summary>
        /// Zero means no database is open; Open throws while it is non-zero.
        /// </summary>
        IntPtr _database = IntPtr.Zero;
        /// <summary>
        /// Starts as ConnectionState.Closed, the enum's default value.
        /// </summary>
        ConnectionState _state;

        public SqliteConnection()
        {
        }

        public SqliteConnection(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void ChangeDatabase(string databaseName)
        {
            throw new SqliteException("Currently not supported.");
        }

        public string ConnectionString
        {
            get
            {
                return _connectionString;
            }
            set
            {
                _connectionString = value;
            }
        }

        public void Open()
        {
            if (_database != IntPtr.Zero)
                throw new InvalidOperationException("Database is already open!");

            // Because of this check, Open never creates a new database, which sqlite3_open would
            // otherwise do for a missing file.
            if (!System.IO.File.Exists(_connectionString))
                throw new SqliteException("Database not found.");

            if (Sqlite.sqlite3_open(_connectionString, ref _database) != SqliteResult.OK)
                throw new SqliteException("Failed to open database!");

            _state = ConnectionState.Open;
        }

        /// <summary>
        /// Repeated calls release the handle only once, since it is zeroed here; the Dispose call
        /// that follows then finds no handle to close.
        /// </summary>
        public void Close()
        {
            if (_database != IntPtr.Zero)
            {
                SqliteResult r = Sqlite.sqlite3_close(_database);
                _database = IntPtr.Zero;
            }

            _state = ConnectionState.Closed;
            this.Dispose();
        }

        /// <summary>
        /// Releases the handle for callers that dispose without calling Close, and marks the state
        /// Closed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _database != IntPtr.Zero)
            {
                Sqlite.sqlite3_close(_database);
                _database = IntPtr.Zero;
                _state = ConnectionState.Closed;
            }
            base.Dispose(disposing);
        }

        public ConnectionState State
        {
            get
            {
                return _state;
            }
        }

        public IDbTransaction BeginTransaction(IsolationLevel il)
        {
            throw new SqliteException("Transactions currently not supported.");
        }

        IDbTransaction IDbConnection.BeginTransaction()
        {
            throw new SqliteException("Transactions currently not supported.");
        }

        public IDbCommand CreateCommand()
        {
            return new SqliteCommand(this);
        }
        #region ICloneable Members

        public object Clone()
        {
            return new SqliteConnection { _connectionString = _connectionString, _database = _database };
        }

        #endregion

        internal void SetState(ConnectionState state)
        {
            _state = state;
        }

        internal IntPtr DatabasePtr
        {
            get
            {
                return _database;
            }
        }


        public string Database
        {
            get { return _connectionString; }
        }

        public int ConnectionTimeout
        {
            get { return 0; }
        }
    }
}
