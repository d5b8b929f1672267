/*
 * Holds content headers as plain strings, one string per header line.
 */
using System;
using System.Collections.Generic;

namespace DaltaLio.DL.ActWebAPI.API.Classes
{
  [APIClassCategory("S")]
  public class HttpContent : IAPIClass
  {
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public List<string> Headers { get; set; } // [ System.Net.Http.Headers.HttpContentHeaders {}[Content-Type: text/json; charset=utf-8] ]

  }
}
