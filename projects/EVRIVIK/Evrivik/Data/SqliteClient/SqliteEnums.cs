/*
* Result codes and column types of the Sqlite C API, with the values the native library uses
*/
namespace Evrivik.Data.SqliteClient
{
    public enum SqliteResult
    {
        OK = 0,
        Error = 1,
        Internal = 2,
        Perm = 3,
        Abort = 4,
        Busy = 5,
        Locked = 6,
        NoMem = 7,
        ReadOnly = 8,
        Interrupt = 9,
        IOErr = 10,
        Corrupt = 11,
        NotFound = 12,
        Full = 13,
        CantOpen = 14,
        Protocol = 15,
        Empty = 16,
        Schema = 17,
        TooBig = 18,
        Constraint = 19,
        Mismatch = 20,
        Misuse = 21,
        NoLFS = 22,
        Auth = 23,
        Format = 24,
        Range = 25,
        NotADB = 26,
        Row = 100,
        Done = 101
    }

    public enum SqliteType
    {
        Integer = 1,
        Float = 2,
        Text = 3,
        Blob = 4,
        Null = 5
    }

    /// <summary>
    /// Transactions are not supported by this library (see SqliteConnection.BeginTransaction);
    /// the type only names the command's transaction field.
    /// </summary>
    public sealed class SqliteTransaction
    {
    }
}
