using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EVRIVIK.Instrumentation;

namespace EVRIVIK.Containers
{
    /// <summary>
    /// A class that is capable of storing the state dictionary for
    /// and ASP.NET session or HTTP application, and allows thread-safe set/get
    /// with deferrable object deletion
    /// </summary>
    public class ThreadSafeState<TKey, TValue>: IDisposable
    {
		private Dictionary<TKey, TValue> m_Dictionary = new Dictionary<TKey, TValue>();
        /// <summary>
        /// When true, Remove, RemoveBut, Clear and Dispose dispose IDisposable values. When false,
        /// values are only dropped.
        /// </summary>
        protected bool m_TakeOwnership;

        public ThreadSafeState(bool takeOwnership = false)
        {
            m_TakeOwnership = takeOwnership;
        }

        /// <summary>
        /// Gets or sets value
        /// </summary>
        public TValue this[TKey key]
        {
            get
            {
                using (LockContainer())
                {
                    TValue oVal = default(TValue);

                    // A null key yields default(TValue) without a lookup, since Dictionary throws
                    // on null keys. A missing key yields default too.
                    if(key != null) m_Dictionary.TryGetValue(key, out oVal);

                    return oVal;
                }
            }
            set
            {
                using (LockContainer())
                {
                    // Setting with a null key is silently ignored.
                    if (key != null) m_Dictionary[key] = value;
                }
            }
        }
        /// <summary>
        /// Gets all the keys of this container
        /// </summary>
        public List<TKey> Keys
        {
            get
            {
                using (LockContainer())
                {

                    List<TKey> lstKeys = new List<TKey>();

                    foreach (TKey tKey in m_Dictionary.Keys)
                        lstKeys.Add(tKey);

                    return lstKeys;
                }
            }
        }

        /// <summary>
        /// Removes the specified key and destroys the respective object
        /// if the object inherits from IDisposable
        /// </summary>
        public void Remove(TKey key)
        {
			using (LockContainer())
			{
				// The value is disposed, if owned, before the entry is removed. An absent key does
				// nothing.
				if (m_Dictionary.ContainsKey(key))
				{
					DestroyItem(m_Dictionary[key]);
				}

				m_Dictionary.Remove(key);
			}
        }
        /// <summary>
        /// Removes all the keys except the param key, calling Dispose()
        /// on the item if its IDisposable
        /// </summary>
        public void RemoveBut(TKey keyExcept)
        {
            using (LockContainer())
            {
                // Keys are collected first because removing from the Dictionary while enumerating
                // its Keys throws InvalidOperationException.
                List<TKey> lstKeysToRemove = new List<TKey>();

                foreach (TKey tKey in m_Dictionary.Keys)
                {
                    // keyExcept must not be null, since Equals is called on it.
                    if (keyExcept.Equals(tKey) == false)
                        lstKeysToRemove.Add(tKey);
                }

                foreach (TKey tKey in lstKeysToRemove)
                {
                    Remove(tKey);
                }
            }
        }
        private void DestroyItem(object obj)
        {
            // A non-owning store never disposes values.
            if (m_TakeOwnership == false) return;
            if (obj == null) return;

            var adisp = obj as IDisposable;
            if (adisp != null) adisp.Dispose();
        }
        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            using (LockContainer())
            {
                if (m_Dictionary != null)
                {
                    foreach (TValue tValue in m_Dictionary.Values)
                        DestroyItem(tValue);

                    m_Dictionary.Clear();
                }
            }
        }

        public override string ToString()
        {
            using (LockContainer())
            {
                StringBuilder sb = new StringBuilder();

                sb.Append(GetType().FullName).Append(Environment.NewLine);

                // Keys returns a copy, so reading through the indexer while looping is allowed.
                foreach (TKey tKey in Keys)
                {
                    object oVal = this[tKey];
                    // Null values print as NULL.
                    string sVal = "NULL";
                    if (oVal != null)
                        sVal = oVal.ToString();

                    sb.Append("  ").Append(tKey).Append("=");
                    // Multi-line values start on their own line. Key a with value "x\ny" prints "
                    // a=", then a newline, then the value.
                    if (sVal.Contains("\n")) sb.Append(Environment.NewLine);
                    sb.Append(sVal).Append(Environment.NewLine);

                }

                return sb.ToString();
            }
        }

        public MonitorLock LockContainer()
        {
            return new MonitorLock( m_Dictionary);
        }

        public void Dispose()
        {
            // After the first call m_Dictionary is null, so a second Dispose does nothing.
            if (m_Dictionary != null)
            {
                Clear();
                m_Dictionary = null;
            }
        }
    }

    /// <summary>
    /// Represents a key-based non-overlapping collection of this framework objects
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    public class ThreadSafeState<TKey> : ThreadSafeState<TKey, object>
    {
        public ThreadSafeState(bool takeOwnership = false)
            : base(takeOwnership)
        {

        }
    }

    /// <summary>
    /// Represents a key-based non-overlapping collection of this framework objects
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    /// <typeparam name="TValue"></typeparam>
    public class ThreadSafeStateWithOwnership<TKey, TValue> : ThreadSafeState<TKey, TValue>
    {
        /// <summary>
        /// Always owns its values, so removed or cleared IDisposable values are disposed.
        /// </summary>
        public ThreadSafeStateWithOwnership()
            : base(true)
        {

        }
    }

    /// <summary>
    /// Represents a key-based non-overlapping collection of this framework objects
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    public class ThreadSafeStateWithOwnership<TKey> : ThreadSafeStateWithOwnership<TKey, object>
    {
        /// <summary>
        /// Ownership is inherited through the parameterless base constructor, which passes true.
        /// </summary>
        public ThreadSafeStateWithOwnership()
        {

        }
    }

}
