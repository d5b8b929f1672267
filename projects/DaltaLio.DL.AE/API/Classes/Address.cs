/*
 * Defines a postal address record of seven string fields, each tagged with a field descriptor. Its
 * two Schema overloads pass the Address type to APIClass.Schema, with either a DataSet or an
 * optional existing DataTable, so callers can get a table layout for addresses.
 */
using DaltaLio.DL.AE.API;
using Newtonsoft.Json;
using EVRIVIK.Common;
using System.Data;

namespace DaltaLio.DL.AE.API.Classes
{
    [APIClassCategory("R")]
    public class Address : IAPIClass
    {
        public static DataTable Schema(DataSet ds)
        {
            return APIClass.Schema(typeof(Address), ds);
        }

        /// <summary>
        /// dt defaults to null, so Schema() can be called with no argument, and the null goes on to
        /// APIClass.Schema as is.
        /// </summary>
        public static DataTable Schema(DataTable dt = null)
        {
            return APIClass.Schema(typeof(Address), dt);
        }

        #region Properties

        [FieldDescriptor(MaxLength = -1)]
        public string Line1 { get; set; }

        [FieldDescriptor(MaxLength = -1)]
        public string Line2 { get; set; }

        [FieldDescriptor(MaxLength = -1)]
        public string Line3 { get; set; }

        [FieldDescriptor(MaxLength = -1)]
        public string City { get; set; }

        [FieldDescriptor(MaxLength = -1)]
        public string State { get; set; }

        [FieldDescriptor(MaxLength = -1)]
        public string PostalCode { get; set; }

        [FieldDescriptor(MaxLength = -1)]
        public string Country { get; set; }

        #endregion
    }
}
