/*
 * Plain data copy of an HTTP response, with version, content headers, numeric status, reason
 * phrase, headers, the originating request and a success flag.
 */
using System;
using System.Collections.Generic;

namespace DaltaLio.DL.ActWebAPI.API.Classes
{
  [APIClassCategory("S")]
  public class HttpResponseMessage : IAPIClass
  {
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public Version Version { get; set; } // { "Major": 1, "Minor": 1, "Build": -1, "Revision": -1, "MajorRevision": -1, "MinorRevision": -1 }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public HttpContent Content { get; set; } // { "Headers": [ "Content-Type: application/json" ] }
    /// <summary>
    /// An int status code, for example 200 together with ReasonPhrase "OK".
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public int StatusCode { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string ReasonPhrase { get; set; } // "OK"
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public List<string> Headers { get; set; } // [ ]
    /// <summary>
    /// Nests the request copy, so one response object carries both sides of the exchange.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public HttpRequestMessage RequestMessage { get; set; }
    /// <summary>
    /// A settable bool stored on its own, not computed from StatusCode in this type.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public bool IsSuccessStatusCode { get; set; }
  }
}
