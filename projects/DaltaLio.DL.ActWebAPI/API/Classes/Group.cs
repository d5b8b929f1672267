/*
 * Plain data shape for a group record in the remote API: identity, parent link, a required name,
 * description, a list of member contacts, owner, and two read-only values (creation time and
 * hierarchy level).
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace DaltaLio.DL.ActWebAPI.API.Classes
{
  [APIClassCategory("E")]
  public class Group : IAPIClass
  {
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string Id { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string ParentID { get; set; }
    [FieldDescriptor(Required = true, ReadOnly = false, ExcludeFromImport = false)]
    public string Name { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string Description { get; set; }
    /// <summary>
    /// GroupCalls.AddContacts appends entries to this list that carry only an Id, skipping ids
    /// already present, and then sends the whole group through Update.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = true)]
    public List<InteractionContact> Contacts { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string RecordOwner { get; set; }
    [FieldDescriptor(ReadOnly = true, ExcludeFromImport = true)]
    public DateTime Created { get; set; }
    /// <summary>
    /// Read-only and excluded from import, like Created.
    /// </summary>
    [FieldDescriptor(ReadOnly = true, ExcludeFromImport = true)]
    public int HierarchyLevel { get; set; }
  }
}
