/*
 * Shared call logic for records linked to contacts, for History and Note. FinishSchema adds two
 * text columns to the data table. FillRow and FillEntity convert between the entity's Contacts
 * list and those columns. FinishSchema has to run on the table first, because FillRow writes
 * LIST_Contacts and FillEntity reads both columns by name.
 */
using DaltaLio.DL.ActWebAPI.API.Classes;
using DaltaLio.DL.DataAccess;
using EVRIVIK.Common;
using EVRIVIK.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DaltaLio.DL.ActWebAPI.API
{
  public abstract class SubentityCalls<TSubEntity> : APICalls where TSubEntity : ISubentity
  {
    protected override void FinishSchema(Connection conn, DataTable dt, bool read)
    {
      // Export-only view of all linked contact ids as one comma-separated string: read-only, kept
      // out of matching and mapping, and exportable.
      var col = dt.Columns.Add("LIST_Contacts");
      col.Caption = "List of Contact Ids";
      var prop = col.AccessColumnProperties();
      prop.IsReadOnly = true;
      prop.ExcludeFromMatching = true;
      prop.ExcludeFromMapping = true;
      prop.ExplicitelyExportable = true;

      // The reverse of LIST_Contacts: a mappable input column for linking a single contact by id,
      // excluded from matching and not exportable.
      col = dt.Columns.Add("REF_ContactId");
      col.Caption = "Link To: Contact by Contact Id";
      prop = col.AccessColumnProperties();
      prop.ExcludeFromMatching = true;
      prop.ExcludeFromMapping = false;
      prop.ExplicitelyNonExportable = true;
    }

    /// <summary>
    /// The base fills the regular fields first. LIST_Contacts is then set only when Contacts has
    /// entries, so a record with no contacts leaves that cell untouched.
    /// </summary>
    public override DataRow FillRow(object entity, DataRow dr, DataTable dt, List<string> columns = null)
    {
      dr = base.FillRow(entity, dr, dt, columns);
      var ie = (TSubEntity)entity;
      List<string> contactIds = new List<string>();
      if (ie.Contacts.IsNotEmpty<InteractionContact>())
      {
        contactIds = ie.Contacts.Select(ic => ic.Id).ToList<string>();
        // For contacts with ids "a", "b" and "c", the cell becomes "a,b,c".
        dr["LIST_Contacts"] = contactIds.Join(",");
      }
      return dr;
    }

    /// <summary>
    /// Merges both contact columns into one id list. LIST_Contacts "a,b" with REF_ContactId "c"
    /// gives a, b, c, while REF_ContactId "b" adds nothing, because "b" is already listed.
    /// </summary>
    public override object FillEntity(DataRow dr, object entity, List<string> columns = null)
    {
      entity = base.FillEntity(dr, entity, columns);
      var ie = (TSubEntity)entity;
      var assistant = (DataRowAssistant)dr;
      var listContacts = assistant["LIST_Contacts"];
      var refContact = assistant["REF_ContactId"];
      List<string> contacts = new List<string>();
      if (listContacts.IsNotBlank)
      {
        contacts.AddRange(listContacts.TextValue.Split(","));
      }
      if (refContact.IsNotBlank)
      {
        var refCid = (string)refContact;
        // Keeps the referenced id from appearing twice when it is already in LIST_Contacts.
        if (!refCid.In(contacts))
        {
          contacts.Add(refCid);
        }
      }
      // Contacts is replaced only when at least one id was found. With both columns blank,
      // whatever base.FillEntity left in Contacts stays as it was.
      if (contacts.IsNotEmpty())
      {
        ie.Contacts = new List<InteractionContact>();
        foreach (string cid in contacts)
        {
          ie.Contacts.Add(new InteractionContact() { Id = cid });
        }
      }
      return entity;
    }
  }
}
