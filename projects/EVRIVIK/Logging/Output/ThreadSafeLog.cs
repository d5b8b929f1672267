using System;
using System.Diagnostics;

namespace EVRIVIK.Logging.Output
{
	/// <summary>
	/// A thread safe log.
	/// </summary>
	public class ThreadSafeLog : Log
	{
		#region protected members

		/// <summary>
		/// Back-end thread for logging, if doing a thread-safe log.
		/// </summary>
		internal OutputThread	m_OutputThread;


		/// <summary>
		/// The thread safe writer.
		/// </summary>
		protected IWriter		m_UnderlyingWriter; // To be cast to a thread safe writer.

		#endregion


		#region Protected Members

		/// <summary>
		/// IDispose system.
		/// </summary>
		/// <remarks>
		/// IDisposable
		/// </remarks>
		protected override void _Dispose()
		{
			OutputThread LocalOutputThread = null;

			// local part.
			lock (this)
			{
				// Taking and clearing the thread under the lock lets only one Dispose call dispose
				// it; afterwards Start and Stop return early.
				LocalOutputThread = m_OutputThread;
				m_OutputThread = null;
			}

			if (LocalOutputThread != null)
			{
				LocalOutputThread.Dispose();
				base._Dispose();
			}

		}

		#endregion


		/// <summary>
		/// Create a thread safe log; outputs to the trace.
		/// </summary>
		public ThreadSafeLog() : this(false)
		{
		}

		/// <summary>
		/// Create a thread safelog.
		/// </summary>
		/// <param name="useConsole">
		/// true:  Will output to the console, false:  will output to the trace, when
		/// it receives text entries.
		/// </param>
		public ThreadSafeLog(bool useConsole) : this(useConsole ? LogTextOutputType.Console : LogTextOutputType.Trace)
		{
		}

		/// <summary>
		/// Create a thread safe log;
		/// </summary>
		/// <param name="TextOutputType">
		/// </param>
		public ThreadSafeLog(LogTextOutputType TextOutputType) : base(TextOutputType)
		{
			// The base constructor has already run and set a single-threaded m_Type, which is
			// mapped here to its thread-safe counterpart.
			InitOutputThread();
			switch (m_Type)
			{
				case LogType.SingleThreadedTraceLog: 
					m_Type = LogType.ThreadSafeTraceLog;
					break;

				case LogType.SingleThreadedConsoleLog:
					m_Type = LogType.ThreadSafeConsoleLog;
					break;

				case LogType.SingleThreadedDebugLog:
					m_Type = LogType.ThreadSafeDebugLog;
					break;
			}
		}

		/// <summary>
		/// Create a thread safe log for file output.
		/// </summary>
		/// <param name="writer">
		/// An output writer; this class does not take ownership of it.
		/// </param>
		public ThreadSafeLog(IWriter writer) : this(writer, false)
		{
		}

		/// <summary>
		/// Create a thread safe log;
		/// </summary>
		/// <param name="writer">
		/// An output writer.
		/// </param>
		/// <param name="bTakeOwnership">
		///  If true, then this class will take ownership of the writer and call Dispose()
		/// when this class object is disposed.
		/// </param>
		public ThreadSafeLog(IWriter writer, bool bTakeOwnership) : base(writer, bTakeOwnership)
		{
			InitOutputThread();
			// Overwrites the single-threaded type set by the base constructor.
			m_Type = bTakeOwnership ? LogType.ThreadSafeCustomLogWithOwnership : LogType.ThreadSafeCustomLog;
		}

		/// <summary>
		/// Initialize the output thread.
		/// </summary>
		protected void InitOutputThread()
		{
			// The thread wraps the writer chosen by the base constructor, then replaces it as
			// m_OutputWriter, so entries go to the thread, which forwards them to that writer;
			// m_DisposableWriter still refers to the original writer.
			m_OutputThread = new OutputThread(m_OutputWriter);
			m_UnderlyingWriter = m_OutputWriter;
			m_OutputWriter     = m_OutputThread; // ok, now we're running!
		}


		/// <summary>
		/// Returns true.
		/// </summary>
		public override bool IsMultiThreaded { get { return true; }}

		/// <summary>
		/// Start logging.
		/// </summary>
		public override void Start()
		{
			OutputThread	LocalOutputThread = null;

			// local part.
			lock (this)
			{
				// Once Dispose has cleared the thread, Start does nothing, not even base.Start.
				if (m_OutputThread != null)
					LocalOutputThread = m_OutputThread;
				else
					return;
			}

			// The output thread is started before base.Start runs.
			LocalOutputThread.Start();

			// handle base class start
			base.Start();
		}
		
		/// <summary>
		/// Stop logging.
		/// </summary>
		public override void Stop()
		{
			OutputThread	LocalOutputThread = null;

			// local part.
			lock (this)
			{
				if (m_OutputThread != null)
					LocalOutputThread = m_OutputThread;
				else
					return;
			}

			// tell the logging object it is (thread safely) halting
			// and will shut down.
			LocalOutputThread.Stop(true);

			// Runs only after the output thread has been told to stop, so an owned writer is
			// closed after the thread halts, not while it may still be writing.
			base.Stop();
		}
	}
}
