using System;
using System.IO;
using System.Diagnostics;

namespace EVRIVIK.Logging.Output
{
	/// <summary>
	/// A single threaded log.
	/// </summary>
	public class Log : LogImpl
	{
		#region protected members

		/// <summary>
		/// The writer associated with this class;
		/// If null, this class does not (own) the writer.
		/// </summary>
		protected IWriter		m_DisposableWriter;

		/// <summary>
		/// The stream associated with this class;
		/// If null, this class does not (own) the stream.
		/// </summary>
		protected Stream		m_DisposableStream;

		/// <summary>
		/// Type of log;
		/// </summary>
		protected LogType		m_Type;

		#endregion

		#region public section

		#region constructors 

		/// <summary>
		/// Create a log; defaults to outputting to TRACE.
		/// </summary>
		public Log() : this(LogTextOutputType.Trace)
		{
		}

		/// <summary>
		/// Create a log;
		/// </summary>
		/// <param name="useConsole">
		/// true:  Will output to the console, false:  will output to the trace, when
		/// it receives text entries.
		/// </param>
		public Log(bool useConsole) : this(useConsole ? LogTextOutputType.Console : LogTextOutputType.Trace)
		{
		}

		/// <summary>
		/// Entry type.
		/// </summary>
		protected LogFileType	m_EntryType = LogFileType.Text;

		/// <summary>
		/// Create a log;
		/// </summary>
		/// <param name="TextOutputType">
		/// </param>
		public Log(LogTextOutputType TextOutputType)
		{
			IWriter writer = null;

			switch (TextOutputType)
			{
				case LogTextOutputType.Trace:
					writer = new TraceWriter();
					m_Type = LogType.SingleThreadedTraceLog;
					break;

				case LogTextOutputType.Console:
					writer = new ConsoleWriter();
					m_Type = LogType.SingleThreadedConsoleLog;
					break;

				case LogTextOutputType.Debug:
					writer = new DebugWriter();
					m_Type = LogType.SingleThreadedDebugLog;
					break;
			}

			// m_OutputWriter must be set before InitOwnership, which copies it into
			// m_DisposableWriter; in the reverse order ownership would record null and the writer
			// would never be closed or disposed.
			m_OutputWriter = writer; // this class is now responsible for disposing.
			InitOwnership(true);
		}

		/// <summary>
		/// Create a log for file output.
		/// </summary>
		/// <param name="writer">
		/// An output writer; this class does not take ownership of it.
		/// </param>
		public Log(IWriter writer) : this(writer, false)
		{
		}

		/// <summary>
		/// Create a log.
		/// </summary>
		/// <param name="writer">
		/// An output writer.
		/// </param>
		/// <param name="bTakeOwnership">
		/// If true, then this class will take ownership of the writer and call Dispose()
		/// when this class object is disposed.
		/// </param>
		public Log(IWriter writer, bool bTakeOwnership)
		{
			m_OutputWriter = writer; 
			// The type records ownership, so callers can tell from Type whether disposing the log
			// will also dispose the writer.
			m_Type = bTakeOwnership ? LogType.SingleThreadedCustomLogWithOwnership : LogType.SingleThreadedCustomLog;
			InitOwnership(bTakeOwnership);
		}

		#endregion

		/// <summary>
		/// Return the type of log.
		/// </summary>
		/// <remarks>
		/// <see cref="LogType"/>
		/// </remarks>
		public LogType Type { get { return m_Type; } }

		/// <summary>
		/// Return the log type: text or binary.
		/// </summary>
		public override LogFileType EntryType { get { return m_EntryType; } }

		/// <summary>
		/// Returns false.
		/// </summary>
		public override bool IsMultiThreaded { get { return false; }}

		/// <summary>
		/// Set ownership.
		/// </summary>
		/// <param name="bTakeOwnership">
		/// false: default, don't dispose of the writer, true:  this class will dispose of the writer.
		/// </param>
		protected void InitOwnership(bool bTakeOwnership)
		{
			// Without ownership m_DisposableWriter stays null, which is what Stop and _Dispose
			// test so that a caller's writer is left open.
			if (bTakeOwnership)
				m_DisposableWriter = m_OutputWriter;
		}

		/// <summary>
		/// Called on a service stop.  This will
		/// close the output writer if it is owned by this class.
		/// </summary>
		public override void Stop()
		{
			base.Stop();
			// Stop only closes an owned writer and keeps the reference; the same writer is still
			// disposed later by _Dispose.
			if (m_DisposableWriter != null)
				m_DisposableWriter.Close();
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Called from a Dispose() call.
		/// </summary>
		protected override void _Dispose()
		{
			IWriter		LocalWriter = null;
			Stream		LocalStream = null;

			// local part.
			lock (this)
			{
				LocalStream = m_DisposableStream;
				LocalWriter = m_DisposableWriter;

				m_DisposableWriter = null;
				m_DisposableStream = null;

			}

			if (LocalWriter != null)
			{
				DisposeWriter(LocalWriter);
			}

			if (LocalStream != null)
			{
				IDisposable d = LocalStream as IDisposable;
     
				if (d != null)
					d.Dispose();
			}

			// base local members
			base._Dispose();
		}


		/// <summary>
		/// Dispose of a writer, unknown class.
		/// </summary>
		/// <param name="writer">object to check.</param>
		protected static void DisposeWriter(IWriter writer)
		{
			// IWriter need not implement IDisposable; a writer that does not is left alone here.
			IDisposable d = writer as IDisposable;
     
			if (d != null)
				d.Dispose();
		}

		#endregion
	}
}
