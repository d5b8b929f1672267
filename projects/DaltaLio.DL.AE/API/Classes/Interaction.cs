using System;
using System.Collections.Generic;
using System.Data;

namespace DaltaLio.DL.AE.API.Classes
{
    /// <summary>
    /// An activity; the service lists open ones unless completed ones are asked for.
    /// </summary>
    [APIClassCategory("E")]
    public class Interaction : IAPIClass
    {
        public static DataTable Schema(DataSet ds)
        {
            return APIClass.Schema(typeof(Interaction), ds);
        }

        public static DataTable Schema(DataTable dt = null)
        {
            return APIClass.Schema(typeof(Interaction), dt);
        }

        #region Properties

        [FieldDescriptor()]
        public string Id { get; set; }

        [FieldDescriptor(Required = true)]
        public string Regarding { get; set; }

        [FieldDescriptor()]
        public string Details { get; set; }

        [FieldDescriptor()]
        public string Location { get; set; }

        [FieldDescriptor(Required = true)]
        public DateTime StartTime { get; set; }

        [FieldDescriptor()]
        public DateTime EndTime { get; set; }

        [FieldDescriptor()]
        public bool IsCompleted { get; set; }

        /// <summary>
        /// Filled from the LIST_Contacts and REF_ContactId columns by InteractionCalls.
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
