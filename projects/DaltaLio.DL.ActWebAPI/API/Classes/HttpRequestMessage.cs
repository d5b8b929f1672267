/*
 * Plain data copy of an HTTP request, with version, content headers, method, URI, headers and
 * properties kept as simple values and nested API classes. The trailing comments show sample
 * values.
 */
using System;
using System.Collections.Generic;

namespace DaltaLio.DL.ActWebAPI.API.Classes
{
  [APIClassCategory("S")]
  public class HttpRequestMessage : IAPIClass
  {
    /// <summary>
    /// A System.Version; unset parts such as Build and Revision read as -1, as in the sample.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public Version Version { get; set; }  // { "Major": 1, "Minor": 1, "Build": -1, "Revision": -1, "MajorRevision": -1, "MinorRevision": -1 }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public HttpContent Content { get; set; } // { "Headers":[ "Content-Type: application/json; charset=utf-8" ] }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public HttpMethod Method { get; set; } // "GET"
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string RequestUri { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public List<string> Headers { get; set; }
    /// <summary>
    /// String-to-string pairs.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public Dictionary<string, string> Properties { get; set; } // [ System.Net.Http.Headers.HttpRequestHeaders {}[Content-Type: application / json; charset=utf-8]]
  }
}
