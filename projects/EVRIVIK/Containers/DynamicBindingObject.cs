using System;
using System.Dynamic;

namespace EVRIVIK.Containers
{
  /// <summary>
  /// Wraps <see cref="DynamicBinding.Object"/> type into a <see cref="DynamicObject"/>
  /// </summary>
  public class DynamicBindingObject : DynamicObject
  {
    #region Implementation

    private DynamicBinding.Object m_Object;

    /// <summary>
    /// Initializes a new instance over the supplied dynamic binding object reference
    /// </summary>
    public DynamicBindingObject(DynamicBinding.Object obj)
    {
      m_Object = obj;
    }
    #endregion


    #region DynamicObject Overrides

    /// <summary>
    /// Tries to get a member
    /// </summary>
    /// <param name="binder">Getter binder</param>
    /// <param name="result">Property value</param>
    /// <returns>Always true</returns>
    public override bool TryGetMember(GetMemberBinder binder, out object result)
    {
      // The binding is looked up by member name; when it is not valid, the binding itself is
      // returned instead of a value.
      var bnd = m_Object.Get(binder.Name);  //property value binding

      object val = bnd;

      if (bnd.IsValid())
      {
        var rao = bnd.RawObject;
        
        var t = rao.GetType();

        // Value types and strings are returned as they are, and so are objects that are already
        // dynamic; any other reference type is wrapped again so nested members stay reachable
        // through dynamic access.
        if (t.IsValueType || t.Equals(typeof(string)))
          val = rao;
        else
        if (rao is DynamicObject)
          val = rao;
        else
          val = new DynamicBindingObject(bnd);
      }

      result = val;

      return true;
    }

    /// <summary>
    /// Tries to set a member
    /// </summary>
    /// <param name="binder">Setter binder</param>
    /// <param name="value">Value to set</param>
    /// <returns>Always false</returns>
    public override bool TrySetMember(SetMemberBinder binder, object value)
    {
      // Bindings are read-only through this wrapper; returning false makes any dynamic assignment
      // fail.
      return false;
    }
    #endregion
  }
}
