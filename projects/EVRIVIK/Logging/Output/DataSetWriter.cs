/*
 * Stores log requests as rows of an ADO.NET DataTable, either the LogEntry table of a new typed
 * LogData set or a table the caller passes in. Write, Flush and Close all take m_RWLock through
 * WriterLockUsage, so they never run at the same time. Write fills only the columns that exist in
 * the table, choosing a conversion by each column's type. Flush hands the table to OnFlush
 * handlers and then clears it. An optional AutoFlush is told of each write, and its count is reset
 * on each flush.
 */
namespace EVRIVIK.Logging.Output
{
    using System;
    using System.Web;
    using System.Data;
    using System.Threading;

    using EVRIVIK.Instrumentation;

    using EVRIVIK.Common;


    /// <summary>
    ///     Putting Log data into an ADO.NET Table or Set
    /// </summary>
    /// <remarks>
    ///     A DataSet is .NET's most powerful memory structure. With it, you can move memory rows and columns with a
    ///     nice level of interactivity - even reading the data from a Spreadsheet which it can do.
    ///     This code is called within the context of the writer lock
    /// </remarks>
    public class DataSetWriter : IWriter, IDisposable
    {
        /// <summary>
        /// A handler gets the buffered table and may set bCanClean to false to keep its rows after
        /// the flush; it starts as true.
        /// </summary>
        public delegate void FlushHandler(DataTable dt, ref bool bCanClean);

        private readonly DataSet m_ds;
        private readonly AutoFlush m_Flush;
        /// <summary>
        /// This defaults to true, so the autoFlush-only constructor owns its typed set and
        /// Clean(false) clears it.
        /// </summary>
        private readonly bool m_bTakeOwnership = true;
        private ReaderWriterLock m_RWLock = new ReaderWriterLock();
        /// <summary>
        /// Maps each request thread value to the index it got when first seen; the map is never
        /// cleared, so indexes stay stable for the writer's life.
        /// </summary>
        private readonly System.Collections.Hashtable m_mapThreads = new System.Collections.Hashtable();

        public DataSetWriter(bool autoFlush)
        {
            // Let us initialize a typed DataSet
            m_ds = new LogData();
#pragma warning disable 618
            // Warning 618 (use of an obsolete member) is silenced only around this access to the
            // typed LogEntry table.
            Buffer = ((LogData)m_ds).LogEntry;
#pragma warning restore 618


            // The AutoFlush is given this writer; Write reports each row to it through CountWrite,
            // and Flush resets its count.
            if (autoFlush)
                m_Flush = new AutoFlush(this);
        }

        /// <summary>
        ///     Attach to an existing Table - maybe one inside a larger DataSet
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="bTakeOwnershipOfDataSet">if true, we are taking ownership of the DataSet for the table. if false, we assume not ownership of DataSet</param>
        public DataSetWriter(DataTable dt, bool bTakeOwnershipOfDataSet, bool autoFlush)
        {
            // When taking ownership, dt.Clone copies only the schema into a new set, so rows go to
            // the copy and never to the caller's dt; otherwise Buffer is dt itself and m_ds is
            // whatever set dt belongs to.
            m_ds = bTakeOwnershipOfDataSet ? new DataSet() : dt.DataSet;

            if (bTakeOwnershipOfDataSet)
            {
                m_ds.Tables.Add(dt.Clone());
                Buffer = m_ds.Tables[0];
            }
            else
            {
                Buffer = dt;
            }

            m_bTakeOwnership = bTakeOwnershipOfDataSet;

            if (autoFlush)
                m_Flush = new AutoFlush(this);
        }

        /// <summary>
        /// Wraps m_RWLock for code that reads Buffer; writers take the same lock through
        /// WriterLockUsage.
        /// </summary>
        public ReaderLockUsage UseBuffer()
        {
            return new ReaderLockUsage(m_RWLock);
        }

        public DataTable Buffer { get; private set; }

        #region IDisposable Members

        public void Dispose()
        {
            Close();
        }

        #endregion

        public event FlushHandler OnFlush;

        private void Clean(bool bForce)
        {
            // An owned buffer is always cleared; a borrowed one only when forced, which Flush does
            // after a handler agrees.
            if (m_bTakeOwnership | bForce)
            {
                Buffer.Rows.Clear();
                // Clear followed by AcceptChanges leaves the table with no rows and no pending
                // changes.
                Buffer.AcceptChanges();

                // Encourage the CLR to release lots of data
                GC.Collect();
            }
        }

        #region IWriter Members

        /// <summary>
        ///     Actual inserting the row into the DataTable
        /// </summary>
        /// <param name="req"></param>
        public void Write(WriteRequest req)
        {
            // Content is normalized before the lock is taken, so this work does not block other
            // writers.
            req.NormalizeContent();

            using (new WriterLockUsage(m_RWLock))
            {
                // A missing entry gives the next index, equal to the map's count: threads 0x1A,
                // 0x2B, 0x1A get indexes 0, 1, 0.
                if (!(m_mapThreads[req.RequestThread] is int nReqThreadIndex))
                {
                    nReqThreadIndex = m_mapThreads.Count;
                    m_mapThreads.Add(req.RequestThread, nReqThreadIndex);
                }

                DataTable dt = Buffer;

                // insert a new log message into the table
                DataRow row = dt.NewRow();
                // Each field is written only if the table has a column of that name; the column's
                // DataType picks the value's form, and columns of other types are left at their
                // default.
                DataColumn col = dt.Columns["EntryID"];
                if (col != null)
                {
                    Guid id = req.EntryID;

                    if (col.DataType.Equals(typeof(Guid)))
                        row[col] = id;
                    else if (col.DataType.Equals(typeof(string)))
                        row[col] = id.ToString("D");
                }

                col = dt.Columns["RequestThread"];
                // X8 gives eight upper-case hex digits, so thread 26 becomes 0000001A.
                if (col != null)
                    row[col] = req.RequestThread.ToString("X8");

                col = dt.Columns["RequestThreadNumeric"];
                if (col != null)
                    row[col] = req.RequestThread;

                col = dt.Columns["RequestThreadIndex"];
                if (col != null)
                    row[col] = nReqThreadIndex;

                col = dt.Columns["RequestDateTime"];
                if (col != null)
                    row[col] = req.RequestTime;

                col = dt.Columns["RequestDate"];
                if (col != null)
                    if (col.DataType.Equals(typeof(string)))
                        row[col] = req.RequestTime.ToString("yyyy-MM-dd");
                    else
                        row[col] = req.RequestTime.Date;

                // A string column gets a colon before the milliseconds, as in 14:05:09:123.
                // Otherwise it gets a DateTime built from the time-of-day ticks, which is that
                // time on 0001-01-01.
                col = dt.Columns["RequestTime"];
                if (col != null)
                    if (col.DataType.Equals(typeof(string)))
                        row[col] = req.RequestTime.ToString("HH:mm:ss:fff");
                    else
                        row[col] = new DateTime(req.RequestTime.TimeOfDay.Ticks);

                col = dt.Columns["RequestTick"];
                if (col != null)
                    row[col] = req.RequestTime.Ticks;

                col = dt.Columns["RequestCounter"];
                if (col != null)
                    row[col] = req.RequestCounter;

                col = dt.Columns["LogStartDateTime"];
                if (col != null)
                    row[col] = req.LogStartTime;

                // The log start time is split into date and time the same way as the request time
                // above.
                col = dt.Columns["LogStartDate"];
                if (col != null)
                    if (col.DataType.Equals(typeof(string)))
                        row[col] = req.LogStartTime.ToString("yyyy-MM-dd");
                    else
                        row[col] = req.LogStartTime.Date;

                col = dt.Columns["LogStartTime"];
                if (col != null)
                    if (col.DataType.Equals(typeof(string)))
                        row[col] = req.LogStartTime.ToString("HH:mm:ss:fff");
                    else
                        row[col] = new DateTime(req.LogStartTime.TimeOfDay.Ticks);

                col = dt.Columns["RequestThreadPrincipal"];
                if (col != null)
                    row[col] = req.RequestThreadPrincipal;
                col = dt.Columns["RequestThreadIdentity"];
                if (col != null)
                    row[col] = req.RequestThreadIdentity;

                col = dt.Columns["Level"];
                if (col != null)
                    row[col] = req.Level.ToString();

                col = dt.Columns["LevelNumeric"];
                if (col != null)
                    row[col] = (int)req.Level;

                col = dt.Columns["LevelClass"];
                // The CSS class name comes from the same level mapping that HtmlFileWriter uses.
                if (col != null)
                    row[col] = HtmlFileWriter.AssignClassToLevel(req.Level);

                col = dt.Columns["Category"];
                // Text fields are cut to the column's MaxLength through SafeSubstring.
                if (col != null)
                    row[col] = req.Category.SafeSubstring(0, col.MaxLength);

                col = dt.Columns["Subject"];
                if (col != null)
                    row[col] = req.Subject.SafeSubstring(0, col.MaxLength);

                // The three flag columns are filled only when a Details column exists. A Boolean
                // column gets the flag itself and a string column gets Y or N.
                col = dt.Columns["Details"];
                if (col != null)
                {
                    DetailsFlags fl = req.Flags;
                    string strBody = req.Details;

                    row[col] = strBody;

                    col = dt.Columns["HTMLDetails"];
                    if (col != null)
                        if (col.DataType.Equals(typeof(Boolean)))
                            row[col] = fl.HTML;
                        else if (col.DataType.Equals(typeof(string)))
                            row[col] = fl.HTML ? "Y" : "N";

                    col = dt.Columns["XMLDetails"];
                    if (col != null)
                        if (col.DataType.Equals(typeof(Boolean)))
                            row[col] = fl.XML;
                        else if (col.DataType.Equals(typeof(string)))
                            row[col] = fl.XML ? "Y" : "N";

                    col = dt.Columns["EncryptedDetails"];
                    if (col != null)
                        if (col.DataType.Equals(typeof(Boolean)))
                            row[col] = fl.Encrypted;
                        else if (col.DataType.Equals(typeof(string)))
                            row[col] = fl.Encrypted ? "Y" : "N";
                }

                // ExtraTargets is preferred, and Tag is used when ExtraTargets is absent.
                col = dt.Columns["ExtraTargets"] ?? dt.Columns["Tag"];
                if (col != null)
                    row[col] = req.Tag.SafeSubstring(0, col.MaxLength);

                // Context columns are set only when there is a context and the value is not empty;
                // otherwise they keep their default.
                if (req.Context != null)
                {
                    col = dt.Columns["ContextType"];
                    if (col != null)
                        if (req.Context.Type.IsNotEmpty())
                            row[col] = req.Context.Type.SafeSubstring(0, col.MaxLength);

                    col = dt.Columns["ContextCode"] ?? dt.Columns["ContextRef"];
                    if (col != null)
                        if (req.Context.Ref.IsNotEmpty())
                            row[col] = req.Context.Ref.SafeSubstring(0, col.MaxLength);
                }

                // The row joins the table only after every column is set.
                dt.Rows.Add(row);



                if (m_Flush != null)
                    m_Flush.CountWrite();
            }
        }

        /// <summary>
        ///     Move whatever is in the buffer to the accessed table 
        /// </summary>
        public void Flush(bool blocking)
        {
            using (new WriterLockUsage(m_RWLock))
            {
                // If there is a handler, the table is cleared when the handler leaves the flag
                // true, even if this writer does not own the set. If there is no handler, only an
                // owned buffer is cleared.
                if (OnFlush != null)
                {
                    bool bShouldClean = true;

                    OnFlush(Buffer, ref bShouldClean);

                    if (bShouldClean)
                        Clean(true);
                }
                else
                {
                    Clean(false);
                }
                
                if (m_Flush != null)
                    m_Flush.ResetWritesCount();
            }

            // Encourage the CLR to release lots of data
            GC.Collect();
        }

        public void Close()
        {
            using (new WriterLockUsage(m_RWLock))
            {
                // Flush takes m_RWLock again inside this lock; ReaderWriterLock lets the thread
                // that holds the writer lock take it again.
                Flush(true);
                Clean(false);
            }
        }

        #endregion
    }

}
