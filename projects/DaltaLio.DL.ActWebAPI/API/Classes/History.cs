/*
 * Plain data shape for a history record tied to contacts. HistoryTypeId, Regarding and StartTime
 * are marked Required. Because it implements ISubentity, HistoryCalls handles it through
 * SubentityCalls, which maps its Contacts list to and from the LIST_Contacts and REF_ContactId
 * table columns.
 */
using System;
using System.Collections.Generic;

namespace DaltaLio.DL.ActWebAPI.API.Classes
{
  [APIClassCategory("E")]
  public class History:IAPIClass, ISubentity
  {
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string Id { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string Details { get; set; }
    /// <summary>
    /// An int type code with no default meaning of its own here; it must be supplied because it is
    /// marked Required.
    /// </summary>
    [FieldDescriptor(Required = true, ReadOnly = false, ExcludeFromImport = false)]
    public int HistoryTypeId { get; set; }
    [FieldDescriptor(Required = true, ReadOnly = false, ExcludeFromImport = false)]
    public string Regarding { get; set; }
    /// <summary>
    /// A string rather than a TimeSpan, read-only and excluded from import, so it is never computed
    /// from StartTime and EndTime in this type.
    /// </summary>
    [FieldDescriptor(ReadOnly = true, ExcludeFromImport = true)]
    public string Duration { get; set; }
    [FieldDescriptor(Required = true, ReadOnly = false, ExcludeFromImport = false)]
    public DateTime StartTime { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public DateTime EndTime { get; set; }
    /// <summary>
    /// Excluded from import as a field. SubentityCalls writes these ids into LIST_Contacts as one
    /// comma-joined string and rebuilds this list from that column plus REF_ContactId.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = true)]
    public List<InteractionContact> Contacts { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string ManageUserID { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string CreateUserID { get; set; }
    [FieldDescriptor(ReadOnly = true, ExcludeFromImport = true)]
    public DateTime Created { get; set; }
  }
}
