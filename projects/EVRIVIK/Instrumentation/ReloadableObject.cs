using System;
using System.Linq;
using System.Threading;

namespace EVRIVIK.Instrumentation
	{
	/// <summary>
	/// Base for objects that keep data in memory and refresh it on a one-shot timer or on signals.
	/// Readers share m_ReloadLock through EnterMultiUserMode, while Reload and timer setup take it
	/// exclusively.
	/// </summary>
	public abstract class ReloadableObject:IDisposable
		{
		#region Construction
		protected ReloadableObject()
			{
			// Runs before derived constructors finish. With a zero InitialReloadDelay, the first
			// reload calls the derived _Reload on a partly built object, unless the derived class
			// brackets construction with _InitializationInsideConstructorBegin/Complete.
			InitialReload();
			}
		#endregion

		#region IDisposable Members
		public virtual void Dispose()
			{
			ExecuteDispose();

			// The signal handler is stopped before its events are closed. Without this, a running
			// _SignalHandler would touch closed handles.
			if(m_evtSignalHandlerComplete!=null)
				{
				// Cancels any pending delay so the handler returns without reloading, then waits
				// for its finally block to set Complete.
				m_evtCancelSignalHandler.Set();
				m_evtSignalHandlerComplete.WaitOne();
				m_evtCancelSignalHandler.Close();
				m_evtSignalHandlerComplete.Close();
				m_evtSignalHandlerComplete=null;
				m_evtCancelSignalHandler=null;
				}

			if(m_evtFirstReloadComplete!=null)
				{
				m_evtFirstReloadComplete.Close();
				m_evtFirstReloadComplete=null;
				}

			if(m_evtClassInitializationComplete!=null)
				{
				m_evtClassInitializationComplete.Close();
				m_evtClassInitializationComplete=null;
				}

			if(m_Timer!=null)
				{
				m_Timer.Dispose();
				m_Timer=null;
				}
			}
		protected virtual void ExecuteDispose()
			{
			}
		#endregion


		#region Locking the object
		/// <summary>
		/// Holds a reader lock so the object can be used in a multi-user/read access way
		/// </summary>
		/// <returns>An object holding a reader lock.  Dispose() (e.g. using()) disengaging it.</returns>
		/// <exception cref="System.InvalidOperationException">Thrown if the object does not allow entering multi-user mode</exception>
		public ReaderLockUsage EnterMultiUserMode()
			{
			if(!_CanEnterMultiUserMode)
				{
				throw new InvalidOperationException("The specific implementation prohibits entering multi-user mode");
				}
			return new ReaderLockUsage(m_ReloadLock);
			}
		/// <summary>
		/// ReloadableCache seals this to false, so EnterMultiUserMode and LastReload throw on
		/// caches.
		/// </summary>
		protected internal virtual bool _CanEnterMultiUserMode { get { return true; } }

		internal WriterLockUsage EnterSingleUserMode()
			{
			return new WriterLockUsage(m_ReloadLock);
			}
		#endregion
		#region Reload per clock
		protected void ConfigureNextReload()
			{
			TimeSpan tsNextTick=_NextTick;
			// A zero or negative tick means no further timed reload is scheduled.
			if(tsNextTick.Ticks>0)
				SetNextReload(tsNextTick);
			}
		private void SetNextReload(TimeSpan tsInterval)
			{
			using(EnterSingleUserMode())
				{
				if(m_Timer!=null)
					m_Timer.Dispose();
				// An infinite period makes the timer fire once. Each ExecuteReload reschedules it
				// through ConfigureNextReload.
				m_Timer=new Timer(_TimerCallback,null,tsInterval,new TimeSpan(0,0,0,0,Timeout.Infinite));
				}
			}
		protected virtual TimeSpan _NextTick
			{
			get
				{
				// Targets 01:00 tomorrow, despite the variable name. Example: called at 22:30,
				// this returns 2h30m.
				DateTime dtMidnight=DateTime.Today.AddDays(1).AddHours(1);
				return dtMidnight-DateTime.Now;
				}
			}
		protected virtual TimerCallback _TimerCallback
			{
			get
				{
				return new TimerCallback(_ReloadThread);
				}
			}
		protected Timer m_Timer;
		#endregion

		#region Reload per signal
		protected virtual void EnterSignalHandler(object state)
			{
			}
		protected virtual void ExitSignalHandler(object state)
			{
			}
		protected bool InSignalHandler
			{
			get
				{
				// Complete is reset while a handler runs, so a zero-timeout wait that fails means
				// a handler is active.
				return !m_evtSignalHandlerComplete.WaitOne(0);
				}
			}
		protected void ReloadSignal(object state,bool waitUntilReloadComplete=false)
			{
			// This check takes a reader lock, so it throws InvalidOperationException on classes
			// that forbid multi-user mode, such as ReloadableCache.
			if(!IsReloadNeeded)
				return;

			// When waiting, the handler is started on this thread first, so the handler event has
			// been reset by the new handler before the wait begins.
			if(waitUntilReloadComplete)
				{
				_ReloadSignal(state);
				m_evtSignalHandlerComplete.WaitOne();
				}
			else
				EVRIVIK.Common.Singleton<ThreadInstrumentation>.Instance.StartLinkedThread(new ParameterizedThreadStart(_ReloadSignal),state);
			}
		// This void is necessary because of the potential race condition related to  m_evtCancelSignalHandler.Reset() called
		// in _SignalHandler().  This conflict with the trigger: m_evtCancelSignalHandler.Set() called in SignalHandler() below.
		// This void solves the problem by monitoring and guarding access to both. It also adds periodic
		// reload reduction at this level.  The mentioned mechanism deals with multiple signals coming from the instant objects.
		protected void _ReloadSignal(object state)
			{
			// Serialises signals so only one handler exists at a time. A newer signal cancels the
			// pending one, which debounces bursts into a single reload.
			lock(m_ReloadSignalsLock)
				{
				if(InSignalHandler)
					{
					m_evtCancelSignalHandler.Set();
					m_evtSignalHandlerComplete.WaitOne();
					}
				// Cleared before starting the handler, so the wait below returns only once the new
				// handler has reset Complete. Otherwise the next signal could see a stale Complete
				// state.
				m_evtSignalHandlerBegan.Reset();
				EVRIVIK.Common.Singleton<ThreadInstrumentation>.Instance.StartLinkedThread(new ParameterizedThreadStart(_SignalHandler),state);
				// this line is to make sure the signal forming thread will wait to make sure the previous one has cleared the blocking~m_evtCancelSignalHandler
				m_evtSignalHandlerBegan.WaitOne();
				}
			}
		/// <summary>
		/// The signals from the code which instigate the data changes (provided they call ReloadSignal()) are cached and processed
		/// so multiple signals will only trigger one reload.
		/// </summary>
		/// <remarks>
		/// This is determined by the value of SignalReloadDelay.  If the delays which expired.  It is reset with each call to _SignalHandler().
		/// It is here for the inheriting objects so they can 
		/// override this method and fine tune their reloading delay.
		/// </remarks>
		protected virtual TimeSpan SignalReloadDelay
			{
			get
				{
				return new TimeSpan(0,0,0,0,100);
				}
			}
		/// <summary>
		/// The later the lock is taken the most probable is missing the moment when the last calling thread comes out from EnterSignalHandler method and wants to proceed with the trigger.
		/// </summary>
		private void _SignalHandler(object state)
			{
			try
				{
				// Reset before Began is set, so a signalling thread that resumes after Began sees
				// InSignalHandler as true.
				m_evtSignalHandlerComplete.Reset();
				m_evtSignalHandlerBegan.Set();
				EnterSignalHandler(state);
				// The reload happens only if no newer signal cancelled within SignalReloadDelay,
				// 100 ms by default.
				bool bReloadRequired=!m_evtCancelSignalHandler.WaitOne(SignalReloadDelay);
				if(bReloadRequired)
					{
					_ReloadThread(state);
					}
				}
			finally
			{
				ExitSignalHandler(state);
				// Cleared before Complete is set, so the next handler does not start out already
				// cancelled.
				m_evtCancelSignalHandler.Reset();
				m_evtSignalHandlerComplete.Set();
			}
			}
		private ReaderWriterLock m_ReloadLock=new ReaderWriterLock();
		private object m_ReloadSignalsLock=new object();
		private ManualResetEvent m_evtCancelSignalHandler=new ManualResetEvent(false);
		private ManualResetEvent m_evtSignalHandlerComplete=new ManualResetEvent(true);
		private ManualResetEvent m_evtSignalHandlerBegan=new ManualResetEvent(false);
		#endregion

		#region Reloading
		/// <summary>
		/// Override to declare a delay between creating the object and the first initialization.
		/// Can be used to preparing everything for the fisrt reload without actually reloading.
		/// This is an advanced feature which does not need to be handled in most cases
		/// Note: the reloading thread will block at the first usage of the reloadable object until
		/// data are getting first reloaded.
		/// </summary>
		protected virtual TimeSpan InitialReloadDelay
			{
			get
				{
				return new TimeSpan(0,0,0,0,100);
				}
			}
		private void InitialReload()
			{
			TimeSpan tsInitial=InitialReloadDelay;
			// With a positive delay, the first reload runs on a timer thread. Callers use
			// WaitUntilFirstReload or Data to block until it ends.
			if(tsInitial.Ticks>0)
				{
				SetNextReload(tsInitial);
				}
			else
				{
				// Exceptions here propagate out of the constructor, because this path bypasses
				// _ReloadThread's catch.
				ExecuteReload(null);
				m_evtFirstReloadComplete.Set();
				}
			}
		private ManualResetEvent m_evtFirstReloadComplete=new ManualResetEvent(false);
		#endregion

		#region Status
		public void WaitUntilFirstReload()
			{
			// A failed first reload also sets the event, so waiters are told instead of blocked.
			m_evtFirstReloadComplete.WaitOne();
			if(!_initialized)
				throw new ApplicationException("Reloadable object failed to do initial load.  Cannot continue.");
			}
		public bool FirstReloadComplete
			{
			get
				{
				return m_evtFirstReloadComplete.WaitOne(0) && _initialized;
				}
			}
		#endregion

		#region New (quiet) Reload
		/// <summary>
		/// Entry point for timer and signal reloads. Failures are logged as fatal and swallowed by
		/// default through OnExceptionDuringReloadThread.
		/// </summary>
		private void _ReloadThread(object state)
			{
			// intercept any new exceptions and make sure the thread gets executed cleanly 
			// without unhadled exceptions being thrown and ignored
			//
			try
				{
				OnReloadThreadBegin(state);
				ExecuteReload(state);
				OnReloadThreadComplete(state);
				m_evtFirstReloadComplete.Set();
				}
			catch(Exception ex)
				{
				ExceptionInstrumentation.Trace(Logging.LoggingLevel.FatalError,ex,
					string.Format("Unhandled failure during reloading for '{0}'",GetType().FullName),
					ExceptionInstrumentation.TraceDetails.Full);
				// Releases waiters of a failed first reload, so WaitUntilFirstReload throws; the event is
				// null once disposed.
				m_evtFirstReloadComplete?.Set();
				if(!OnExceptionDuringReloadThread(ex))
					throw;
				}
			}
		protected virtual void OnReloadThreadBegin(object state)
			{
			}
		protected virtual void OnReloadThreadComplete(object state)
			{
			}
		protected virtual void ExecuteReload(object state)
			{
			try
				{
				Reload(state);
				// Only a successful reload clears the consecutive count. The lifetime count is
				// never cleared.
				_exceptionsCounterConsecutive=0;
				}
			catch(Exception ex)
				{
				_exceptionsCounterConsecutive++;_exceptionsCounterTotalLifeTime++;
				ExceptionInstrumentation.Trace(Logging.LoggingLevel.Exception,ex,
					string.Format("Failure during reloading for '{0}' ({1}/{2})",GetType().FullName,_exceptionsCounterConsecutive,_exceptionsCounterTotalLifeTime),
					ExceptionInstrumentation.TraceDetails.Full);
				// Failure handling, in order: a hook veto, a failed first load, then the
				// consecutive limit, then the lifetime limit. Any throw here skips
				// ConfigureNextReload, which stops timed reloads.
				if(!OnExceptionDuringReload(ex))
					throw new ApplicationException("Application deemed error as unrecoverable.  Cannot continue.");

				// if it was first reload _AND_ it failed, we need to let the client know to prevent
				// making any calls and this insance will _NOT_ be serviceable later.  _OR_
				// if it fails second time in the row...
				if(!_initialized)
					throw new ApplicationException("Reloadable object failed to do initial load.  Cannot continue.");
				// A limit of zero or less disables that check. With the default of 10, the tenth
				// failure in a row throws.
				if(ConsecutiveExceptionsBeforeStoppingReloading>0 && _exceptionsCounterConsecutive>=ConsecutiveExceptionsBeforeStoppingReloading)
					throw new ApplicationException(string.Format("Reloading failed {0} times in the row.  Cannot continue.",_exceptionsCounterConsecutive));
				if(TotalLifetimeExceptionsBeforeStoppingReloading>0	&& _exceptionsCounterTotalLifeTime>=TotalLifetimeExceptionsBeforeStoppingReloading)
					throw new ApplicationException(string.Format("Reloading failed {0} times during lifetime of the object.  Cannot continue.",_exceptionsCounterTotalLifeTime));
				}
			// Reached after success or a tolerated failure, so the schedule keeps running.
			ConfigureNextReload();
			}

		/// <summary>
		/// This will reload the object if the reload threshold has passed.
		/// This method can be used to force the reloading if (for some reason)
		/// the reload is triggered by something else that a timer.
		/// If the time threshold is not exceeded, no reload occurs
		/// </summary>
		protected void Reload(object state)
			{
			using(EnterSingleUserMode())
				{
				// The threshold is checked again under the writer lock, because a concurrent
				// reload may have run since IsReloadNeeded was read.
				if(!_IsReloadNeeded)
					return;

				bool bFirstTimeReload=!_initialized;
				if(bFirstTimeReload)
					{
					// Blocks the first reload until the derived constructor signals completion, if
					// it called _InitializationInsideConstructorBegin.
					_WaitForClassConstructorComplete();
					_InitializationPreload();
					}
				_Reload(state);
				if(bFirstTimeReload)
					{
					_InitializationPostload();
					}
				_initialized=true;
				// Set only after _Reload succeeds, so a failed reload is retried on the next
				// trigger without waiting out the threshold.
				MarkLastReload();
				}
			}
		#region _Reload Hooks
		/// <summary>
		/// Can be used to implement your own checks.  Otherwise, default threshold value is used
		/// </summary>
		protected virtual bool IsReloadNeeded
			{
			get
				{
				using(EnterMultiUserMode())
					{
					return _IsReloadNeeded;
					}
				}
			}
		protected virtual bool _IsReloadNeeded
			{
			get
				{
				if(m_LastReloadTS==DateTime.MinValue) // never reloaded
					return true;
				else
					{
					TimeSpan tsElapsed=DateTime.Now-m_LastReloadTS;
					TimeSpan tsThreshold=ReloadThreashold;
					// Strictly greater. With the 100 ms default, a request exactly 100 ms after
					// the last reload is skipped.
					bool bReloadNeeded=tsElapsed>tsThreshold;
					return bReloadNeeded;
					}
				}
			}
		protected virtual void _InitializationPreload()
			{
			}
		protected virtual void _InitializationPostload()
			{
			}
		protected void _InitializationInsideConstructorBegin()
			{
			// This is to control race conditions on construction.  Two issues here:
			// 1) This class is constructed first followed by the inheriting classes.  The base constructor
			// sets its TS to zero in this case meaning the object needs to be reloaded.  If the derived classes
			// register themselves for reloading, the race condition may happen.
			// 2) Poor programming due to conflicting threads
			//
			// To solve this problem the class(es) is needed to spot out the boundaries (begining/end) of construction
			// with these method calls.
			m_evtClassInitializationComplete.Reset();
			}
		protected void _InitializationInsideConstructorComplete()
			{
			m_evtClassInitializationComplete.Set();
			}
		protected void _WaitForClassConstructorComplete()
			{
			m_evtClassInitializationComplete.WaitOne();
			}
		/// <summary>
		/// Allows you to exit the multi-threaded reloading run by reporting the exception
		/// </summary>
		/// <param name="ex">Reported exception</param>
		/// <returns>true if the exception is to be swallowed, otherwise false to rethrow it</returns>
		protected virtual bool OnExceptionDuringReloadThread(Exception ex)
			{
			return true;
			}
		/// <summary>
		/// Allows you to exit the reloading procedure by reporting the exception
		/// </summary>
		/// <param name="ex">Reported exception</param>
		/// <returns>true if the exception is recoverable, otherwise false</returns>
		protected virtual bool OnExceptionDuringReload(Exception ex)
			{
			return true;
			}

		private ManualResetEvent m_evtClassInitializationComplete=new ManualResetEvent(true);
		// register of exceptions that occured during this object lifetime
		private int _exceptionsCounterTotalLifeTime=0;
		private int _exceptionsCounterConsecutive=0;
		#endregion

		#region Internal Exception Control
		protected virtual int ConsecutiveExceptionsBeforeStoppingReloading { get { return 10; } } // 0 for unlimited
		/// <summary>
		/// The default of -1 also disables the lifetime limit, because the check requires a value
		/// above zero.
		/// </summary>
		protected virtual int TotalLifetimeExceptionsBeforeStoppingReloading { get { return -1; } } // 0 for unlimited
		#endregion

		#region _Reload
		/// <summary>
		/// Records the time of the last successful reload.
		/// </summary>
		private void MarkLastReload()
			{
			m_LastReloadTS=DateTime.Now;
			}
		private bool _initialized=false;
		private DateTime m_LastReloadTS=DateTime.MinValue;
		#endregion
		#region Reload Timing
		protected virtual TimeSpan ReloadThreashold
			{
			get
				{
				return new TimeSpan(0,0,0,0,100);
				}
			}
		/// <summary>
		/// If you need to access or expose the object while it was reloaded
		/// take the value from here
		/// </summary>
		public DateTime LastReload
			{
			get
				{
				using(EnterMultiUserMode())
					{
					return _LastReload;
					}
				}
			}
		protected DateTime _LastReload
		{
			get
				{
				return m_LastReloadTS;
				}
		}
		#endregion
		#endregion
		#region Extension

		/// <summary>
		/// Depending on the implementation, the object may generate the data payload.  Otherwise
		/// the payload resides inside the reloadable object and the reloading updates the internal data.
		/// In both cases the _Reload() iteration implemented the specific reloading logic
		/// </summary>
		protected abstract void _Reload(object state);
		#endregion
		}
	}
