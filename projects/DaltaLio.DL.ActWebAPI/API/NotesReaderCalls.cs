using DaltaLio.DL.ActWebAPI.API.Classes;
using EVRIVIK.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace DaltaLio.DL.ActWebAPI.API
{
  /// <summary>
  /// Reads notes by walking every contact and querying that contact's notes in turn.
  /// </summary>
  public class NotesReaderCalls : SubentityCalls<Note>
  {
    /// <summary>
    /// Set before each per-contact call; APIObject builds the request path from it, so one instance
    /// must not run two selects at once.
    /// </summary>
    private string _contactId = "";
    public static new APICalls Resolve()
    {
      return APICalls.Resolve(typeof(NotesReaderCalls));
    }

    protected override Type Entity { get { return typeof(Note); } }
    protected override Type EntityList { get { return typeof(List<Note>); } }

    protected override string APIObject { get { return string.Format("Contacts/{0}/Notes", _contactId); } }

    public override IList Select(Connection conn, string filter = null, string query = null)
    {
      // Costs one request per contact on top of reading all contacts.
      var contacts = ContactCalls.Resolve().Select(conn);
      List<Note> result = new List<Note>();
      foreach (Contact con in contacts ?? new List<Contact>())
      {
        this._contactId = con.Id;
        try
        {
          var notes = base.Select(conn, filter, query) as List<Note>;
          if (notes.IsNotEmpty<Note>())
          {
            result.AddRange(notes);
          }
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse r && (int)r.StatusCode / 100 == 4
          && r.StatusCode != HttpStatusCode.Unauthorized && r.StatusCode != HttpStatusCode.Forbidden)
        {
          // Some contacts may not have notes and the api returns a client error, so just continue;
          // no answer, a refused login or a server error ends the read
        }
      }
      return result;
    }
  }
}
