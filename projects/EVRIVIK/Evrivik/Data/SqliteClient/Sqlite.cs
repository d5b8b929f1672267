/*
 * Declares P/Invoke entry points into the native sqlite3 library so the other classes can open a
 * database, compile SQL into a statement handle, bind values, step through rows and read columns.
 * Handles travel as IntPtr. The connection keeps the database handle from sqlite3_open. Commands
 * and readers keep statement handles from sqlite3_prepare and release them with sqlite3_finalize.
 * Status codes come back as SqliteResult and column kinds as SqliteType.
 */
using System;
using System.Runtime.InteropServices;

/*
* This particular source file imports the typical Sqlite API (C) functions for use inside .NET
*/
namespace Evrivik.Data.SqliteClient
{
    /// <summary>
    /// Holds only static native imports; the private constructor keeps it from being instantiated.
    /// </summary>
    internal sealed class Sqlite
    {
        /// <summary>
        /// Bind calls take 1-based parameter positions, while the column calls below take 0-based
        /// column indexes.
        /// </summary>
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_bind_parameter_count")]
        public static extern int sqlite3_bind_parameter_count(IntPtr statement);

        /// <summary>
        /// size is the number of bytes taken from value; the destructor argument tells SQLite
        /// whether it must copy those bytes.
        /// </summary>
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_bind_blob")]
        public static extern int sqlite3_bind_blob(IntPtr statement, int index, byte[] value, int size, IntPtr destructor);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_bind_double")]
        public static extern int sqlite3_bind_double(IntPtr statement, int index, double value);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_bind_int")]
        public static extern int sqlite3_bind_int(IntPtr statement, int index, int value);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_bind_int64")]
        public static extern int sqlite3_bind_int64(IntPtr statement, int index, Int64 value);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_bind_null")]
        public static extern int sqlite3_bind_null(IntPtr statement, int index);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_bind_text")]
        public static extern int sqlite3_bind_text(IntPtr statement, int index, string value, int size, IntPtr destructor);

        /// <summary>
        /// Reports the rows changed by the most recent INSERT, UPDATE or DELETE on the whole
        /// connection, not on a given statement.
        /// </summary>
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_changes")]
        public static extern int sqlite3_changes(IntPtr db);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_close")]
        public static extern SqliteResult sqlite3_close(IntPtr db);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_column_blob")]
        public static extern IntPtr sqlite3_column_blob(IntPtr statement, int column);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_column_bytes")]
        public static extern int sqlite3_column_bytes(IntPtr statement, int column);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_column_bytes16")]
        public static extern int sqlite3_column_bytes16(IntPtr statement, int column);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_column_count")]
        public static extern int sqlite3_column_count(IntPtr statement);

        /// <summary>
        /// Returns a null pointer when the column has no declared type, such as a computed
        /// expression.
        /// </summary>
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_column_decltype")]
        public static extern IntPtr sqlite3_column_decltype(IntPtr statement, int column);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_column_double")]
        public static extern double sqlite3_column_double(IntPtr statement, int column);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_column_int")]
        public static extern int sqlite3_column_int(IntPtr statement, int column);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_column_int64")]
        public static extern Int64 sqlite3_column_int64(IntPtr statement, int column);

        /// <summary>
        /// Marshalling a returned string makes the runtime free the native pointer. That memory is
        /// owned by the statement, so this and the other text imports return the pointer itself.
        /// </summary>
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_column_text")]
        public static extern IntPtr sqlite3_column_text(IntPtr statement, int column);

        /// <summary>
        /// Reflects the value stored in the current row, which can differ from the declared column
        /// type.
        /// </summary>
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_column_type")]
        public static extern SqliteType sqlite3_column_type(IntPtr statement, int column);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_column_name")]
        public static extern IntPtr sqlite3_column_name(IntPtr statement, int column);

        /// <summary>
        /// The error message is written back through ref when the call fails; the library allocated
        /// it (sqlite3_free releases it), so it is returned as a pointer.
        /// </summary>
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_exec")]
        public static extern SqliteResult sqlite3_exec(IntPtr db, string command, IntPtr callback, IntPtr arg, ref IntPtr error);

        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_finalize")]
        public static extern SqliteResult sqlite3_finalize(IntPtr statement);

        /// <summary>
        /// The handle is written back through ref. SQLite creates the file if it is missing, which
        /// is why the connection checks for the file first.
        /// </summary>
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_open")]
        public static extern SqliteResult sqlite3_open(string filename, ref IntPtr db);

        /// <summary>
        /// Compiles only the first SQL statement of the text; tail receives a pointer to whatever
        /// text follows it.
        /// </summary>
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_prepare")]
        public static extern SqliteResult sqlite3_prepare(IntPtr db, string sqlStatement, int bytes, out IntPtr statement, out IntPtr tail);

        /// <summary>
        /// Returns Row while a result row is ready and Done when the statement has finished; other
        /// codes signal failure.
        /// </summary>
        [DllImport("sqlite3.dll", EntryPoint = "sqlite3_step")]
        public static extern SqliteResult sqlite3_step(IntPtr statement);

        private Sqlite()
        {

        }
    }
}
