using System;
using System.Linq;
using System.Collections.Specialized;
using System.Dynamic;

using EVRIVIK.Common;

namespace EVRIVIK.Containers
{
  /// <summary>
  /// Represents a <see cref="DynamicObject"/> that encapsulates a client specified <see cref="NameValueCollection"/>
  /// </summary>
  public class DynamicNameValueCollection : DynamicObject
  {
    #region Implementation

    private NameValueCollection m_Collection = new NameValueCollection();
    private bool m_RO;

    /// <summary>
    /// Initializes a new <see cref="DynamicNameValueCollection"/> instance over a new collection
    /// </summary>
    public DynamicNameValueCollection() { }

    /// <summary>
    /// Initializes a new <see cref="DynamicNameValueCollection"/> instance over the supplied collection.
    /// Pass null to create a new collection
    /// </summary>
    /// <param name="nv">Collection to initialize this instance with</param>
    /// <param name="readOnly">True to make the instance read-only</param>
    public DynamicNameValueCollection(NameValueCollection nv, bool readOnly = false)
    {
      // Null gets a fresh collection; a supplied collection is wrapped, not copied, so writes
      // reach the caller's instance.
      m_Collection = nv ?? new NameValueCollection();
      // Read-only only guards writes made through this wrapper; the Collection property still
      // hands out the mutable collection.
      m_RO = readOnly;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Returns the underlying collection
    /// </summary>
    public NameValueCollection Collection
    {
      get { return m_Collection; }
    }

    /// <summary>
    /// Returns or sets the value associated with the specified key
    /// </summary>
    /// <param name="key">Key of value</param>
    /// <returns>Value associated with key</returns>
    public string this[string key]
    {
      // NameValueCollection returns null for a missing key, and a key added more than once reads
      // as its values joined with commas.
      get { return m_Collection[key]; }

      set
      {
        // The indexer throws when read-only, while TrySetMember returns false, so dynamic writes
        // fail through the runtime binder instead.
        if (m_RO)
          throw new ApplicationException("Cannot set value to read-only collection");

        // The indexer setter replaces every value stored under the key, not only the first.
        m_Collection[key] = value;
      }
    }

    #endregion

    #region DynamicObject overrides

    /// <summary>
    /// Tries to get the member with the specified binding. this always succeeds.
    /// </summary>
    /// <param name="binder">Member getter binding context</param>
    /// <param name="result">Result from the member getter</param>
    /// <returns>true</returns>
    public override bool TryGetMember(GetMemberBinder binder, out object result)
    {
      // Always succeeds, so an unknown member reads as null instead of raising a binder error.
      result = this[binder.Name];
      return true;
    }

    /// <summary>
    /// Tries to set the member with the specified binding. if this is a readonly collection, then will return false, otherwise true
    /// </summary>
    /// <param name="binder">Member setter binding context</param>
    /// <param name="value">Value to set the member to</param>
    /// <returns>true if this instance is not readonly</returns>
    public override bool TrySetMember(SetMemberBinder binder, object value)
    {
      // Returning false makes the dynamic runtime raise its own binding exception for the
      // assignment.
      if (m_RO)
        return false;

      // Values are stored as strings, so reading a member back never returns the original type.
      this[binder.Name] = value.ToSafeString();
      return true;
    }

    #endregion
  }
}
