/*
 * Plain data shape for a contact record as exchanged with the remote API, holding name, company,
 * e-mail, phone and extension strings, two nested Address values, a birthday, custom fields and
 * ownership data. Each property carries a FieldDescriptor with ReadOnly and ExcludeFromImport
 * flags. ContactCalls binds this type as its entity and its list type, so these properties make up
 * the contact data handled there.
 */
using System;
using System.Collections.Generic;

namespace DaltaLio.DL.ActWebAPI.API.Classes
{
  [APIClassCategory("E")]
  public class Contact:IAPIClass
  {
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string FirstName { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string LastName { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string MiddleName { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string NameSuffix { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string NamePrefix { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string Salutation { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string Company { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string CompanyId { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string JobTitle { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string Department { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string EmailAddress { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string AltEmailAddress { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string PersonalEmailAddress { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string BusinessPhone { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string BusinessExtension { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string MobilePhone { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string MobileExtension { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string HomePhone { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string HomeExtension { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string AlternatePhone { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string AlternateExtension { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string FaxPhone { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string FaxExtension { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string PagerPhone { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string PagerExtension { get; set; }
    /// <summary>
    /// Nested Address object rather than flat strings, so its lines, city, state, postal code and
    /// country sit one level down; it may be null when no business address is set.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public Address BusinessAddress { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public Address HomeAddress { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string Website { get; set; }
    /// <summary>
    /// A non-nullable DateTime, so a contact with no birthday still holds a value,
    /// DateTime.MinValue by default.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public DateTime Birthday { get; set; }
    /// <summary>
    /// Excluded from import, unlike the other editable fields. ContactCalls.FinishSchema loads
    /// contact field metadata, keeps only names starting with "customFields/", and passes them to
    /// APIClass.HandleMetadata under the name "CustomFields", which links that metadata to this
    /// dictionary.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = true)]
    public Dictionary<string, object> CustomFields { get; set; } // `customFields/PrivacyCompliance`
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string IdStatus { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string ContactType { get; set; }
    /// <summary>
    /// GroupCalls.AddContacts collects these Id values when contacts are added to a group as
    /// Contact objects.
    /// </summary>
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string Id { get; set; }
    [FieldDescriptor(ReadOnly = false, ExcludeFromImport = false)]
    public string RecordOwner { get; set; }
    /// <summary>
    /// Read-only and excluded from import.
    /// </summary>
    [FieldDescriptor(ReadOnly = true, ExcludeFromImport = true)]
    public DateTime Created { get; set; }
  }
}
