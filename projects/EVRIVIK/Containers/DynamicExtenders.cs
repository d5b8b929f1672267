using System;
using System.Collections.Generic;

using EVRIVIK.Common;

namespace EVRIVIK.Containers
{
  /// <summary>
  /// Provide .NET extensions components of the <see cref="EVRIVIK.Containers"/> namespace
  /// </summary>
  public static class DynamicExtenders
  {
    /// <summary>
    /// Wrap dictionary with object type values into <see cref="DynamicDictionary{TValue}"/>
    /// </summary>
    /// <param name="source">Dictionary to wrap</param>
    /// <returns>Wrapped dictionary</returns>
    public static DynamicDictionary<object> DynamicDictionary(this Dictionary<string, object> source)
    {
      // Routes to the generic overload; this overload lets callers skip writing a type argument
      // for object-valued dictionaries.
      return DynamicDictionary<object>(source);
    }

    /// <summary>
    /// Wrap dictionary with <see cref="System.String"/> type values into <see cref="DynamicDictionary{TValue}"/>
    /// </summary>
    /// <param name="source">Dictionary to wrap</param>
    /// <returns>Wrapped dictionary</returns>
    public static DynamicDictionary<string> DynamicDictionary(this Dictionary<string, string> source)
    {
      // Same routing for string-valued dictionaries, so they get a DynamicDictionary<string>
      // without an explicit type argument.
      return DynamicDictionary<string>(source);
    }

    /// <summary>
    /// Wrap dictionary with arbitrary values into <see cref="DynamicDictionary{TValue}"/>
    /// </summary>
    /// <param name="source">Dictionary to wrap</param>
    /// <returns>Wrapped dictionary</returns>
    public static DynamicDictionary<TValue> DynamicDictionary<TValue>(this Dictionary<string, TValue> source)
    {
      // The dictionary is wrapped, not copied, and a null source yields a wrapper over a fresh
      // empty dictionary.
      return new DynamicDictionary<TValue>(source);
    }

    /// <summary>
    /// Wrap <see cref="System.Collections.Specialized.NameValueCollection"/> into <see cref="DynamicNameValueCollection"/>
    /// </summary>
    /// <param name="nv">Collection to wrap</param>
    /// <returns>Wrapped collection</returns>
    public static DynamicNameValueCollection DynamicCollection(this System.Collections.Specialized.NameValueCollection nv)
    { 
      // Wraps the collection as writable, and a null collection gets a fresh one.
      return new DynamicNameValueCollection(nv);
    }

    /// <summary>
    /// Wrap <see cref="EVRIVIK.Common.NameValueCollectionAssistant"/> into a read-only <see cref="DynamicNameValueCollection"/>
    /// </summary>
    /// <param name="nvca">Collection to wrap</param>
    /// <returns>Wrapped collection</returns>
    public static DynamicNameValueCollection DynamicCollection(this NameValueCollectionAssistant nvca)
    { 
      // Always read-only; nvca is dereferenced, so a null assistant throws NullReferenceException
      // here.
      return new DynamicNameValueCollection(nvca.Collection, true);
    }

    /// <summary>
    /// Wraps the specified value collection assistant instance into an instance of <see cref="EVRIVIK.Containers.DynamicValueCollectionAssistant"/> and returns it
    /// </summary>
    /// <param name="vca">Instance of <see cref="EVRIVIK.Common.ValueCollectionAssistant"/> to wrap</param>
    /// <returns>Instance of <see cref="EVRIVIK.Containers.DynamicValueCollectionAssistant"/></returns>
    public static DynamicValueCollectionAssistant DynamicValueCollectionAssistant(this ValueCollectionAssistant vca)
    { return new DynamicValueCollectionAssistant(vca); }

    /// <summary>
    /// Returns dynamic binder over the supplied dynamic object
    /// </summary>
    /// <param name="dod">Dynamic object returned by dynamic functions</param>
    /// <returns><see cref="DynamicBinding.Object"/></returns>
    public static DynamicBinding.Object Bind(this System.Dynamic.DynamicObject dod)
    {
      // The second argument is passed as null for every dynamic object bound this way.
      return new DynamicBinding.Object(dod, null);
    }
  }
}
