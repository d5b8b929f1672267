using System;
using System.Data;

namespace DaltaLio.DL.AE.API.Classes
{
    /// <summary>
    /// Properties map one to one onto the Contacts table's columns; the addresses give one column
    /// per line, e.g. BusinessAddress_City.
    /// </summary>
    [APIClassCategory("E")]
    public class Contact : IAPIClass
    {
        public static DataTable Schema(DataSet ds)
        {
            return APIClass.Schema(typeof(Contact), ds);
        }

        public static DataTable Schema(DataTable dt = null)
        {
            return APIClass.Schema(typeof(Contact), dt);
        }

        #region Properties

        [FieldDescriptor()]
        public string Id { get; set; }

        [FieldDescriptor()]
        public string FirstName { get; set; }

        [FieldDescriptor(Required = true)]
        public string LastName { get; set; }

        [FieldDescriptor()]
        public string Company { get; set; }

        [FieldDescriptor()]
        public string JobTitle { get; set; }

        [FieldDescriptor()]
        public string EmailAddress { get; set; }

        [FieldDescriptor()]
        public string BusinessPhone { get; set; }

        [FieldDescriptor()]
        public string MobilePhone { get; set; }

        [FieldDescriptor()]
        public string HomePhone { get; set; }

        [FieldDescriptor()]
        public Address BusinessAddress { get; set; }

        [FieldDescriptor()]
        public Address HomeAddress { get; set; }

        [FieldDescriptor()]
        public string Website { get; set; }

        [FieldDescriptor()]
        public string RecordOwner { get; set; }

        [FieldDescriptor(ExcludeFromImport = true)]
        public DateTime Created { get; set; }

        #endregion
    }
}
