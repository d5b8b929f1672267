/*
 * Plain data shape for a note record tied to contacts. NoteTypeID and DisplayDate are required. As
 * an ISubentity it goes through SubentityCalls, which moves its Contacts to and from the
 * LIST_Contacts and REF_ContactId columns; NotesCalls blocks Select for it.
 */
using System;
using System.Collections.Generic;

namespace DaltaLio.DL.ActWebAPI.API.Classes
{
  [APIClassCategory("E")]
  public class Note:IAPIClass, ISubentity
  {
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string Id { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string NoteText { get; set; }
    /// <summary>
    /// An int type code; must be supplied because it is marked Required.
    /// </summary>
    [FieldDescriptor(Required = true, ReadOnly = false, ExcludeFromImport = false)]
    public int NoteTypeID { get; set; }
    [FieldDescriptor(Required = true, ReadOnly = false, ExcludeFromImport = false)]
    public DateTime DisplayDate { get; set; }
    /// <summary>
    /// Excluded from import as a field; SubentityCalls fills it from the linked-contact columns
    /// when rows are turned into notes.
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
