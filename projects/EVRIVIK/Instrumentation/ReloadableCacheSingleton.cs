using System;
using EVRIVIK.Common;

namespace EVRIVIK.Instrumentation
	{
	/// <summary>
	/// The class counts on the inheriting class to implement _LoadCache() which will provide the loaded data object
	/// The same object will be accessible externally and taken under the reader lock control using EnterMultiUserMode()
	/// </summary>
	public abstract class ReloadableCacheSingleton<T,TCache>:ReloadableSingleton<T> where T:IRefCounted
		{
		#region Construction
		protected ReloadableCacheSingleton()
			{
			}
		#endregion

		#region Abstract methods	
		/// <summary>
		/// Child classes are to override this method to implement the conenct acquisition
		/// </summary>
		protected abstract TCache _LoadCache(object state);
		#endregion

		#region Data Handling
		/// <summary>
		/// access both with and without caching.
		/// This property does not block if the first reload did not happen.
		/// For most used cases please use Data property with automatic blocking.
		/// </summary>
		protected TCache _Data
			{
			get
				{
				lock(m_CacheLock)
					{
					return m_Data;
					}
				}
			set
				{
				lock(m_CacheLock)
					{
					// Equal hash codes mean no replacement. Without a GetHashCode override, only
					// the same instance is skipped.
					if(m_Data!=null && value!=null && value.GetHashCode()==m_Data.GetHashCode())
						{
						// If the data were not really changed comparing by the hash code we do not need to replace it.
						// Otherwise it would cause way too many resets by the database change monitoring
						return;
						}
					TCache cacheDispose=m_Data;
					m_Data=value;
					// The previous value is disposed under the lock. Earlier readers may still
					// hold it.
					if(cacheDispose!=null && cacheDispose is IDisposable)
						{
						((IDisposable)cacheDispose).Dispose();
						}

					// A full collection runs on every real replacement.
					GC.Collect();
					}
				}
			}
		private object m_CacheLock=new object();
		private TCache m_Data;
		/// <summary>
		/// This method guarantees that data are not null, if the first reload is already executed
		/// if it is not executed, it waits for it to complete.
		/// Since this class does not support blocking reload the whole data, data update are safe w/o locking
		/// </summary>
		public TCache Data
			{
			get
				{
				// Waits for the first reload and throws if it failed. The value can still be null if
				// _LoadCache returned null.
				WaitUntilFirstReload();
				return _Data;
				}
			protected set
				{
				_Data=value;
				}
			}
		public bool HasData
			{
			get
				{
				return _Data!=null;
				}
			}
		#endregion
		#region _Reload 

		/// <summary>
		/// Here we replace cached data with the newly loaded one
		/// </summary>
		protected override void _Reload(object state)
			{
			TCache cacheNew=_LoadCache(state);
			// Runs inside the base writer lock. Lock order is writer lock, then m_CacheLock.
			Data=cacheNew;
			}

		#region _Reload Hooks

		#region Control of Access
		/// <summary>
		/// Entering multiuser mode is not supported in this implementation.  It only supports
		/// single user (default) mode which is automatic for most of the operations executed by
		/// the Reloadable Object base.
		/// </summary>
		protected internal sealed override bool _CanEnterMultiUserMode { get { return false; } }
		#endregion
		#endregion
		#endregion

		}
	}
