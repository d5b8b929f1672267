/*
 * Sends trace output to a text file whose path comes from a configuration entry and is formatted
 * with the current time. Listeners that resolve to the same path share one appending StreamWriter,
 * kept per path in the nested Implementation singleton. The constructor registers the path and
 * raises its reference count. Write and WriteLine look the writer up on each call, and the file
 * closes only when the last listener on it calls Close.
 */
using EVRIVIK.Common;
using EVRIVIK.Configuration;
using EVRIVIK.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace EVRIVIK.Logging
{
    /// <summary>
    /// Trace listener writing to a text log file
    /// </summary>
    public class TextLogTraceListener : TextWriterTraceListener
    {
        private string m_FilePath;
        private bool m_closed;

        public TextLogTraceListener(string filePath)
        {
            // load from right path
            filePath = ConfigurationFactory.Environment.ParseConfigurationEntry(filePath);

            //setup path
            filePath = string.Format(filePath, DateTime.Now);
            filePath = FileUtils.NormalizePath(filePath, null, null);
            string dirName = Path.GetDirectoryName(filePath);
            DirectoryEx.EnsurePath(dirName);

            m_FilePath = filePath;

            //set up writer
            Implementation.Instance.RegisterWriter(m_FilePath);
        }

        public override void Write(string message)
        {
            // The path must still be registered: after the last Close removes it, the dictionary
            // indexer throws KeyNotFoundException.
            Implementation.Instance[m_FilePath].Write(message);
        }

        public override void WriteLine(string message)
        {
            Implementation.Instance[m_FilePath].WriteLine(message);
        }

        public override void Close()
        {
            // The flag lets a listener release its reference only once, so repeated Close calls
            // cannot close a file other listeners still use.
            if (m_closed) return;
            m_closed = true;
            Implementation.Instance.UnregisterWriter(m_FilePath);
        }

        /// <summary>
        /// Simple wrapper
        /// </summary>
        private class WriterImpl
        {
            private StreamWriter m_traceWriter;
            /// <summary>
            /// Counts the listeners sharing this writer and is changed only under the dictionary
            /// lock.
            /// </summary>
            internal int RefCount;

            internal WriterImpl(string filePath)
            {
                // Opens the file in append mode so earlier content is kept, and AutoFlush writes
                // every message out at once.
                m_traceWriter = new StreamWriter(filePath, true);
                m_traceWriter.AutoFlush = true;
            }

            public void Write(string message)
            {
                m_traceWriter.Write(message);
            }

            public void WriteLine(string message)
            {
                m_traceWriter.WriteLine(message);
            }

            public void Close()
            {
                m_traceWriter.Close();
            }
        }

        /// <summary>
        /// Shared writers, one per file path
        /// </summary>
        private class Implementation : Singleton<Implementation>
        {
            private Dictionary<string, WriterImpl> m_writers = new Dictionary<string, WriterImpl>();

            private Implementation()
            { }

            public void RegisterWriter(string filePath)
            {
                lock (m_writers)
                {
                    WriterImpl writer;
                    if (!m_writers.TryGetValue(filePath, out writer))
                        m_writers[filePath] = writer = new WriterImpl(filePath);
                    writer.RefCount++;
                }
            }

            public void UnregisterWriter(string filePath)
            {
                lock (m_writers)
                {
                    WriterImpl writer;
                    if (!m_writers.TryGetValue(filePath, out writer)) return;
                    // Two listeners on one path give RefCount 2: the first Close leaves 1 and
                    // returns, and the second reaches 0, then removes the entry and closes the
                    // file.
                    if (--writer.RefCount > 0) return;
                    m_writers.Remove(filePath);
                    writer.Close();
                }
            }

            public WriterImpl this[string filePath]
            {
                get
                {
                    lock (m_writers)
                    {
                        return m_writers[filePath];
                    }
                }

            }
        }
    }
}
