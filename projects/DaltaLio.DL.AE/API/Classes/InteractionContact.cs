namespace DaltaLio.DL.AE.API.Classes
{
    /// <summary>
    /// The link from an interaction or group to one contact; only the id is needed to link.
    /// </summary>
    [APIClassCategory("R")]
    public class InteractionContact : IAPIClass
    {
        [FieldDescriptor(Required = true, ExcludeFromImport = true)]
        public string Id { get; set; }

        [FieldDescriptor()]
        public string DisplayName { get; set; }
    }
}
