/*
 * Reference to a contact linked to a group, note or history record: a required Id plus an optional
 * display name.
 */
namespace DaltaLio.DL.ActWebAPI.API.Classes
{
  [APIClassCategory("R")]
  public class InteractionContact : IAPIClass
  {
    /// <summary>
    /// Required but excluded from import. GroupCalls and SubentityCalls create these with only Id
    /// set.
    /// </summary>
    [FieldDescriptor(Required = true, ReadOnly = false, ExcludeFromImport = true)]
    public string Id { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string DisplayName { get; set; }
  }
}
