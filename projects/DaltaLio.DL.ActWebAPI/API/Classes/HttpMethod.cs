/*
 * Holds an HTTP method name as a string.
 */
namespace DaltaLio.DL.ActWebAPI.API.Classes
{
  [APIClassCategory("S")]
  public class HttpMethod : IAPIClass
  {
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string Method { get; set; } // "GET"
  }
}
