/*
 * Reads rows from the command's SQL through a native statement that the reader prepares on its
 * first Read, advancing one row per Read. While that statement exists the connection is marked
 * Executing, which blocks other commands; Close finalizes the statement and sets the state back to
 * Open. The getters read the current row straight from the statement, most after checking the
 * index against FieldCount. GetValue chooses a getter from the column's declared type, while
 * GetFieldType looks at the type of the stored value.
 */
using System;
using System.Globalization;
using System.Data.SqlClient;
using System.ComponentModel;
using System.Data;
using System.Runtime.InteropServices;

/*
* This class implements IDataReader and contains source to support SqliteDataReader objects.
*/
namespace Evrivik.Data.SqliteClient
{
    public sealed class SqliteDataReader : Component, IDataReader
    {
        /// <summary>
        /// True from a successful prepare until Close; FieldCount and IsClosed derive from it.
        /// </summary>
        bool _open = false;
        /// <summary>
        /// The statement is owned by this reader and finalized only in Close.
        /// </summary>
        IntPtr _statement = IntPtr.Zero, _tail = IntPtr.Zero;
        SqliteConnection _connection;
        SqliteCommand _command;

        internal SqliteDataReader(SqliteConnection connection, SqliteCommand command)
        {
            _connection = connection;
            _command = command;
        }


        /// <summary>
        /// Does nothing if Read was never called, since the connection was then never marked
        /// Executing.
        /// </summary>
        public void Close()
        {
            if (_open == false) return;
            if (_statement == IntPtr.Zero) return;
            SqliteResult r = Sqlite.sqlite3_finalize(_statement);
            _statement = IntPtr.Zero;
            _open = false;

            _connection.SetState(ConnectionState.Open);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        public int Depth
        {
            get { return 0; }
        }

        public bool IsClosed
        {
            get { return !_open; }
        }

        /// <summary>
        /// Only the first statement of the command text is prepared, so there is no next result to
        /// move to.
        /// </summary>
        public bool NextResult()
        {
            throw new SqliteException("Currently not supported.");
        }

        /// <summary>
        /// The first call prepares the statement; if preparation fails it throws, and the reader
        /// stays closed.
        /// </summary>
        public bool Read()
        {
            if (_open == false)
            {
                if (Sqlite.sqlite3_prepare(_connection.DatabasePtr, _command.CommandText, -1, out _statement, out _tail) != SqliteResult.OK)
                    throw new SqliteException("Error in sql statement.");
                _open = true;

                _connection.SetState(ConnectionState.Executing);
            }

            SqliteResult r = Sqlite.sqlite3_step(_statement);
            if (r == SqliteResult.Row)
                return true;
            if (r == SqliteResult.Done)
                return false;
            // On other codes, such as Busy or Error, the reader stays open; Close is still needed
            // to finalize the statement and restore the connection state.
            throw new SqliteException("Step failed: " + r);
        }

        /// <summary>
        /// Returns the connection-wide count from the last INSERT, UPDATE or DELETE, not a count
        /// kept by this reader.
        /// </summary>
        public int RecordsAffected
        {
            get { return Sqlite.sqlite3_changes(_connection.DatabasePtr); }
        }

        public DataTable GetSchemaTable()
        {
            throw new SqliteException("Currently not supported.");
        }

        /// <summary>
        /// Returns -1 before the first Read, so the i &gt;= FieldCount checks make every checked
        /// getter throw IndexOutOfRangeException for any non-negative index until a row has been
        /// read.
        /// </summary>
        public int FieldCount
        {
            get { return (_open == false) ? -1 : Sqlite.sqlite3_column_count(_statement); }
        }

        public int GetInt32(int i)
        {
            if (i >= FieldCount)
                throw new IndexOutOfRangeException();
            return Sqlite.sqlite3_column_int(_statement, i);
        }

        public object GetValue(int i)
        {
            if (i >= FieldCount)
                throw new IndexOutOfRangeException();

            if (IsDBNull(i))
                return DBNull.Value;
            
            // When no type information available
            string declType = GetDataTypeName(i) ?? "text";
            // Chooses by declared type, not stored value. A column declared INTEGER yields a boxed
            // long. An expression column with no declared type falls back to "text" and yields a
            // string. A declaration such as VARCHAR(20) matches no case and throws.
            switch (declType.ToLower())
            {
                case "blob":
                    // Sizes the array from the column's byte count so that GetBytes copies the
                    // whole blob.
                    int bytes = Sqlite.sqlite3_column_bytes(_statement, i);
                    byte[] ret = new byte[bytes];
                    GetBytes(i, 0, ret, 0, bytes);
                    return ret;
                case "float":
                    return GetDouble(i);
                case "integer":
                    // Integer columns are read as 64-bit values here.
                    return GetInt64(i);
                case "text":
                    return GetString(i);
                case "real":
                    return GetDouble(i);
            }
            throw new SqliteException("Unknown Type: " + declType);
        }

        /// <summary>
        /// Matches names case-insensitively, returns the value of the first match, and returns null
        /// when no column matches.
        /// </summary>
        public object this[string name]
        {
            get
            {
                int nFields = FieldCount;

                for (int ff = 0; ff < nFields; ff++)
                {
                    string f = GetName(ff).ToLower();

                    if (name.ToLower() == f)
                        return GetValue(ff);
                }
                return null;
            }
        }

        public bool IsDBNull(int i)
        {
            if (i >= FieldCount)
                throw new IndexOutOfRangeException();
            return Sqlite.sqlite3_column_type(_statement, i) == SqliteType.Null;
        }

        /// <summary>
        /// Copies min(length, blob size - fieldOffset) bytes, also limited by the room left in
        /// buffer. Example: a 10-byte blob read with fieldOffset 4 and length 100 clamps the end to
        /// 10, copies 6 bytes and returns 6.
        /// </summary>
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferOffset, int length)
        {
            if (i >= FieldCount)
                throw new IndexOutOfRangeException();

            IntPtr ptr = Sqlite.sqlite3_column_blob(_statement, i);
            int nlen = Sqlite.sqlite3_column_bytes(_statement, i);

            long nEnd = fieldOffset + (long)length;

            if (nEnd > (long)nlen)
                nEnd = (long)nlen;

            int bytesRead = 0;
            while (fieldOffset < nEnd && bufferOffset < buffer.Length)
            {
                buffer[bufferOffset++] = Marshal.ReadByte(ptr, (int)fieldOffset++);
                bytesRead++;
            }

            return bytesRead;
        }

        /// <summary>
        /// Casts the 32-bit column value to byte, so in an unchecked context only the low 8 bits
        /// remain: 300 becomes 44.
        /// </summary>
        public byte GetByte(int i)
        {
            return (byte)GetInt32(i);
        }

        /// <summary>
        /// Follows the value stored in the current row, so a NULL gives null and the result can
        /// differ from row to row.
        /// </summary>
        public Type GetFieldType(int i)
        {
            if (i >= FieldCount)
                throw new IndexOutOfRangeException();
            switch (Sqlite.sqlite3_column_type(_statement, i))
            {
                case SqliteType.Integer:
                    return typeof(long);
                case SqliteType.Float:
                    return typeof(double);
                case SqliteType.Text:
                    return typeof(string);
                case SqliteType.Blob:
                    return typeof(byte[]);
            }
            return null;
        }

        /// <summary>
        /// A NULL column yields a null string, and decimal.Parse then throws ArgumentNullException.
        /// </summary>
        public decimal GetDecimal(int i)
        {
            if (i >= FieldCount)
                throw new IndexOutOfRangeException();
            // Parses with the invariant culture.
            return decimal.Parse(GetString(i), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fills as many slots as both the row and the array allow and returns that count: 5
        /// columns into a 3-element array returns 3.
        /// </summary>
        public int GetValues(object[] values)
        {
            int nFields = FieldCount;
            int ff = 0;

            while (ff < nFields && ff < values.Length)
            {
                values[ff] = GetValue(ff);
                ff++;
            }

            return (ff);
        }

        public string GetName(int i)
        {
            if (i >= FieldCount)
                throw new IndexOutOfRangeException();
            return Marshal.PtrToStringAnsi(Sqlite.sqlite3_column_name(_statement, i));
        }

        public long GetInt64(int i)
        {
            if (i >= FieldCount)
                throw new IndexOutOfRangeException();
            return Sqlite.sqlite3_column_int64(_statement, i);
        }

        public double GetDouble(int i)
        {
            if (i >= FieldCount)
                throw new IndexOutOfRangeException();
            return (double)Sqlite.sqlite3_column_double(_statement, i);
        }

        /// <summary>
        /// Any nonzero integer gives true.
        /// </summary>
        public bool GetBoolean(int i)
        {
            if (i >= FieldCount)
                throw new IndexOutOfRangeException();
            return Convert.ToBoolean(Sqlite.sqlite3_column_int(_statement, i));
        }

        public Guid GetGuid(int i)
        {
            throw new SqliteException("Currently not supported.");
        }

        /// <summary>
        /// Treats the stored integer as a DateTime tick count, so the column must hold ticks rather
        /// than text or seconds.
        /// </summary>
        public DateTime GetDateTime(int i)
        {
            if (i >= FieldCount)
                throw new IndexOutOfRangeException();
            return new DateTime(Sqlite.sqlite3_column_int64(_statement, i));
        }

        /// <summary>
        /// An exact match anywhere wins over a case-insensitive one. For columns "id" and "ID",
        /// "ID" returns 1 and "Id" returns 0; -1 is returned when nothing matches.
        /// </summary>
        public int GetOrdinal(string name)
        {
            int nFields = FieldCount;

            /* First priority: find a case-sensitive match */
            for (int ff = 0; ff < nFields; ff++)
            {
                string f = GetName(ff);

                if (f == name)
                    return ff;
            }

            /* Check second for case-insensitive match */
            name = name.ToLower();

            for (int ff = 0; ff < nFields; ff++)
            {
                string f = GetName(ff).ToLower();

                if (f == name)
                    return ff;
            }
            return -1;
        }

        /// <summary>
        /// Has no bounds check and yields null when the column has no declared type, which GetValue
        /// then treats as text.
        /// </summary>
        public string GetDataTypeName(int i)
        {
            return Marshal.PtrToStringAnsi(Sqlite.sqlite3_column_decltype(_statement, i));
        }

        public float GetFloat(int i)
        {
            return (float)GetDouble(i);
        }

        public IDataReader GetData(int i)
        {
            throw new SqliteException("Currently not supported.");
        }

        /// <summary>
        /// Applies the same clamping as GetBytes to the characters of the column's text.
        /// </summary>
        public long GetChars(int i, long fieldOffset, char[] buffer, int bufferOffset, int length)
        {
            if (i >= FieldCount)
                throw new IndexOutOfRangeException();
            string text = GetString(i);

            long nEnd = fieldOffset + (long)length;

            if (nEnd > (long)text.Length)
                nEnd = (long)text.Length;

            int charsRead = 0;
            while (fieldOffset < nEnd && bufferOffset < buffer.Length)
            {
                buffer[bufferOffset++] = text[(int)fieldOffset++];
                charsRead++;
            }

            return charsRead;
        }

        /// <summary>
        /// Converts the native text with Marshal.PtrToStringAnsi; a NULL value gives null.
        /// </summary>
        public string GetString(int i)
        {
            if (i >= FieldCount)
                throw new IndexOutOfRangeException();
            return Marshal.PtrToStringAnsi(Sqlite.sqlite3_column_text(_statement, i));
        }

        /// <summary>
        /// Convert.ToChar and, below, Convert.ToInt16 throw OverflowException on out-of-range
        /// values, unlike the plain cast in GetByte.
        /// </summary>
        public char GetChar(int i)
        {
            return Convert.ToChar(GetInt32(i));
        }

        public short GetInt16(int i)
        {
            return Convert.ToInt16(GetInt32(i));
        }



        object IDataRecord.this[int i]
        {
            get { return GetValue(i); }
        }
    }
}
