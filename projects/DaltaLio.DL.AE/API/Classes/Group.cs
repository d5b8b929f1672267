using System;
using System.Collections.Generic;
using System.Data;

namespace DaltaLio.DL.AE.API.Classes
{
    [APIClassCategory("E")]
    public class Group : IAPIClass
    {
        public static DataTable Schema(DataSet ds)
        {
            return APIClass.Schema(typeof(Group), ds);
        }

        public static DataTable Schema(DataTable dt = null)
        {
            return APIClass.Schema(typeof(Group), dt);
        }

        #region Properties

        [FieldDescriptor()]
        public string Id { get; set; }

        [FieldDescriptor(Required = true)]
        public string Name { get; set; }

        [FieldDescriptor()]
        public string Description { get; set; }

        /// <summary>
        /// Excluded from import; GroupCalls.AddContacts merges new ids into this list.
        /// </summary>
        [FieldDescriptor(ExcludeFromImport = true)]
        public List<InteractionContact> Contacts { get; set; }

        [FieldDescriptor()]
        public string RecordOwner { get; set; }

        [FieldDescriptor(ExcludeFromImport = true)]
        public DateTime Created { get; set; }

        #endregion
    }
}
