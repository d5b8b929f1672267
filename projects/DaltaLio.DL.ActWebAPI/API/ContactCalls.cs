/*
 * Binds the generic API call machinery to the "Contacts" endpoint, with Contact and List<Contact>
 * as entity and list types and paging enabled. Select narrows a listing to one group by passing a
 * query string to the base Select. FinishSchema extends the data table schema with custom contact
 * fields taken from the server's field metadata.
 */
using DaltaLio.DL.ActWebAPI.API.Classes;
using EVRIVIK.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaltaLio.DL.ActWebAPI.API
{
  public class ContactCalls : APICalls
  {
    public static new APICalls Resolve()
    {
      return APICalls.Resolve(typeof(ContactCalls));
    }

    protected override Type Entity { get { return typeof(Contact); } }
    protected override Type EntityList { get { return typeof(List<Contact>); } }

    protected override string APIObject { get { return "Contacts"; } }

    /// <summary>
    /// The filter goes through unchanged, and groupId becomes the query: groupId "42" gives
    /// "groupId=42", while an empty one gives "", so all contacts are listed. The base result is
    /// cast with "as", so a result of any other list type comes back as null.
    /// </summary>
    public static List<Contact> Select(Connection conn, string groupId, string filter = null)
    {
      return (Resolve().Select(conn, filter, groupId.IsNotEmpty() ? "groupId=" + groupId : "") as List<Contact>);
    }

    protected override bool SupportPaging { get { return true; } }

    /// <summary>
    /// Makes one extra metadata/fields GET call with recordType=Contact each time a schema is
    /// finished, so building the schema needs a live connection.
    /// </summary>
    protected override void FinishSchema(Connection conn, System.Data.DataTable dt, bool read)
    {
      var customFieldsMetadata = conn.MakeCall<List<Classes.Metadata>>(
        "metadata/fields",
        "GET", null,
        strQS: "recordType=Contact");
      // Keeps only custom fields, those whose Name starts with "customFields/", before
      // HandleMetadata adds them under CustomFields.
      customFieldsMetadata = customFieldsMetadata.Where(md => md.Name.StartsWith("customFields/")).ToList();
      Classes.APIClass.HandleMetadata(dt, customFieldsMetadata, "CustomFields", read);
    }
  }
}
