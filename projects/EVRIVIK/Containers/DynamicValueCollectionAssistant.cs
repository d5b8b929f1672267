using System.Dynamic;

using EVRIVIK.Common;

namespace EVRIVIK.Containers
{
  /// <summary>
  /// Read-only <see cref="DynamicObject"/> over a <see cref="ValueCollectionAssistant"/>: each member
  /// reads as the assistant's <see cref="ValueAssistant"/> for that name.
  /// </summary>
  public class DynamicValueCollectionAssistant : DynamicObject
  {
    private ValueCollectionAssistant m_VCA;

    public DynamicValueCollectionAssistant(ValueCollectionAssistant vca)
    {
      m_VCA = vca;
    }

    public override bool TryGetMember(GetMemberBinder binder, out object result)
    {
      result = m_VCA[binder.Name];
      return true;
    }
  }
}
