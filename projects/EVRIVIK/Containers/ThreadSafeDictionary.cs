/*
 * Wraps a Dictionary so that each read and write runs while a lock on the inner dictionary is
 * held, and ties stored values to the container's lifetime. Remove and Clear dispose any value
 * that implements IDisposable before dropping it, and Dispose just runs Clear, so the instance can
 * be filled again afterwards. Keys, Values and enumeration hand out copies taken under the lock,
 * so callers iterate without holding it.
 */
using System;
using System.Collections.Generic;
using EVRIVIK.Instrumentation;

namespace EVRIVIK.Containers
{
  public class ThreadSafeDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IDisposable
  {
    /// <summary>
    /// The dictionary is also the lock object for every member, both in the lock statements and
    /// through LockContainer.
    /// </summary>
    protected Dictionary<TKey, TValue> m_dictionary = new Dictionary<TKey, TValue>();

    #region IDictionary<TKey,TValue> Members

    /// <summary>
    /// Locks m_dictionary directly rather than through LockContainer. The getter throws
    /// KeyNotFoundException for a missing key, and the setter replaces an existing value without
    /// disposing it.
    /// </summary>
    public TValue this[TKey key]
    {
      get
      {
        lock (m_dictionary)
        {
          return m_dictionary[key];
        }
      }
      set
      {
        lock (m_dictionary)
        {
          m_dictionary[key] = value;
        }
      }
    }

    public ICollection<TKey> Keys
    {
      get 
      {
        using (LockContainer())
        {
          List<TKey> lstKeys = new List<TKey>();
          foreach (TKey tKey in m_dictionary.Keys)
            lstKeys.Add(tKey);

          return lstKeys;
        };
      }
    }

    public ICollection<TValue> Values
    {
      get 
      { 
        using (LockContainer())
        {
          return new List<TValue>(m_dictionary.Values);
        }
      }
    }

    #endregion

    #region ICollection<KeyValuePair<TKey,TValue>> Members

    public void Add(TKey key, TValue value)
    {
      using (LockContainer())
      {
        // Throws ArgumentException when the key is already present, leaving the existing value in
        // place.
        m_dictionary.Add(key, value);
      }
    }

    public void Add(KeyValuePair<TKey, TValue> item)
    {
      using (LockContainer())
      {
        m_dictionary.Add(item.Key, item.Value);
      }
    }

    public void Clear()
    {
      using (LockContainer())
      {
        if (m_dictionary != null)
        {
          // Every value is disposed before the entries are removed; a Dispose that throws ends the
          // loop before the dictionary is cleared.
          foreach (TValue tValue in m_dictionary.Values)
            DestroyItem(tValue);

          m_dictionary.Clear();
        }
      }
    }

    public bool Contains(KeyValuePair<TKey, TValue> item)
    {
      using (LockContainer())
      {
        return ((ICollection<KeyValuePair<TKey, TValue>>)m_dictionary).Contains(item);
      }
    }

    public bool ContainsKey(TKey key)
    {
      using (LockContainer())
      {
        return m_dictionary.ContainsKey(key);
      }
    }

    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
    {
      using (LockContainer())
      {
        ((ICollection<KeyValuePair<TKey, TValue>>)m_dictionary).CopyTo(array, arrayIndex);
      }
    }

    public int Count
    {
      get 
      {
        using (LockContainer())
        {
          return m_dictionary.Count;
        }
      }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    public bool Remove(TKey key)
    {
      // Disposes the stored value if present. Returns false when the key was absent.
      using (LockContainer())
      {
        if (m_dictionary.ContainsKey(key))
        {
          DestroyItem(m_dictionary[key]);
        }

        return m_dictionary.Remove(key);
      }
    }

    public bool Remove(KeyValuePair<TKey, TValue> item)
    {
      using (LockContainer())
      {
        // Both key and value must match before the stored value is disposed, so a key match alone
        // neither disposes nor removes anything.
        if (((ICollection<KeyValuePair<TKey, TValue>>)m_dictionary).Contains(item))
        {
          DestroyItem(m_dictionary[item.Key]);
        }

        return ((ICollection<KeyValuePair<TKey, TValue>>)m_dictionary).Remove(item);
      }
    }

    #endregion

    #region IEnumerable<KeyValuePair<TKey,TValue>> Members

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
      List<KeyValuePair<TKey, TValue>> lstItems;

      using (LockContainer())
      {
        // The snapshot is taken under the lock and enumerated after it is released, so later
        // changes neither show up in nor break a running enumeration.
        lstItems = new List<KeyValuePair<TKey, TValue>>(m_dictionary);
      }

      return lstItems.GetEnumerator();
    }

    #endregion

    #region IEnumerable Members

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion


    #region IDictionary<TKey,TValue> Members

    public bool TryGetValue(TKey key, out TValue value)
    {
      using (LockContainer())
      {
        return m_dictionary.TryGetValue(key, out value);
      }
    }

    #endregion

    public void Dispose()
    {
      Clear();
    }

    /// <summary>
    /// Returns a new MonitorLock over m_dictionary; members put it in a using block so it is
    /// disposed on exit, and outside callers can do the same to group several calls.
    /// </summary>
    public MonitorLock LockContainer()
    {
      return new MonitorLock(m_dictionary); 
    }
    private void DestroyItem(object obj)
    {
        if (obj == null) return;

        var adisp = obj as IDisposable;
        if (adisp != null) adisp.Dispose();
    }
  }
}
