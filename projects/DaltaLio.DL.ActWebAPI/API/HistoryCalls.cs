/*
 * Binds the shared sub-entity call logic to the "History" endpoint, with History and List<History>
 * as entity and list types.
 */
using DaltaLio.DL.ActWebAPI.API.Classes;
using System;
using System.Collections.Generic;

namespace DaltaLio.DL.ActWebAPI.API
{
  public class HistoryCalls : SubentityCalls<History>
  {
    public static new APICalls Resolve()
    {
      return APICalls.Resolve(typeof(HistoryCalls));
    }

    protected override Type Entity { get { return typeof(History); } }
    protected override Type EntityList { get { return typeof(List<History>); } }

    /// <summary>
    /// Singular "History", unlike "Contacts", "Groups" and "Notes".
    /// </summary>
    protected override string APIObject { get { return "History"; } }
  }
}
