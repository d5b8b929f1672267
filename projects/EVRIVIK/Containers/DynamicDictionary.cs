using System.Collections.Generic;
using System.Linq;
using System.Dynamic;

namespace EVRIVIK.Containers
{
  /// <summary>
  /// Represents a <see cref="DynamicObject"/> that encapsulates a client specified <see cref="Dictionary{TKey, TValue}"/>
  /// </summary>
  public class DynamicDictionary<TValue> : DynamicObject
  {
    #region Implementation 

    /// <summary>
    /// Starts out empty so the parameterless constructor always has a usable store and member
    /// access never meets a null dictionary.
    /// </summary>
    private Dictionary<string, TValue> m_Dictionary = new Dictionary<string,TValue>();

    /// <summary>
    /// Initializes a new <see cref="DynamicDictionary{TValue}"/> instance over a new dictionary
    /// </summary>
    public DynamicDictionary(){}

    /// <summary>
    /// Initializes a new <see cref="DynamicDictionary{TValue}"/> instance over the supplied dictionary.
    /// Pass null to create a new dictionary
    /// </summary>
    /// <param name="dictionary">Dictionary to initialize the instance with</param>
    public DynamicDictionary(Dictionary<string, TValue> dictionary)
    {
      // A null argument gets a fresh dictionary; otherwise the caller's dictionary is used, so
      // writes through this wrapper land in the caller's instance.
      m_Dictionary = dictionary ?? new Dictionary<string, TValue>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Returns the underlying dictionary
    /// </summary>
    public IDictionary<string, TValue> Dictionary
    {
      // Exposes the live dictionary; changes made through it are seen by member and indexer access
      // on this wrapper.
      get { return m_Dictionary; }
    }

    /// <summary>
    /// Returns or sets the value associated with the specified key
    /// </summary>
    /// <param name="key">Key of value</param>
    /// <returns>Value associated with key</returns>
    public TValue this[string key]
    {
      get
      {
        TValue value;
        // A missing key is not an error; TryGetValue leaves value at default(TValue), so null for
        // reference types and 0 for int.
        m_Dictionary.TryGetValue(key, out value);
        return value;
      }

      set
      {
        // Assigning to an existing key replaces its value, so duplicate keys never throw here.
        m_Dictionary[key] = value;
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
        TValue value;
        // Absent members read as default(TValue) instead of failing binding, so a misspelled
        // member name quietly reads as null or zero.
        m_Dictionary.TryGetValue(binder.Name, out value);
        result = value;
        return true;
    }

    /// <summary>
    /// Tries to set the member with the specified binding.  this always succeeds
    /// </summary>
    /// <param name="binder">Member setter binding context</param>
    /// <param name="value">Value to set the member to</param>
    /// <returns>true</returns>
    public override bool TrySetMember(SetMemberBinder binder, object value)
    {
        // The cast throws InvalidCastException at run time when the value is not a TValue, for
        // example assigning a string to a DynamicDictionary<int>.
        m_Dictionary[binder.Name] = (TValue)value;
        return true;
    }

    #endregion
  }
}
