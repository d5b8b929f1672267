/*
 * Binds the shared sub-entity call logic to the "Notes" endpoint for Note entities. Listing
 * through Select is turned off here and always throws.
 */
using DaltaLio.DL.ActWebAPI.API.Classes;
using System;
using System.Collections;
using System.Collections.Generic;

namespace DaltaLio.DL.ActWebAPI.API
{
  public class NotesCalls : SubentityCalls<Note>
  {
    public static new APICalls Resolve()
    {
      return APICalls.Resolve(typeof(NotesCalls));
    }

    protected override Type Entity { get { return typeof(Note); } }
    protected override Type EntityList { get { return typeof(List<Note>); } }

    protected override string APIObject { get { return "Notes"; } }
    /// <summary>
    /// Always throws InvalidOperationException, whatever the filter or query, so notes cannot be
    /// listed through this class.
    /// </summary>
    public override IList Select(Connection conn, string filter = null, string query = null)
    {
      throw new InvalidOperationException("Reading has to be performed by NotesReaderCalls");
    }
  }
}
