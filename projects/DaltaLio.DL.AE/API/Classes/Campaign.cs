/*
 * Describes a campaign record: a group and subject, an optional template, a send date, time zone,
 * status and owner, plus an Id, a creation time and a contact list. Like the other API classes,
 * its two Schema overloads pass the type to APIClass.Schema with a DataSet or an optional table.
 */
using DaltaLio.DL.AE.API;
using Newtonsoft.Json;
using EVRIVIK.Common;
using System;
using System.Collections.Generic;
using System.Data;

namespace DaltaLio.DL.AE.API.Classes
{
    [APIClassCategory("E")]
    public class Campaign : IAPIClass
    {
        public static DataTable Schema(DataSet ds)
        {
            return APIClass.Schema(typeof(Campaign), ds);
        }

        public static DataTable Schema(DataTable dt = null)
        {
            return APIClass.Schema(typeof(Campaign), dt);
        }

        #region Properties

        [FieldDescriptor()]
        public string CampaignId { get; set; }

        /// <summary>
        /// GroupId and EmailSubject are the only properties here marked Required.
        /// </summary>
        [FieldDescriptor(Required = true)]
        public string GroupId { get; set; }

        [FieldDescriptor()]
        public string TemplateId { get; set; }

        [FieldDescriptor(Required = true)]
        public string EmailSubject { get; set; }

        /// <summary>
        /// SendDate and Created are non-nullable DateTime, so an unset value is DateTime.MinValue,
        /// not null.
        /// </summary>
        [FieldDescriptor()]
        public DateTime SendDate { get; set; }

        [FieldDescriptor()]
        public string GroupName { get; set; }

        /// <summary>
        /// Contacts, Id and Created are the three properties flagged ExcludeFromImport.
        /// </summary>
        [FieldDescriptor(ExcludeFromImport = true)]
        public List<InteractionContact> Contacts { get; set; }

        [FieldDescriptor()]
        public string TimeZone { get; set; }

        [FieldDescriptor()]
        public string Status { get; set; }

        [FieldDescriptor(ExcludeFromImport = true)]
        public string Id { get; set; }

        [FieldDescriptor()]
        public string RecordOwner { get; set; }

        [FieldDescriptor(ExcludeFromImport = true)]
        public DateTime Created { get; set; }

        #endregion
    }
}
