/*
 * Names, opens and closes the XML log of a profile run, then turns the finished log into an HTML
 * report. LogDispenser builds a time-stamped file name in the Logs support folder and starts a
 * traced XML channel on that file. ExecutionReport derives its report path from the log path. Its
 * caller opens the channel with Start and closes it with Finish. Only after Finish does
 * GenerateReport load the log, embed its details, save an extended copy and render the HTML
 * through an XSL transform.
 */
using System;
using System.IO;
using System.Xml;

using EVRIVIK.Logging;
using EVRIVIK.Logging.Output;
using EVRIVIK.Common;

using DaltaLio.Support;
using DaltaLio.Engine.Documents;

namespace DaltaLio.Engine.Logging
{
    /// <summary>
    /// Console-oriented logging stuffing
    /// </summary>
    internal class LogDispenser
    {
        /// <summary>
        /// Builds "&lt;name&gt;_&lt;yyyyMMddHHmm&gt;.run.log.xml" with spaces turned into
        /// underscores, so "Sales Sync" gives "Sales_Sync_&lt;stamp&gt;.run.log.xml". The stamp has
        /// minute precision, so two calls in the same minute yield the same path.
        /// </summary>
        public static string GetLoggingFileName(string strProfileName)
        {
            string logFolder = Folders.GetSupportFolder("Logs");
            if (strProfileName.IsNullOrEmpty())
            {
                // With no profile name, the file name falls back to "DaltaLio".
                strProfileName = "DaltaLio";
            }
            strProfileName = strProfileName.Replace(' ', '_');
            return Path.Combine(logFolder, String.Format("{0}_{1}.run.log.xml", strProfileName, DateTime.Now.ToString("yyyyMMddHHmm")));
        }

        // We want to create a new channel so we can see the result
        public static LoggingChannel CreateChannel(string strFileName)
        {
            LoggingChannel channel = new LoggingChannel();
            // The channel writes XML to the given file and has tracing enabled before it starts;
            // ExecutionReport.Finish is where a channel from here is stopped and disposed.
            channel.InitPrimaryTarget(strFileName, true, LogFileType.Xml);
            channel.EnableTrace();
            channel.Start();
            return channel;
        }

        /// <summary>
        /// Create channels for an unattended Engine run
        /// </summary>
        /// <param name="strProfileName"></param>
        /// <returns></returns>
        public static LoggingChannel CreateChannelForUnattendedRun(string strProfileName)
        {
            // Uses the same name as a normal run but with ".run." replaced by ".unattended.", so
            // unattended message logs sit beside run logs without sharing a file.
            return CreateChannel(LogDispenser.GetLoggingFileName(strProfileName)
                .Replace(".run.", ".unattended."));
        }
    }
    /// <summary>
    /// Keeps channel open and generates resulted report
    /// </summary>
    public
        class  ExecutionReport
    {
        public ExecutionReport(ProfileDocument profile)
        {
            // Side effect: the profile header's last execution time is stamped when the report
            // object is created, before anything runs.
            profile.Header.LastExecutionTime = DateTime.Now;
            this.m_LogFileName = LogDispenser.GetLoggingFileName(profile.Header.Name);
            this.PrepareReportFileName();
        }
        public ExecutionReport(string strLogFileName)
        {
            this.m_LogFileName = strLogFileName;
            this.PrepareReportFileName();
        }
        /// <summary>
        /// For a log "Logs/X.run.log.xml", GetFileNameWithoutExtension strips only ".xml", so the
        /// report becomes "Logs/X.run.log.htm"; the generated flag is also cleared.
        /// </summary>
        private void PrepareReportFileName()
        {
            string strFolder = Path.GetDirectoryName(this.m_LogFileName);
            this.m_ReportFileName = Path.GetFileNameWithoutExtension(this.m_LogFileName);
            this.m_ReportFileName += ".htm";
            this.m_ReportFileName = Path.Combine(strFolder, this.m_ReportFileName);
            this.m_HTMLGenerated = false;
        }
        public void Start()
        {
            // A second Start keeps the open channel, so the same file never gets two channels from
            // here.
            if (this.IsRunning)
            {
                return;
            }
            this.m_Channel = LogDispenser.CreateChannel(this.m_LogFileName);
        }
        public void Finish()
        {
            if (!this.IsRunning)
            {
                return;
            }

            // Stop comes before Dispose, and nulling the field afterwards is what makes IsRunning
            // false and lets GenerateReport proceed.
            this.m_Channel.Stop();
            this.m_Channel.Dispose();
            this.m_Channel = null;
        }
        public LoggingChannel Channel
        {
            get 
            {
                return this.m_Channel;
            }
        }
        public bool IsRunning
        {
            get
            {
                return this.m_Channel != null;
            }
        }
		public void GenerateReport()
		{
			// The report is built from the log file, so nothing happens while the channel is still
			// writing; Finish must be called first.
			if (this.IsRunning)
			{
				return;
			}
			// Generation happens at most once, because the flag is set only after the HTML has
			// been written.
			if (this.m_HTMLGenerated)
			{
				return;
			}

			try
			{
				GC.Collect();

				// load XML file
				XmlDocument xmlLog = new XmlDocument();
				xmlLog.Load(m_LogFileName);
				XmlDocument xmlLog2 = 
				EVRIVIK.Logging.Output.XmlWriter.EmbedXMLDetails(xmlLog);
				// When embedding returns null the method leaves without setting the flag, so a
				// later call tries again.
				if (xmlLog2 == null) return; // substitution failed.

				GC.Collect();

				string folder = Path.GetDirectoryName(this.m_LogFileName);
				string name = Path.GetFileNameWithoutExtension(this.m_LogFileName);
				// The intermediate document is saved next to the log, e.g.
				// "X.run.log.extended.xml".
				name += ".extended.xml";
				name = Path.Combine(folder, name);
				xmlLog2.Save(name);

				using (FileStream stream = new FileStream(this.m_ReportFileName, FileMode.Create, FileAccess.Write))
				{
					// FileMode.Create replaces any existing report file of the same name.
					XSLReports.BuildReport(xmlLog2, @"ImportReport.xsl", stream);
					stream.Flush();
					stream.Close();
				}
				xmlLog2 = null;

				// free
				this.m_HTMLGenerated = true;
			}
			catch (Exception e)
			{
				// Any error is reported and swallowed; the flag stays false, and the report file
				// may already have been created.
				Instrumentation.Exception(e, "");
			}
			finally
			{
				GC.Collect();
			}
		}
        public string LogFileName
        {
            get
            {
                return this.m_LogFileName;
            }
        }
        public string ReportFileName
        {
            get
            {
                return this.m_ReportFileName;
            }
        }

        private string m_LogFileName;
        private string m_ReportFileName;
        private LoggingChannel m_Channel;
        /// <summary>
        /// True once HTML exists for the current log path; reset by PrepareReportFileName.
        /// </summary>
        private bool m_HTMLGenerated;
    }
}
