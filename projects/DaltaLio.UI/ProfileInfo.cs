using System;

namespace DaltaLio.UI
{
    /// <summary>
    /// One entry of the profile or mappings list (a row of ProfileDataSet.ProfileList).
    /// </summary>
    public class ProfileInfo
    {
        public bool Checked { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastSaveTime { get; set; }
        public DateTime LastExecutionTime { get; set; }
        public string MappingName { get; set; }
    }
}
