/*
 * Wraps a List so that each member runs while a lock on the inner list is held, and enumeration
 * works over a copy taken under that lock. Dispose disposes each non-null item that implements
 * IDisposable and then drops the inner list. DisposableCollection fixes the element type to
 * IDisposable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EVRIVIK.Containers
{
  public class ThreadSafeList<T> : IList<T>, IDisposable
  {
      /// <summary>
      /// The list is also the lock object for every member.
      /// </summary>
      protected List<T> _collection = new List<T>();

      public ThreadSafeList() { }
      public ThreadSafeList(IEnumerable<T> items)
      {
          // Items are appended under the lock; a null sequence makes List.AddRange throw
          // ArgumentNullException.
          AddRange(items);
      }

    #region IList<T> Members

      public int Count
      {
          get
          {
              lock (_collection)
              {
                  return _collection.Count;
              }
          }
      }

      public bool IsReadOnly { get { return false; } }

      public T this[int index]
    {
      get
      {
          lock (_collection)
          {
              return _collection[index];
          }
      }
      set
      {
          lock (_collection)
          {
              _collection[index] = value;
          }
      }
    }

    public void Add(T item)
    {
        lock (_collection)
        {
            _collection.Add(item);
        }
    }

    public void AddRange(IEnumerable<T> collection)
    {
        lock (_collection)
        {
            _collection.AddRange(collection);
        }
    }

    public void Clear()
    {
        lock(_collection)
        {
            _collection.Clear();
        }
    }

    public bool Contains(T item)
    {
        lock (_collection)
        {
            return _collection.Contains(item);
        }
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
        lock (_collection)
        {
            _collection.CopyTo(array, arrayIndex);
        }
    }
    /// <summary>
    /// Disposes the contained items
    /// </summary>
    public void Dispose()
    {
                    // Unlike the other members this loop takes no lock, and items are disposed in
                    // list order.
                    foreach(T obj in _collection)
            {
                if(obj != null)
                {
                    if(obj is IDisposable)
                    {
                        ((IDisposable)obj).Dispose();
                    }
                }
            }
            // With the field null, later calls on this instance throw, since both the lock and the
            // member access need the list.
            _collection = null;
        
    }

    public IEnumerator<T> GetEnumerator()
    {
        // Both enumerator entry points go through the copy, so a caller may add or remove items
        // while iterating without an InvalidOperationException.
        return GetEnumeratorFromCopy();
    }

    public bool Remove(T item)
    {
        lock (_collection)
        {
            return _collection.Remove(item);
        }
    }

    #endregion

    #region IEnumerable Members

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumeratorFromCopy();
    }

    #endregion

    #region IList<T> Members


    public int IndexOf(T item)
    {
        lock (_collection)
        {
            return _collection.IndexOf(item);
        }
    }

    public void Insert(int index, T item)
    {
        lock (_collection)
        {
            _collection.Insert(index, item);
        }
    }

    public void RemoveAt(int index)
    {
        lock (_collection)
        {
            _collection.RemoveAt(index);
        }
    }

    private IEnumerator<T> GetEnumeratorFromCopy()
    {
      List<T> lstItems = new List<T>();

      // Only the copy runs under the lock; the returned list is enumerated after the lock is
      // released and does not see later changes.
      lock(_collection)
      {
          lstItems.AddRange(_collection);
      }

      return lstItems.GetEnumerator();
    }

    #endregion

  }

  /// <summary>
  /// Every item implements IDisposable, so the inherited Dispose disposes each non-null item; the
  /// only constructor requires a starting sequence.
  /// </summary>
  public class DisposableCollection : ThreadSafeList<IDisposable>
  {
      /// <summary>
      /// Initializes a new instance of the <see cref="DisposableCollection"/> class.
      /// </summary>
      /// <param name="items">The items.</param>
    public DisposableCollection(IEnumerable<IDisposable> items)
      : base(items)
    {
    }

  }
}
