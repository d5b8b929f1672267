using System;
using System.Data;

namespace DaltaLio.Engine.Documents
{
    /// <summary>
    /// Typed DataSet of the profile (or mappings) list: one ProfileList row per saved file.
    /// </summary>
    public class ProfileDataSet : DataSet
    {
        public ProfileDataSet()
        {
            DataSetName = "ProfileDataSet";
            Tables.Add(new ProfileListDataTable());
        }

        public ProfileListDataTable ProfileList
        {
            get { return (ProfileListDataTable)Tables["ProfileList"]; }
        }

        public class ProfileListDataTable : DataTable
        {
            public ProfileListDataTable() : base("ProfileList")
            {
                // Use is the check box of the list; LastExecutionTime stays null until a run.
                Columns.Add("Use", typeof(bool)).DefaultValue = false;
                Columns.Add("Name", typeof(string));
                Columns.Add("Description", typeof(string));
                Columns.Add("CreationTime", typeof(DateTime));
                Columns.Add("LastSaveTime", typeof(DateTime));
                Columns.Add("LastExecutionTime", typeof(DateTime));
                Columns.Add("MappingName", typeof(string));
            }

            public ProfileListRow NewProfileListRow()
            {
                return (ProfileListRow)NewRow();
            }

            public void AddProfileListRow(ProfileListRow row)
            {
                Rows.Add(row);
            }

            protected override Type GetRowType()
            {
                return typeof(ProfileListRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ProfileListRow(builder);
            }
        }

        public class ProfileListRow : DataRow
        {
            internal ProfileListRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string Name { get { return (string)this["Name"]; } set { this["Name"] = value; } }
            public string Description { get { return (string)this["Description"]; } set { this["Description"] = value; } }
            public DateTime CreationTime { get { return (DateTime)this["CreationTime"]; } set { this["CreationTime"] = value; } }
            public DateTime LastSaveTime { get { return (DateTime)this["LastSaveTime"]; } set { this["LastSaveTime"] = value; } }
            /// <summary>
            /// Throws when no run was recorded; test with IsNull("LastExecutionTime") first.
            /// </summary>
            public DateTime LastExecutionTime { get { return (DateTime)this["LastExecutionTime"]; } set { this["LastExecutionTime"] = value; } }
            public string MappingName { get { return (string)this["MappingName"]; } set { this["MappingName"] = value; } }
        }
    }
}
