namespace DaltaLio.DL.AE.API.Classes
{
    /// <summary>
    /// A contact field's name with the label shown for it; ContactCalls uses it as the column's
    /// caption.
    /// </summary>
    [APIClassCategory("S")]
    public class Metadata : IAPIClass
    {
        [FieldDescriptor()]
        public string Name { get; set; }

        [FieldDescriptor()]
        public string Value { get; set; }
    }
}
