namespace EVRIVIK.Logging.Output
{
    using System;
    using System.Text;

    /// <summary>
    ///     Holds the log messages in a string We do this to allow chaining - so that we can do string processing
    ///     on all the strings
    /// </summary>
    public class StringBufferWriter : IWriter, IDisposable
    {
        /// <summary>
        /// Buffer returns only the text captured by the last Flush or Close. Writes made after it
        /// stay invisible until the next one.
        /// </summary>
        private string m_MostRecentlyFlushedString = "";
        protected StringBuilder m_sb = new StringBuilder();

        public StringBufferWriter()
        {
        }

        public StringBufferWriter(string strInitial)
        {
            m_sb.Append(strInitial);
        }

        public StringBufferWriter(StringBuilder sb)
        {
            m_sb.Append(sb);
        }

        /// <summary>
        /// Copies the source's unflushed builder content at construction. Later writes to the
        /// source are not seen here.
        /// </summary>
        public StringBufferWriter(StringBufferWriter source)
        {
            m_sb.Append(source.m_sb);
        }

        /// <summary>
        ///     Get the actual string built
        /// </summary>
        public string Buffer
        {
            get
            {
                lock (m_MostRecentlyFlushedString)
                {
                    return m_MostRecentlyFlushedString;
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        ///     Ensure protected members are set to null to ensure garbage collection to take care of them
        /// </summary>
        public virtual void Dispose()
        {
            // After Dispose, Write and Flush must not be called, since the builder is gone.
            m_sb = null;
        }

        #endregion

        #region IWriter Members

        /// <summary>
        ///     Append one log message to the stringbuffer
        /// </summary>
        /// <param name="req"></param>
        public void Write(WriteRequest req)
        {
            // Every message is followed by Environment.NewLine, so the buffer holds one message
            // per line.
            m_sb.Append(CommonPrefixing.PrepareOutputLineForTextOutput(req, "", ""));
            m_sb.Append(Environment.NewLine);
        }

        /// <summary>
        ///     Make available any buffer we have built for reading purposes
        /// </summary>
        public void Flush(bool blocking)
        {
            lock (m_MostRecentlyFlushedString)
                m_MostRecentlyFlushedString = m_sb.ToString();
        }

        public void Close()
        {
            Flush(true);
        }

        #endregion
    }
}
