using System;

namespace EVRIVIK.Instrumentation
	{
	/// <summary>
	/// The class counts on the inheriting class to implement _LoadCache() which will provide the loaded data object
	/// The same object will be accessible externally and taken under the reader lock control using EnterMultiUserMode()
	/// </summary>
	public abstract class ReloadableCache<TCache>:ReloadableObject
		{
		#region Construction
		/// <summary>
		/// Caches get only the exclusive lock. Data access is guarded by m_CacheLock instead.
		/// </summary>
		protected ReloadableCache()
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
					// Equal hash codes count as unchanged, so a new object with a colliding hash
					// is dropped. For types without their own GetHashCode override, this compares
					// instances.
					if(m_Data!=null && value!=null && value.GetHashCode()==m_Data.GetHashCode())
						{
						// If the data were not really changed comparing by the hash code we do not need to replace it.
						// Otherwise it would cause way too many resets by the database change monitoring
						return;
						}
					TCache cacheDispose=m_Data;
					m_Data=value;
					// The old value is disposed while m_CacheLock is held. Readers that fetched it
					// earlier may still be holding a disposed object.
					if(cacheDispose!=null && cacheDispose is IDisposable)
						{
						((IDisposable)cacheDispose).Dispose();
						}

					// Forces a full collection on every real replacement, which is costly for
					// frequent reloads.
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
				// Blocks until the first reload ends and throws if it failed. After that it may still
				// return null if _LoadCache returned null.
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
				// This does not wait, so it is false before the first reload.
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
			// Runs under the base writer lock from Reload. The setter also takes m_CacheLock, so
			// lock order is writer lock, then cache lock.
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
