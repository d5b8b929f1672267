using System;
using System.Linq;
using System.Threading;
using EVRIVIK.Common;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("EVRIVIK.DataAccess")]

namespace EVRIVIK.Instrumentation
	{
	/// <summary>
	/// Singleton counterpart of ReloadableObject, with the same reload, signal and failure rules.
	/// Reload here stamps the time only when state is null.
	/// </summary>
	public abstract class ReloadableSingleton<T>:Singleton<T> where T:IRefCounted
		{
		#region Construction
		protected ReloadableSingleton()
			{
			// Runs from the base constructor chain, before derived constructors complete. The same
			// ordering rules as ReloadableObject apply.
			InitialReload();
			}
		#endregion

		#region IDisposable Members
		protected override void ExecuteDispose()
			{
			// Stops the signal handler before closing events, so a running handler never touches a
			// closed handle. Base cleanup runs last.
			if(m_evtSignalHandlerComplete!=null)
				{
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
			base.ExecuteDispose();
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
			// Zero or negative means no further timed reload.
			if(tsNextTick.Ticks>0)
				SetNextReload(tsNextTick);
			}
		private void SetNextReload(TimeSpan tsInterval)
			{
			using(EnterSingleUserMode())
				{
				if(m_Timer!=null)
					m_Timer.Dispose();
				// A one-shot timer, re-armed after each ExecuteReload.
				m_Timer=new Timer(_TimerCallback,null,tsInterval,new TimeSpan(0,0,0,0,Timeout.Infinite));
				}
			}
		protected virtual TimeSpan _NextTick
			{
			get
				{
				// Targets 01:00 tomorrow. Example: at 22:30 this returns 2h30m.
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
				return !m_evtSignalHandlerComplete.WaitOne(0);
				}
			}
		protected void ReloadSignal(object state,bool waitUntilReloadComplete=false)
			{
			// Takes a reader lock, so it throws when _CanEnterMultiUserMode is false.
			if(!IsReloadNeeded)
				return;

			if(waitUntilReloadComplete)
				{
				_ReloadSignal(state);
				m_evtSignalHandlerComplete.WaitOne();
				}
			else
				ThreadInstrumentation.Instance.StartLinkedThread(new ParameterizedThreadStart(_ReloadSignal),state);
			}
		// This void is necessary because of the potential race condition related to  m_evtCancelSignalHandler.Reset() called
		// in _SignalHandler().  This conflict with the trigger: m_evtCancelSignalHandler.Set() called in SignalHandler() below.
		// This void solves the problem by monitoring and guarding access to both. It also adds periodic
		// reload reduction at this level.  The mentioned mechanism deals with multiple signals coming from the instant objects.
		protected void _ReloadSignal(object state)
			{
			// One handler at a time. A newer signal cancels the pending one, so bursts collapse
			// into one reload.
			lock(m_ReloadSignalsLock)
				{
				if(InSignalHandler)
					{
					m_evtCancelSignalHandler.Set();
					m_evtSignalHandlerComplete.WaitOne();
					}
				// Cleared first, so the wait below ends only after the new handler has reset
				// Complete.
				m_evtSignalHandlerBegan.Reset();
				ThreadInstrumentation.Instance.StartLinkedThread(new ParameterizedThreadStart(_SignalHandler),state);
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
				// Reset before Began is set, so a waiting signaller sees the handler as active.
				m_evtSignalHandlerComplete.Reset();
				m_evtSignalHandlerBegan.Set();
				EnterSignalHandler(state);
				// The reload runs only if no newer signal cancels within SignalReloadDelay.
				bool bReloadRequired=!m_evtCancelSignalHandler.WaitOne(SignalReloadDelay);
				if(bReloadRequired)
					{
					_ReloadThread(state);
					}
				}
			finally
			{
				ExitSignalHandler(state);
				// Cleared before Complete is set, so the next handler does not start out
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
			if(tsInitial.Ticks>0)
				{
				SetNextReload(tsInitial);
				}
			else
				{
				// This path is not caught by _ReloadThread, so failures escape the constructor.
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
				_exceptionsCounterConsecutive=0;
				}
			catch(Exception ex)
				{
				_exceptionsCounterConsecutive++;_exceptionsCounterTotalLifeTime++;
				ExceptionInstrumentation.Trace(Logging.LoggingLevel.Exception,ex,
					string.Format("Failure during reloading for '{0}' ({1}/{2})",GetType().FullName,_exceptionsCounterConsecutive,_exceptionsCounterTotalLifeTime),
					ExceptionInstrumentation.TraceDetails.Full);
				// Order: hook veto, failed first load, consecutive limit, lifetime limit. Throwing
				// skips ConfigureNextReload and ends timed reloads.
				if(!OnExceptionDuringReload(ex))
					throw new ApplicationException("Application deemed error as unrecoverable.  Cannot continue.");

				// if it was first reload _AND_ it failed, we need to let the client know to prevent
				// making any calls and this insance will _NOT_ be serviceable later.  _OR_
				// if it fails second time in the row...
				if(!_initialized)
					throw new ApplicationException("Reloadable object failed to do initial load.  Cannot continue.");
				// Zero or less disables the limit. By default, the tenth consecutive failure
				// throws.
				if(ConsecutiveExceptionsBeforeStoppingReloading>0 && _exceptionsCounterConsecutive>=ConsecutiveExceptionsBeforeStoppingReloading)
					throw new ApplicationException(string.Format("Reloading failed {0} times in the row.  Cannot continue.",_exceptionsCounterConsecutive));
				if(TotalLifetimeExceptionsBeforeStoppingReloading>0	&& _exceptionsCounterTotalLifeTime>=TotalLifetimeExceptionsBeforeStoppingReloading)
					throw new ApplicationException(string.Format("Reloading failed {0} times during lifetime of the object.  Cannot continue.",_exceptionsCounterTotalLifeTime));
				}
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
				// Rechecked under the writer lock in case another reload just ran.
				if(!_IsReloadNeeded)
					return;

				bool bFirstTimeReload=!_initialized;
				if(bFirstTimeReload)
					{
					_WaitForClassConstructorComplete();
					_InitializationPreload();
					}
				_Reload(state);
				if(bFirstTimeReload)
					{
					_InitializationPostload();
					}
				_initialized=true;
				// A reload carrying non-null state, as signal reloads with a state do, leaves the
				// timestamp untouched, so the threshold still counts from the last stateless
				// reload.
				if(state==null)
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
					// Strictly greater than the threshold, 100 ms by default.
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
		protected virtual int ConsecutiveExceptionsBeforeStoppingReloading { get { return 10; } } // 0 for unlimited
		/// <summary>
		/// The default of -1 disables the lifetime limit, like 0.
		/// </summary>
		protected virtual int TotalLifetimeExceptionsBeforeStoppingReloading { get { return -1; } } // 0 for unlimited
		/// <summary>
		/// Records the time of the last reload.
		/// </summary>
		private void MarkLastReload()
			{
			m_LastReloadTS=DateTime.Now;
			}
		private bool _initialized=false;
		/// <summary>
		/// Protected, so derived classes can reset it to DateTime.MinValue and force the next
		/// reload.
		/// </summary>
		protected DateTime m_LastReloadTS=DateTime.MinValue;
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
