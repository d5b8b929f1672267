using DaltaLio.DL.ActWebAPI.API.Classes;
using EVRIVIK.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaltaLio.DL.ActWebAPI.API
{
  public class GroupCalls : APICalls
  {
    public static new APICalls Resolve()
    {
      return APICalls.Resolve(typeof(GroupCalls));
    }

    protected override Type Entity { get { return typeof(Group); } }
    protected override Type EntityList { get { return typeof(List<Group>); } }
    protected override string APIObject { get { return "Groups"; } }

    public void AddContacts(Connection conn, string groupId, List<Contact> contacts)
    {
      this.AddContacts(conn, groupId, contacts.Select(c => c.Id).ToList());
    }

    public void AddContacts(Connection conn, string groupId, List<string> contacts)
    {
      // The group is read first because its current contacts are needed to merge with the new ids.
      Group group = this.Get(conn, groupId) as Group;
      this.AddContacts(conn, group, contacts);
    }

    /// <summary>
    /// Contacts are added to an existing list, and not replace the exisiting ones
    /// </summary>
    /// <param name="conn">The connection to use.</param>
    /// <param name="group">The group object/entity.</param>
    /// <param name="contacts">List of contacts to use.</param>
    public void AddContacts(Connection conn, Group group, List<Contact> contacts)
    {
      this.AddContacts(conn, group, contacts.Select(c => c.Id).ToList());
    }

    /// <summary>
    /// Contacts are added to an existing list, and not replace the exisiting ones
    /// </summary>
    /// <param name="conn">The connection to use.</param>
    /// <param name="group">The group object/entity.</param>
    /// <param name="contacts">List of contacts ids to use.</param>
    public void AddContacts(Connection conn, Group group, List<string> contacts)
    {
      // Keyed by contact id so that duplicates, whether already in the group or repeated in the
      // input, are added only once.
      Dictionary<string, InteractionContact> existing = new Dictionary<string, InteractionContact>();
      foreach (InteractionContact contact in group.Contacts)
      {
        // The group may already hold the same id twice; the guard keeps Add from throwing on the
        // second one.
        if (!existing.ContainsKey(contact.Id))
        {
          existing.Add(contact.Id, contact);
        }
      }
      foreach (string contact in contacts)
      {
        if (!existing.ContainsKey(contact))
        {
          // Add the new contact into the list
          InteractionContact newContact = new InteractionContact() { Id = contact };
          group.Contacts.Add(newContact);
          // Recorded here too so a later duplicate in the incoming list is skipped.
          existing.Add(contact, newContact);
        }
      }
      // Replace the contacts list with the new one
      Update(conn, group);
    }

    protected override bool SupportPaging { get { return true; } }
  }
}
