namespace DaltaLio.DL.ActWebAPI.API.Classes
{
  /// <summary>
  /// Category R marks a nested type held by other entities, such as the business and home addresses
  /// of a contact.
  /// </summary>
  [APIClassCategory("R")]
  public class Address : IAPIClass
  {
    /// <summary>
    /// The address line 1.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string Line1 { get; set; }
    /// <summary>
    /// The address line 2.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string Line2 { get; set; }
    /// <summary>
    /// The address line 3.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string Line3 { get; set; }
    /// <summary>
    /// The address city.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string City { get; set; }
    /// <summary>
    /// The address state.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string State { get; set; }
    /// <summary>
    /// The postal/zip code of the address.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string PostalCode { get; set; }
    /// <summary>
    /// The address country.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string Country { get; set; }
  }
}
