using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Xsl;
using EVRIVIK.Common;
using EVRIVIK.IO;
using EVRIVIK.Instrumentation;
using EVRIVIK.Reflection;

namespace EVRIVIK.Logging.Output
{
    /// <summary>
    /// An XML Based Logging Output
    /// </summary>
    public class XmlWriter : IWriter, IDisposable
    {
        /// <summary>
        /// Entries build up in memory in m_Log and are appended to the file on each Flush; after
        /// that m_Log is reset to an empty root.
        /// </summary>
        private readonly string m_FileName;
        private readonly AutoFlush m_Flush;
        private XmlDocument m_Log;
        private readonly Hashtable m_mapThreads = new Hashtable();
        private object m_Lock = new object();

        /// <summary>
        /// Kept private so no writer can exist without a file name and flush helper.
        /// </summary>
        private XmlWriter() {}

        /// <summary>
        /// Creates a new instance of the Xml File Writer
        /// </summary>
        /// <param name="strFileName">The name of the log file</param>
        /// <param name="bOverwrite">Whether to start a new log or append to the old one</param>
        public XmlWriter(string strFileName, bool bOverwrite)
        {
            m_FileName = FileWriter.NormalizeFileName(strFileName);

            // Starts with an empty root. Only on overwrite is it saved at once, which replaces any
            // existing file; otherwise the first flush creates the file or appends to it.
            Reset();

            if (bOverwrite)
            {
                m_Log.Save(m_FileName);
            }
            
            m_Flush = new AutoFlush(this);
        }

        /// <summary>
        /// Transforms the current log into a LogData dataset
        /// </summary>
        /// <returns>Current log as LogData</returns>
        public LogData AsDataSet
        {
            // Covers only the entries not yet flushed, because each flush resets m_Log.
            get { return ToDataSet(m_Log); }
        }

        #region IWriter Members

        /// <summary>
        /// Closes the log file and flushes the buffers
        /// </summary>
        public void Dispose()
        {
            // Dispose flushes unflushed entries like Close, then clears the buffer.
            Flush(true);
            Reset();
            m_mapThreads.Clear();
        }

        /// <summary>
        /// Writes the contents of the write request to the log file in XML format
        /// </summary>
        /// <param name="req">A packet containing the data to be logged</param>
        public void Write(WriteRequest req)
        {
            req.NormalizeContent();

            // The entry is added under the lock Flush holds while it saves and resets the document,
            // since OutputThread.Stop flushes from another thread than the one writing.
            lock (m_Lock)
            {
            int nThreadIndex;

            // Thread indexes are 0, 1, 2 in the order threads first appear. They restart per
            // writer instance but are kept across flushes.
            object objNum = m_mapThreads[req.RequestThread];
            if (objNum != null)
            {
                nThreadIndex = (int) objNum;
            }
            else
            {
                nThreadIndex = m_mapThreads.Count;
                m_mapThreads.Add(req.RequestThread, nThreadIndex);
            }

            XmlElement element;
            XmlElement entry = m_Log.CreateElement("LogEntry");
            m_Log.DocumentElement.AppendChild(entry);

            element = m_Log.CreateElement("EntryID");
            // The "D" form, hyphenated with no braces, is what ToDataSet parses back with new
            // Guid.
            element.InnerText = req.EntryID.ToString("D");
            entry.AppendChild(element);

            element = m_Log.CreateElement("RequestThread");
            element.InnerText = req.RequestThread.ToString("X8");
            entry.AppendChild(element);

            element = m_Log.CreateElement("RequestThreadIndex");
            element.InnerText = nThreadIndex.ToString();
            entry.AppendChild(element);

            // RequestThreadPrincipal is written twice per entry; ToDataSet reads the first one.
            element = m_Log.CreateElement("RequestThreadPrincipal");
            element.InnerText = req.RequestThreadPrincipal;
            entry.AppendChild(element);

            element = m_Log.CreateElement("LogStartDate");
            element.InnerText = req.LogStartTime.ToString("yyyy-MM-dd");
            entry.AppendChild(element);

            element = m_Log.CreateElement("LogStartTime");
            element.InnerText = req.LogStartTime.ToString("HH:mm:ss.fff");
            entry.AppendChild(element);

            element = m_Log.CreateElement("RequestDate");
            element.InnerText = req.RequestTime.ToString("yyyy-MM-dd");
            entry.AppendChild(element);

            element = m_Log.CreateElement("RequestTime");
            element.InnerText = req.RequestTime.ToString("HH:mm:ss.fff");
            entry.AppendChild(element);

            element = m_Log.CreateElement("RequestTick");
            // The raw ticks keep the full date and time. ToDataSet prefers them over the separate
            // date and time text.
            element.InnerText = req.RequestTime.Ticks.ToString();
            entry.AppendChild(element);

            element = m_Log.CreateElement("RequestCounter");
            element.InnerText = req.RequestCounter.ToString();
            entry.AppendChild(element);

            element = m_Log.CreateElement("RequestThreadPrincipal");
            element.InnerText = req.RequestThreadPrincipal;
            entry.AppendChild(element);

            element = m_Log.CreateElement("RequestThreadIdentity");
            element.InnerText = req.RequestThreadIdentity;
            entry.AppendChild(element);

            element = m_Log.CreateElement("Level");
            element.InnerText = req.Level.ToString();
            entry.AppendChild(element);

            element = m_Log.CreateElement("LevelNumeric");
            element.InnerText = ((int)req.Level).ToString();
            entry.AppendChild(element);

            element = m_Log.CreateElement("LevelClass");
            element.InnerText = HtmlFileWriter.AssignClassToLevel(req.Level);
            entry.AppendChild(element);

            element = m_Log.CreateElement("Category");
            element.InnerText = req.Category;
            entry.AppendChild(element);

            element = m_Log.CreateElement("Subject");
            element.InnerText = req.Subject;
            entry.AppendChild(element);

            element = m_Log.CreateElement("Details");
            DetailsFlags df = req.Flags;
            string details = req.Details;
            element.InnerText = details;
            if (df.HTML)      element.SetAttribute("html", "Y");
            if (df.XML)       element.SetAttribute("xml", "Y");
            if (df.Encrypted) element.SetAttribute("encrypted", "Y");
            entry.AppendChild(element);

            element = m_Log.CreateElement("ExtraTargets");
            element.InnerText = req.Tag;
            entry.AppendChild(element);

            if (req.Context != null)
            {
                XmlElement context = m_Log.CreateElement("Context");
                entry.AppendChild(context);

                if (req.Context.Type.IsNotEmpty())
                {
                    element = m_Log.CreateElement("Type");
                    element.InnerText = req.Context.Type;
                    context.AppendChild(element);
                }

                if (req.Context.Ref.IsNotEmpty())
                {
                    element = m_Log.CreateElement("Ref");
                    element.InnerText = req.Context.Ref;
                    context.AppendChild(element);
                }
            }
            }

            m_Flush.CountWrite();
        }

        /// <summary>
        /// Flush the buffers to the file
        /// </summary>
        /// <param name="blocking">True to block until flush is complete; False to schedule flush and return immediately.</param>
        public void Flush(bool blocking)
        {
            // The write count is reset first, so a failed flush does not trigger another one right
            // away.
            m_Flush.ResetWritesCount();
            try
            {
                lock (m_Lock)
                {
                    FileInfo info = new FileInfo(m_FileName);
                    if (info.Exists && info.Length > 0)
                    {
                        // When the file ends with the suffix encoded the same way, it is cut off;
                        // other content stays. The new entries are written, then the suffix is
                        // written again.
                        string strLast = XMLSuffix();
                        byte[] bLast = TextIO.DefaultEncoding.GetBytes(strLast);
                        int lastLength = bLast.Length;

                        FileStream fs = null;
                        int loopCounter = 0;
                        // Opening is retried while another process holds the file. After the
                        // fourth IOException the error is rethrown and the catch below traces it.
                        // There is no delay between tries.
                        while(fs == null)
                        {
                            try
                            {
                                fs = new FileStream(m_FileName,FileMode.Open,FileAccess.ReadWrite,FileShare.Read);
                            }
                            catch(IOException)
                            {
                                loopCounter++;
                                if(loopCounter>3)
                                    throw;
                            }
                        }
                        using (fs)
                        {
                            byte[] bTail = new byte[lastLength];
                            if (fs.Length >= lastLength)
                            {
                                fs.Seek(-lastLength, SeekOrigin.End);
                                if (fs.Read(bTail, 0, lastLength) == lastLength && TextIO.DefaultEncoding.GetString(bTail) == strLast)
                                    fs.SetLength(fs.Length - lastLength);
                            }
                            fs.Seek(0, SeekOrigin.End);
                            
                            // InnerXml holds only the entries, without the root tags, so it can be
                            // spliced in before the re-added suffix.
                            byte[] bBlock = TextIO.DefaultEncoding.GetBytes(m_Log.DocumentElement.InnerXml);
                            fs.Write(bBlock, 0, bBlock.Length);

                            fs.Write(bLast, 0, bLast.Length); // Write the last end element
                            
                            fs.Close();
                        }
                    }
                    else
                    {
                        m_Log.Save(m_FileName);
                    }

                    // The buffer is cleared only after a successful write; if it fails, the entries
                    // stay for the next flush.
                    Reset();
                }

                GC.Collect();
            }
            catch (Exception ex)
            {
                LoggingException lex = new LoggingException("XML Writer: " + m_FileName, ex);
                lex.Trace(ExceptionInstrumentation.TraceDetails.Full);
            }
        }

        /// <summary>
        /// Closes the logging output handler
        /// </summary>
        public void Close()
        {
            Flush(true); 
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Loading prefix plus suffix gives an empty xmlLog root whose version attribute matches
        /// IsXmlLog and MergeLogs.
        /// </summary>
        private void Reset()
        {
            string strText = XMLPrefix() + XMLSuffix();
            m_Log = new XmlDocument();
			m_Log.PreserveWhitespace = true;
            m_Log.LoadXml(strText);
        }

        /// <summary>
        /// Saves the file in a format compatible with the HTML file writer
        /// </summary>
        /// <returns>The XML converted to the same format as the HTML file</returns>
        public string TransformIntoHTML() { return TransformIntoHTML(m_Log); }

        /// <summary>
        /// Converts an XmlLog dataset into an XML formatted string compatible with the HTML writer. This is useful if you want to get a converted version of the log into a string.
        /// </summary>
        /// <param name="xmlLog">The dataset containing the log in XmlLog format</param>
        /// <returns>A string containing the dataset converted into an HTML form</returns>
        public static string TransformIntoHTML(XmlDocument xmlLog)
        {
            return TransformIntoString(xmlLog, "XML.ViewXMLLog.xsl");
        }

        /// <summary>
        /// Converts an XmlLog dataset into an XML formatted string compatible with the HTML writer in a stream holder. This is useful if you want to save the log as it is without intermittent memory buffering.
        /// </summary>
        /// <param name="xmlLog">The dataset containing the log in XmlLog format</param>
        /// <param name="outStream">The stream holder</param>
        /// <returns>Whether the transformation was a success</returns>
        public static bool TransformIntoHTML(XmlDocument xmlLog, Stream outStream)
        {
            return TransformIntoStream(xmlLog, "XML.ViewXMLLog.xsl", outStream);
        }

        /// <summary>
        /// Replaces any reference to an external XML detail file into a direct embedded text of that Xml. This converts the log into an embedded Xml log. For portability reasons, relative path names or network shared files are preferred.
        /// </summary>
        /// <returns>An <c>XmlDocument</c> containing the result</returns>
        public XmlDocument EmbedXMLDetails()
        {
            return EmbedXMLDetails(m_Log);
        }

        /// <summary>
        /// Replaces any reference to an external XML detail file into a direct embedded text of that Xml. This converts the log into an embedded Xml log. For portability reasons, relative path names or network shared files are preferred.
        /// </summary>
        /// <param name="xmlLog">The dataset containing the log in XmlLog format</param>
        /// <returns>An <c>XmlDocument</c> containing the result</returns>
        public static XmlDocument EmbedXMLDetails(XmlDocument xmlLog)
        {
            // Returns null if the transform or the reload fails. A null result therefore means
            // failure, not an empty log.
            XmlDocument xmlTmp = new XmlDocument();

            try
            {
                using (Stream outStream = new MemoryStream())
                {
                    if (!EmbedXMLDetails(xmlLog, outStream))
                        return null;

                    // The stream has to be rewound after the transform, or the load would start at
                    // its end.
                    outStream.Seek(0, SeekOrigin.Begin);

                    using (XmlReader reader = XmlReader.Create(outStream))
                    {
                        xmlTmp.Load(reader);
                    }
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                GC.Collect();
            }

            return xmlTmp;
        }


        /// <summary>
        /// Replaces any reference to an external XML detail file into a direct embedded text of that Xml. This converts the log into an embedded Xml log. For portability reasons, relative path names or network shared files are preferred.
        /// </summary>
        /// <param name="xmlLog">The dataset containing the log in XmlLog format</param>
        /// <param name="outStream">The stream holder</param>
        /// <returns>Whether the transformation was a success</returns>
        public static bool EmbedXMLDetails(XmlDocument xmlLog, Stream outStream)
        {
            return TransformIntoStream(xmlLog, "XML.EmbedXMLDetails.xsl", outStream);
        }

        /// <summary>
        /// Returns an empty string on any failure, so callers cannot tell a failure from empty
        /// output.
        /// </summary>
        private static string TransformIntoString(XmlDocument xmlLog, string strXSL)
        {
            try
            {
                using (Stream outStream = new MemoryStream())
                {
                    if (!TransformIntoStream(xmlLog, strXSL, outStream))
                        return "";

                    outStream.Seek(0, SeekOrigin.Begin);

                    // A single Read call is relied on to fill the whole buffer, which holds for a
                    // MemoryStream.
                    byte[] data = new byte[outStream.Length];
                    outStream.Read(data, 0, data.Length);

                    string strFormatted = TextIO.DefaultEncoding.GetString(data);

                    return strFormatted;
                }
            }
            catch
            {
                return "";
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// The XSL is loaded and compiled from an embedded resource on every call. Any failure
        /// becomes false.
        /// </summary>
        private static bool TransformIntoStream(XmlDocument xmlLog, string strXSL, Stream outStream)
        {
            try
            {
                using (Stream inFile = ResourceStream.ReadResourceStream(typeof(XmlWriter), strXSL))
                {
                    using (XmlReader xslReader = XmlReader.Create(inFile))
                    {
                        XslCompiledTransform formatter = new XslCompiledTransform();
                        formatter.Load(xslReader);

                        formatter.Transform(xmlLog, null, outStream);
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks whether the Xml document passed is an Xml log produced by EVRIVIK.Logging output using the Xml output handler
        /// </summary>
        /// <param name="xmlLog">The Xml data to check</param>
        /// <returns>Whether the document is a EVRIVIK.Logging compatible Xml log</returns>
        public static bool IsXmlLog(XmlDocument xmlLog)
        {
            // A log counts as valid only when its root is xmlLog with a non-empty evrivik_logging
            // attribute.
            XmlElement rootNode = xmlLog.DocumentElement;
            if (rootNode == null)
                return false;

            if (rootNode.Name != "xmlLog")
                return false;

            string strVersion  = rootNode.GetAttribute("evrivik_logging");
            return strVersion.Length > 0;
        }

        /// <summary>
        /// Returns a string containing the prefix of the Xml log file
        /// </summary>
        /// <returns>The prefix of the Xml log file</returns>
        public static string XMLPrefix()
        {
            // The attribute carries this assembly's full version, and IsXmlLog only checks that it
            // is not empty.
            return String.Format("<xmlLog evrivik_logging=\"{0}\">", EVRIVIK.Reflection.Version.Load(typeof(XmlWriter)).Full);
        }

        /// <summary>
        /// Returns a string containing the suffix of the Xml log file
        /// </summary>
        /// <returns>The suffix of the Xml log file</returns>
        public static string XMLSuffix()
        {
            return @"</xmlLog>";
        }

        /// <summary>
        /// Merges Xml logs together and put the output in a disk file
        /// </summary>
        /// <param name="lstLogFiles">An array list of the full paths of the files to merge</param>
        /// <param name="strTgtFile">The target file to store the output</param>
        public static void MergeLogs(ArrayList lstLogFiles, string strTgtFile)
        {
            // With no input files the target is neither created nor truncated.
            if (lstLogFiles.Count == 0)
                return;

            string strPreffix = XMLPrefix();
            string strSuffix = XMLSuffix();

            byte[] pre = TextIO.DefaultEncoding.GetBytes(strPreffix);
            byte[] suf = TextIO.DefaultEncoding.GetBytes(strSuffix);

            // FileMode.Create truncates an existing target. If a source file fails to load, the
            // exception escapes and the target is left without the suffix.
            using (FileStream psFile = new FileStream(strTgtFile, FileMode.Create, FileAccess.Write))
            {
                psFile.Write(pre, 0, pre.Length);

                foreach (string strLog in lstLogFiles)
                {
                    XmlDocument xmlLog = new XmlDocument();
                    // With no resolver, the DTDs and external entities of the source logs are not
                    // fetched.
                    xmlLog.XmlResolver = null;
                    xmlLog.Load(strLog);
                    // Only the entries are copied; each source's root and version attribute are
                    // dropped and replaced by the current prefix.
                    byte[] logData = TextIO.DefaultEncoding.GetBytes(xmlLog.DocumentElement.InnerXml);
                    psFile.Write(logData, 0, logData.Length);

                    xmlLog = null;
                    GC.Collect();
                }

                psFile.Write(suf, 0, suf.Length);

                psFile.Flush();
                psFile.Close();
            }
        }

        /// <summary>
        /// Merges Xml logs together in one Xml document
        /// </summary>
        /// <param name="lstLogs">An array list of the Xml documents to merge</param>
        public static XmlDocument MergeLogs(ArrayList lstLogs)
        {
            // An empty list gives null rather than an empty log.
            if (lstLogs.Count == 0)
                return null;

            StringBuilder sbData = new StringBuilder();

            sbData.Append(XMLPrefix());
            foreach (XmlDocument xmlLog in lstLogs)
            {
                // Entries are joined in list order and reparsed as one document, so a malformed
                // fragment makes LoadXml throw.
                sbData.Append(xmlLog.DocumentElement.InnerXml);
            }
            sbData.Append(XMLSuffix());

            XmlDocument xml = new XmlDocument();
            xml.LoadXml(sbData.ToString());

            return xml;
        }

        /// <summary>
        /// Merges Xml logs together in one Xml document
        /// </summary>
        /// <param name="doc1">The first document to merge</param>
        /// <param name="doc2">The second document to merge</param>
        public static XmlDocument MergeLogs(XmlDocument doc1, XmlDocument doc2)
        {
            ArrayList lstLogs = new ArrayList();
            lstLogs.Add(doc1);
            lstLogs.Add(doc2);

            return MergeLogs(lstLogs);
        }

        /// <summary>
        /// Transforms an Xml formatted log file into a LogData dataset
        /// </summary>
        /// <param name="strLogFileName">The full path of the file to transform</param>
        /// <returns>A LogData dataset containing the log</returns>
        public static LogData ToDataSet(string strLogFileName)
        {
            string data;
            using (TextReader sr = new StreamReader(strLogFileName))
            {
                data = sr.ReadToEnd();
                sr.Close();
            }

            XmlDocument xmlLog = new XmlDocument();
            xmlLog.XmlResolver = null;
            xmlLog.LoadXml(data);
            GC.Collect();

            return ToDataSet(xmlLog);
        }

        /// <summary>
        /// Transforms an Xml formatted log file into a LogData dataset
        /// </summary>
        /// <param name="log">The Xml document of the log to transform</param>
        /// <returns>A LogData dataset containing the log</returns>
        public static LogData ToDataSet(XmlDocument log)
        {
            if (!IsXmlLog(log))
                return null;

            LogData ds = new LogData();

            // "//LogEntry" finds entries at any depth, not only direct children of the root.
            XmlNodeList entries = log.SelectNodes("//LogEntry");
            foreach (XmlElement entry in entries)
            {
                // Break down all columns

                LogData.LogEntryRow row = ds.LogEntry.NewLogEntryRow();

                XmlElement element;
                
                // Entry ID

                element = entry.SelectSingleNode("./EntryID") as XmlElement;
                // A missing EntryID gets a new random Guid. A malformed one makes the Guid
                // constructor throw and fails the whole conversion.
                row.EntryID = element != null
                    ? new Guid(element.InnerText)
                    : Guid.NewGuid();

                // Request Thread

                element = entry.SelectSingleNode("./RequestThread") as XmlElement;
                if (element != null)
                {
                    row.RequestThread = element.InnerText;
                    // The stored hex thread id is prefixed with "0x" so it parses as hexadecimal,
                    // for example "000000FF" becomes 255.
                    row.RequestThreadNumeric = StringValue.Get("0x" + row.RequestThread);
                }

                element = entry.SelectSingleNode("./RequestThreadIndex") as XmlElement;
                if (element != null)
                {
                    row.RequestThreadIndex = StringValue.Get(element.InnerText);
                }

                // Date/Time of the request

                DateTime time = DateTime.MinValue;
                DateTime dateOnly = DateTime.MinValue;
                DateTime timeOnly = DateTime.MinValue;
                
                element = entry.SelectSingleNode("./RequestTick") as XmlElement;
                if (element != null)
                {
                    long tags = StringValue.Get(element.InnerText);
                    // 864000000000 ticks is one day (24 × 3600 × 10^7). Larger values are a full
                    // timestamp; smaller ones are only a time of day.
                    if (tags > 864000000000) // It is ticks greater than 1 day
                    {
                        time = new DateTime(tags);
                    }
                    else // It is only time of day
                    {
                        timeOnly = new DateTime(tags);
                    }
                }
                
                // Without full ticks the date and time are rebuilt from text. A missing or
                // unparsable date becomes today, and a missing time becomes the current time of
                // day.
                if (time == DateTime.MinValue)
                {
                    element = entry.SelectSingleNode("./RequestDate") as XmlElement;
                    if (element != null)
                    {
                        dateOnly = StringValue.Get(element.InnerText);
                        if (dateOnly == DateTime.MinValue)
                            dateOnly = DateTime.Today;
                    }
                    else
                    {
                        dateOnly = DateTime.Today;
                    }

                    if (timeOnly == DateTime.MinValue)
                    {
                        element = entry.SelectSingleNode("./RequestTime") as XmlElement;
                        if (element != null)
                        {
                            timeOnly = StringValue.Get(element.InnerText);
                        }
                        else
                        {
                            TimeSpan now = DateTime.Now.TimeOfDay;
                            timeOnly = DateTime.MinValue;
                            timeOnly = timeOnly.Add(now);
                        }
                    }

                    // For example, a date of 2000-01-01 plus a time of 13:05:00.250 gives
                    // 2000-01-01 13:05:00.250.
                    time = dateOnly.Add(timeOnly.TimeOfDay);
                }

                row.RequestDateTime = time;
                row.RequestDate = row.RequestDateTime.ToString("yyyy-MM-dd");
                row.RequestTime = row.RequestDateTime.ToString("HH:mm:ss.fff");
                row.RequestTick = row.RequestDateTime.Ticks;
                
                element = entry.SelectSingleNode("./RequestCounter") as XmlElement;
                if (element != null)
                {
                    row.RequestCounter = StringValue.Get(element.InnerText);
                }
                else
                {
                    row.RequestCounter = 0;
                }

                // Log Start Date/Time

                element = entry.SelectSingleNode("./LogStartDate") as XmlElement;
                if (element != null)
                {
                    dateOnly = StringValue.Get(element.InnerText);
                    if (dateOnly == DateTime.MinValue)
                        dateOnly = DateTime.Today;
                }
                else
                {
                    dateOnly = DateTime.Today;
                }

                element = entry.SelectSingleNode("./LogStartTime") as XmlElement;
                if (element != null)
                {
                    timeOnly = StringValue.Get(element.InnerText);
                }
                else
                {
                    TimeSpan now = DateTime.Now.TimeOfDay;
                    timeOnly = DateTime.MinValue;
                    timeOnly = timeOnly.Add(now);
                }

                time = dateOnly.Add(timeOnly.TimeOfDay);

                row.LogStartDateTime = time;
                row.LogStartDate = row.LogStartDateTime.ToString("yyyy-MM-dd");
                row.LogStartTime = row.LogStartDateTime.ToString("HH:mm:ss.fff");

                // Principal and Identity

                element = entry.SelectSingleNode("./RequestThreadPrincipal") as XmlElement;
                if (element != null)
                    row.RequestThreadPrincipal = element.InnerText;

                element = entry.SelectSingleNode("./RequestThreadIdentity") as XmlElement;
                if (element != null)
                    row.RequestThreadIdentity = element.InnerText;

                // Logging Level

                element = entry.SelectSingleNode("./Level") as XmlElement;
                if (element != null)
                {
                    row.Level = element.InnerText;
                }

                element = entry.SelectSingleNode("./LevelNumeric") as XmlElement;
                if (element != null)
                {
                    row.LevelNumeric = StringValue.Get(element.InnerText);
                }
                else if (!row.Level.IsNullOrEmpty())
                {
                    LoggingLevel level = row.Level.ToEnum<LoggingLevel>();
                    row.LevelNumeric = (int) level;
                }

                // A LevelNumeric of -1 is taken as "not set", so a name is derived from the number
                // only when one exists.
                if (row.Level.IsNullOrEmpty() && row.LevelNumeric != -1)
                {
                    LoggingLevel level = row.LevelNumeric.ToEnum<LoggingLevel>();
                    row.Level = level.ToString();
                }

                // A stored LevelClass wins. Otherwise it is derived from the level name, then from
                // the number, using the same mapping as the HTML writer.
                element = entry.SelectSingleNode("./LevelClass") as XmlElement;
                if (element != null)
                {
                    row.LevelClass = element.InnerText;
                }
                else if (!row.Level.IsNullOrEmpty())
                {
                    LoggingLevel level = row.Level.ToEnum<LoggingLevel>();
                    row.LevelClass = HtmlFileWriter.AssignClassToLevel(level);
                }
                else if (row.LevelNumeric != -1)
                {
                    LoggingLevel level = row.LevelNumeric.ToEnum<LoggingLevel>();
                    row.LevelClass = HtmlFileWriter.AssignClassToLevel(level);
                }
                        
                // Common

                element = entry.SelectSingleNode("./Category") as XmlElement;
                if (element != null)
                    row.Category = element.InnerText;

                element = entry.SelectSingleNode("./Subject") as XmlElement;
                if (element != null)
                    row.Subject = element.InnerText;

                // Details & Details Format

                element = entry.SelectSingleNode("./Details") as XmlElement;
                if (element != null)
                {
                    row.Details = element.InnerText;

                    // The attributes are written only as "Y" when set, so a missing attribute
                    // reads as false.
                    row.HTMLDetails = StringValue.Get(element.GetAttribute(@"html")).BoolValue;
                    row.XMLDetails = StringValue.Get(element.GetAttribute(@"xml")).BoolValue;
                    row.EncryptedDetails = StringValue.Get(element.GetAttribute(@"encrypted")).BoolValue;
                }

                // Extra Targets
                element = entry.SelectSingleNode("./ExtraTargets") as XmlElement;
                if (element != null)
                {
                    row.ExtraTargets = element.InnerText;
                }

                // Context
                element = entry.SelectSingleNode("./Context") as XmlElement;
                if (element != null)
                {
                    XmlElementAssistant context = element.AssistedElement();

                    StringValue contextType = context["Type"];
                    if (contextType.IsNotBlank)
                        row.ContextType = contextType;

                    StringValue contextRef = context["Ref"];
                    if (contextRef.IsNotBlank)
                        row.ContextRef = contextRef;
                }

                ds.LogEntry.AddLogEntryRow(row);
            }

            return ds;
        }

        #endregion
    }
}
