/*
 * Writes log entries as rows of an HTML table into a file. The constructor opens the file stream.
 * When appending to an existing file, it first cuts off the closing markup so new rows land inside
 * the document; when starting a new file, it writes the opening markup. Each Write turns one
 * request into a table row, plus a hidden detail row when details exist. Rows share a running line
 * counter for their ids and alternating classes, and a per-thread map gives each thread cell a
 * class. Close writes the closing markup before the base Close runs.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Collections;
using System.IO;
using System.Net;

using EVRIVIK.Logging;
using EVRIVIK.Reflection;
using EVRIVIK.IO;
using EVRIVIK.Instrumentation;

namespace EVRIVIK.Logging.Output
{
    /// <summary>
    /// An HTML-Based Logging Output
    /// </summary>
    public class HtmlFileWriter: StreamWriter
    {
        /// <summary>
        /// Rows written so far. It is incremented before each row is built, so the first row gets
        /// 1, and the ids tr1 and trData1 pair a row with its detail row.
        /// </summary>
        private int m_nHTMLLine;
        /// <summary>
        /// Maps a thread id to its CSS class name. Entries are only added, never removed.
        /// </summary>
        private readonly Hashtable m_mapThreads = new Hashtable();

        /// <summary>
        /// Creates a new instance of the HTML File Writer
        /// </summary>
        /// <param name="strFileName">The name of the log file</param>
        /// <param name="bOverwrite">Whether to start a new log or append to the old one</param>
        public HtmlFileWriter(string strFileName, bool bOverwrite)
        {
            string strFile = FileWriter.NormalizeFileName(strFileName);
            bool bExistingFile = false;

            try
            {
                // The ending is cut off before the stream is opened in append mode; without this,
                // new rows would follow the closing markup.
                if (!bOverwrite)
                {
                    FileInfo info = new FileInfo(strFile);
                    if (info.Exists)
                    {
                        bExistingFile = true;
                        PrepareHTMLFileForAppend(strFile);
                    }
                }
                // FileShare.Read lets other readers open the log while it is being written.
                m_stream = new FileStream(strFile, bOverwrite ? FileMode.Create : FileMode.Append, FileAccess.Write,FileShare.Read);
            }
            catch(Exception ex)
            {
                // On failure the error is traced and the constructor returns without opening a
                // stream or writing the opening markup.
                LoggingException lex = new LoggingException("HTML File Writer: " + strFileName, ex);
                lex.Trace(ExceptionInstrumentation.TraceDetails.Full);
                return;
            }

            // bExistingFile is only set when bOverwrite is false, so this writes the opening
            // markup for new or overwritten files only; an appended file already has it.
            if (!bExistingFile || bOverwrite)
                BeginHTMLFile();
        }

        /// <summary>
        /// Closes the log file and flushes the buffers
        /// </summary>
        public override void Close()
        {
            // The ending must be written before the base Close so the file is a complete document
            // that PrepareHTMLFileForAppend can later strip.
            FinishHTMLFile();
            base.Close();
        }

        /// <summary>
        /// Writes the contents of the write request to the log file in HTML format
        /// </summary>
        /// <param name="req">A packet containing the data to be logged</param>
        public override void Write(WriteRequest req)
        {
            HTMLLine(req);
        }

        private string ReadResource(string strFileName)
        {
            // Resource names get the "HTML." prefix, so "HTMLLogEnd.htm" is read as
            // "HTML.HTMLLogEnd.htm".
            return ResourceStream.ReadResource(this, "HTML." + strFileName);
        }

        private void BeginHTMLFile()
        {
            string strHTMLLogBegin = ReadResource("HTMLLogBegin.htm");
            OutputLine(strHTMLLogBegin);
        }

        private void FinishHTMLFile()
        { 
            string strHTMLLogEnd = ReadResource("HTMLLogEnd.htm");
            OutputLine(strHTMLLogEnd); 
        }

        /// <summary>
        /// Assumes the file ends with exactly the text of HTMLLogEnd.htm, as written by
        /// FinishHTMLFile. The length is counted in characters and used as a byte count, so this
        /// only holds while the ending is single-byte text. A file closed without that ending is
        /// left as it is.
        /// </summary>
        private void PrepareHTMLFileForAppend(string strFullFileName)
        { 
            string strHTMLLogEnd = ReadResource("HTMLLogEnd.htm");
            int logEndingLength = strHTMLLogEnd.Length;

            using(FileStream fs = new FileStream(strFullFileName, FileMode.Open,FileAccess.ReadWrite))
            {
                // A file shorter than the ending cannot end with it, so it is left untouched.
                if (fs.Length >= logEndingLength)
                {
                    byte[] tail = new byte[logEndingLength];
                    fs.Seek(-logEndingLength, SeekOrigin.End);
                    int read = 0;
                    // Read may return fewer bytes than asked, so it loops until the tail is full
                    // or no more data comes.
                    while (read < tail.Length)
                    {
                        int n = fs.Read(tail, read, tail.Length - read);
                        if (n <= 0)
                            break;
                        read += n;
                    }
                    // Truncates only when the whole tail was read and decodes as UTF-8 to exactly
                    // the ending text.
                    if (read == tail.Length && Encoding.UTF8.GetString(tail) == strHTMLLogEnd)
                        fs.SetLength(fs.Length - logEndingLength);
                }
                fs.Close();
            }
        }

        private string AssignClassToThread(int nThreadID)
        {
            object objClass = m_mapThreads[nThreadID];
            if (objClass != null)
                return (string)objClass;

            // Classes cycle through Thread0 to Thread9 in order of first appearance; the eleventh
            // distinct thread gets Thread0 again, like the first.
            int nIndex = m_mapThreads.Count % 10;
            string strClass = "Thread" + nIndex.ToString();
            m_mapThreads.Add(nThreadID, strClass);

            return strClass;
        }

        private string AssignClassToLine()
        {
            // The first call makes the counter 1 and returns OddRow; the second makes it 2 and
            // returns EvenRow.
            m_nHTMLLine++;
            return (m_nHTMLLine%2 == 0) ? "EvenRow" : "OddRow";
        }

        /// <summary>
        /// Folds the levels into six CSS classes. The XML writer also uses this for its LevelClass
        /// element.
        /// </summary>
        internal static string AssignClassToLevel(LoggingLevel level)
        {
            switch (level)
            {
                case LoggingLevel.FatalError: return "FatalError";
                case LoggingLevel.Error:
                case LoggingLevel.ErrorLevel1:
                case LoggingLevel.ErrorLevel2:
                case LoggingLevel.ErrorLevel3: return "Error";
                case LoggingLevel.Exception: return "Exception";
                case LoggingLevel.Warning:
                case LoggingLevel.WarningLevel1:
                case LoggingLevel.WarningLevel2:
                case LoggingLevel.WarningLevel3: return "Warning";
                case LoggingLevel.Information:
                case LoggingLevel.InformationLevel1:
                case LoggingLevel.InformationLevel2:
                case LoggingLevel.InformationLevel3: return "Information";
                case LoggingLevel.Trace: return "Trace";
                case LoggingLevel.Debug:
                case LoggingLevel.DebugDetailed:
                case LoggingLevel.DebugDetailedLevel1:
                case LoggingLevel.DebugDetailedLevel2:
                case LoggingLevel.DebugDetailedLevel3:
                case LoggingLevel.DebugSQL:
                case LoggingLevel.DebugUltra: return "Debug";
            }
            // Any unlisted level gives an empty string, which HTMLLine renders as an empty level
            // cell.
            return "";
        }

        private void HTMLLine(WriteRequest req)
        {
            // Content is normalized before any field of the request is read below.
            req.NormalizeContent();

            StringBuilder sb = new StringBuilder();

            // Row

            string strEmptyCell = @"<TD>&nbsp;</TD>";

            string strClass = AssignClassToLine();
            // The id uses the counter just incremented by AssignClassToLine, so that call must
            // come before this line.
            string strTR = string.Format("<TR id='tr{0}' class='{1}'>", m_nHTMLLine, strClass);
            const string strEndTR = @"</TR>";

            sb.Append(strTR);

            // Details

            if (req.Details.Length > 0)
            {
                // The fragment is used as a format string; {0} receives the row number so the
                // expand control can refer to the matching detail row.
                string strExpandDataFragment = ReadResource("ExpandDataFragment");
                string strExpandDetailsLink = string.Format(strExpandDataFragment, m_nHTMLLine);
                sb.Append(strExpandDetailsLink);
            }
            else
                sb.Append(strEmptyCell);

            // Date/Time, Thread, Principal, Identity

            string strDayTime = string.Format(@"<TD>{0}</TD>", req.RequestTime.ToString("yyyy-MM-dd"));
            sb.Append(strDayTime);

            // The time has a colon before the milliseconds, for example 14:03:07:125.
            string strTime = string.Format(@"<TD>{0}</TD>", req.RequestTime.ToString("HH:mm:ss:fff"));
            sb.Append(strTime);

            string strThreadClass = AssignClassToThread(req.RequestThread);
            // The thread id is shown as eight hex digits; for example, 26 becomes 0000001A.
            string strThread = string.Format(@"<TD class='{0}'>{1}</TD>", strThreadClass, req.RequestThread.ToString("X8"));
            sb.Append(strThread);


            // The principal cell is filled only when the text is non-empty and its width is
            // positive; otherwise a placeholder cell keeps the column count.
            if (req.RequestThreadPrincipal != null && req.RequestThreadPrincipal.Length > 0 && req.PrincipalWidth > 0)
            {
                string strPrincipal = string.Format(@"<TD>{0}</TD>", WebUtility.HtmlEncode(req.RequestThreadPrincipal));
                sb.Append(strPrincipal);
            }
            else
                sb.Append(strEmptyCell);

            // The identity cell follows the same rule as the principal cell.
            if (req.RequestThreadIdentity != null && req.RequestThreadIdentity.Length > 0 && req.IdentityWidth > 0)
            {
                string strIdentity = string.Format(@"<TD>{0}</TD>", WebUtility.HtmlEncode(req.RequestThreadIdentity));
                sb.Append(strIdentity);
            }
            else
                sb.Append(strEmptyCell);

            // The level

            string strLvlClass = AssignClassToLevel(req.Level);
            // An empty class means an unlisted level, so no level name is shown.
            if (strLvlClass.Length > 0)
            {
                // The cell text is the enum name of the level.
                string strLevel = string.Format(@"<TD class='{0}'>{1}</TD>", strLvlClass, req.Level);
                sb.Append(strLevel);
            }
            else
                sb.Append(strEmptyCell);

            // Category
            if (req.Category.Length > 0)
            {
                string strCategory = WebUtility.HtmlEncode(req.Category);
                // After encoding, spaces and tabs become &nbsp; so the browser does not collapse
                // indentation. Encoding must come first, or the &nbsp; entities would be escaped.
                strCategory = strCategory.Replace(" ", "&nbsp;").Replace("\t", "&nbsp;&nbsp;");

                string strCategoryCell = string.Format(@"<TD>{0}</TD>", strCategory);
                sb.Append(strCategoryCell);
            }
            else
                sb.Append(strEmptyCell);

            // Subject

            if (req.Subject.Length > 0)
            {
                string strSubject = WebUtility.HtmlEncode(req.Subject);
                strSubject = strSubject.Replace(" ", "&nbsp;").Replace("\t", "&nbsp;&nbsp;");

                string strSubjectCell = string.Format(@"<TD>{0}</TD>", strSubject);
                sb.Append(strSubjectCell);
            }
            else
                sb.Append(strEmptyCell);

            sb.Append(strEndTR);

            // Details go into a second row that starts hidden, with an empty first cell and one
            // cell spanning the other eight columns.
            if (req.Details.Length > 0)
            {
                string strData = req.Details;
                bool isHtml = req.Flags.HTML;
                // Details are treated as multi-line when flagged complex or when they contain a
                // newline.
                bool multiLine = req.Flags.IsComplex || (strData.IndexOf('\n') != -1) ;

                string strTROpen = string.Format(@"<TR id='trData{0}' class='DataRow' style='display:none'><TD>&nbsp;</TD><TD colspan='8'>", m_nHTMLLine);
                sb.Append(strTROpen);

                // The row built so far is written out first, then each detail line is written on
                // its own. The builder is replaced, so only the closing tags remain for the final
                // output.
                if (multiLine)
                {
                    sb.Append(Environment.NewLine);
                    OutputLine(sb.ToString());

                    StringReader sr = new StringReader(strData);
                    string line;
                    while (null != (line = sr.ReadLine()))
                    {
                        // HTML details pass through as they are; other text is encoded line by
                        // line.
                        if (!isHtml)
                            line = WebUtility.HtmlEncode(line);
                        // Tabs become two &nbsp; each, after encoding so the entities are not
                        // escaped.
                        line = line.Replace("\t", "&nbsp;&nbsp;");
                        int len = line.Length;
                        // Leading spaces become one &nbsp; each, so indentation survives HTML
                        // rendering. For example, "   x" becomes "&nbsp;&nbsp;&nbsp;x".
                        line = line.TrimStart(" ".ToCharArray());
                        int count = len - line.Length;
                        for (int i = 0; i < count; i++)
                            line = "&nbsp;" + line;
                        // Each detail line ends with <BR> so line breaks show in the browser.
                        line += "<BR>";
                        line += Environment.NewLine;
                        OutputLine(line);
                    }

                    sb = new StringBuilder();
                }
                else
                    sb.Append(isHtml ? strData : WebUtility.HtmlEncode(strData));

                // This closes the detail cell and row in both the single-line and multi-line
                // paths.
                sb.Append(@"</TD></TR>");
            }

            // Writes the whole row group for single-line or absent details; after multi-line
            // details, only the closing tags remain to be written.
            OutputLine(sb.ToString());
        }
    }
}
