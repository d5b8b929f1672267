namespace DaltaLio.DL.AE.API.Classes
{
    /// <summary>
    /// The status part of a response as serialized by the service, e.g. after a DELETE.
    /// </summary>
    [APIClassCategory("S")]
    public class HttpResponseMessage : IAPIClass
    {
        [FieldDescriptor()]
        public int StatusCode { get; set; }

        [FieldDescriptor()]
        public string ReasonPhrase { get; set; }

        [FieldDescriptor()]
        public bool IsSuccessStatusCode { get; set; }
    }
}
