namespace DaltaLio.DL.ActWebAPI.API.Classes
{
  /// <summary>
  /// One field of a record type as listed by metadata/fields; custom fields are named
  /// "customFields/Name".
  /// </summary>
  [APIClassCategory("S")]
  public class Metadata : IAPIClass
  {
    [FieldDescriptor(ReadOnly = true, ExcludeFromImport = true)]
    public string Name { get; set; }
    [FieldDescriptor(ReadOnly = true, ExcludeFromImport = true)]
    public string DisplayName { get; set; }
  }
}
