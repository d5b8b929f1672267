using System;
using System.Collections;
using System.Collections.Generic;

namespace EVRIVIK.Containers
{
  /// <summary>
  /// Dictionary that keeps its keys in the order they were added. Enumeration, Keys/Values,
  /// KeysAsAdded/ValuesAsAdded and GetKeyAt/GetValueAt follow that order; setting an existing key
  /// keeps its position, removing a key closes the gap.
  /// </summary>
  public class ListDictionary<TKey, TValue> : IDictionary<TKey, TValue>
  {
    protected Dictionary<TKey, TValue> m_dictionary = new Dictionary<TKey, TValue>();
    protected List<TKey> m_keys = new List<TKey>();

    public TValue this[TKey key]
    {
      get { return m_dictionary[key]; }
      set
      {
        if (!m_dictionary.ContainsKey(key)) m_keys.Add(key);
        m_dictionary[key] = value;
      }
    }

    public IList<TKey> KeysAsAdded { get { return m_keys.AsReadOnly(); } }
    public List<TValue> ValuesAsAdded { get { return m_keys.ConvertAll(k => m_dictionary[k]); } }

    public TKey GetKeyAt(int index) { return m_keys[index]; }
    public TValue GetValueAt(int index) { return m_dictionary[m_keys[index]]; }

    /// <summary>
    /// A plain copy; the order is not kept.
    /// </summary>
    public Dictionary<TKey, TValue> ToDictionary() { return new Dictionary<TKey, TValue>(m_dictionary); }

    public ICollection<TKey> Keys { get { return KeysAsAdded; } }
    public ICollection<TValue> Values { get { return ValuesAsAdded; } }
    public int Count { get { return m_keys.Count; } }
    public bool IsReadOnly { get { return false; } }

    public void Add(TKey key, TValue value)
    {
      m_dictionary.Add(key, value);
      m_keys.Add(key);
    }

    public bool Remove(TKey key)
    {
      return m_dictionary.Remove(key) && m_keys.Remove(key);
    }

    public void Clear()
    {
      m_dictionary.Clear();
      m_keys.Clear();
    }

    public bool ContainsKey(TKey key) { return m_dictionary.ContainsKey(key); }
    public bool TryGetValue(TKey key, out TValue value) { return m_dictionary.TryGetValue(key, out value); }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
      foreach (TKey key in m_keys)
        yield return new KeyValuePair<TKey, TValue>(key, m_dictionary[key]);
    }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

    void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) { Add(item.Key, item.Value); }
    bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item) { return ((ICollection<KeyValuePair<TKey, TValue>>)m_dictionary).Contains(item); }
    bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
    {
      return ((ICollection<KeyValuePair<TKey, TValue>>)m_dictionary).Remove(item) && m_keys.Remove(item.Key);
    }
    void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
    {
      foreach (var kv in this) array[arrayIndex++] = kv;
    }
  }
}
