/*
 * Holds the name, description and a string dictionary of properties for a profile or mappings
 * document. The creation, last-save and last-execution times live in that dictionary as text, not
 * in fields. Init clears everything and stamps the creation time, and setting Name re-stamps it
 * and, when a parent ProfileDocument was given, calls its NameChanged. The date properties convert
 * through private helpers that format on write and parse on read, and SpecialPostLoadingCode runs
 * those conversions once more after loading.
 */
using System;
using System.Collections.Generic;
using EVRIVIK.Common;
using DaltaLio.Support;

namespace DaltaLio.Engine.Documents
{
    public class DocumentHeader
    {
        #region Constructors, Lifecycle control

        /// <summary>
        /// parentProfile may be null, as MappingsDocument passes it; the Name setter then skips the
        /// notification.
        /// </summary>
        public DocumentHeader(ProfileDocument parentProfile)
        {
            this.parentProfile = parentProfile;
        }

        /// <summary>
        /// Writes m_Name directly, so Init never notifies the parent; CreationTime is set after
        /// Properties.Clear because it is stored in that dictionary.
        /// </summary>
        public void Init()
        {
            m_Name = "";
            m_Desc = "";
            Properties.Clear();
            CreationTime = DateTime.Now;
            // In evaluation mode m_LicenseMode is left at whatever value it already had.
            if (!License.Current.EvaluationMode)
            {
                // Track license mode if not in the eval. Profiles are meant to be license sensitive
                m_LicenseMode = License.Current.Mode;
            }
        }

        #endregion

        #region Import/export facilities
        public string Name
        {
            get
            {
                return m_Name;
            }
            // Any assignment, even of the same name, moves CreationTime to the current time before
            // the parent is told.
            set
            {
                m_Name = value;
                CreationTime = DateTime.Now;
                if (parentProfile != null) parentProfile.NameChanged();
            }
        }

        /// <summary>
        /// Each date is read through GetDateProperty and written back through SetDateProperty, so
        /// after loading all three keys hold AsISODateTime text; an empty value becomes
        /// DateTime.MinValue and is stored in that form.
        /// </summary>
        public void SpecialPostLoadingCode()
        {
            // Setup defaults for dates
            this.CreationTime = CreationTime;
            this.LastSaveTime = LastSaveTime;
            this.LastExecutionTime = LastExecutionTime;
        }

        public string Description
        {
            get
            {
                return m_Desc;
            }
            set
            {
                m_Desc = value;
            }
        }

        /// <summary>
        /// Returns the field itself, not a copy, so callers edit the same dictionary that backs the
        /// date properties below.
        /// </summary>
        internal Dictionary<string, string> Properties
        {
            get
            {
                return m_Properties;
            }
        }

        #endregion

        #region helpers
        /// <summary>
        /// An empty stored value yields DateTime.MinValue; otherwise the text is converted with
        /// AssistedStringValue and cast to DateTime.
        /// </summary>
        private DateTime GetDateProperty(string propName)
        {
            string valStr = "";
            Properties.TryGetValue(propName, out valStr);

            if (valStr.IsNullOrEmpty())
            {
                return DateTime.MinValue;
            }
            return (DateTime)valStr.AssistedStringValue();
        }

        private string GetStringProperty(string propName)
        {
            string strResult = "";
            // On a missing key TryGetValue sets strResult to null, so null rather than an empty
            // string is returned.
            Properties.TryGetValue(propName, out strResult);
            return strResult;
        }

        private void SetStringProperty(string propName, string str)
        {
            // A null value leaves any existing entry untouched instead of storing or removing it.
            if (str != null)
            {
                Properties[propName] = str;
            }
        }

        private void SetDateProperty(string propName, DateTime date)
        {
            Properties[propName] = date.AsISODateTime();
        }

        #endregion


        #region Member variables

        internal string m_Name = "";
        internal string m_Desc = "";
        private Dictionary<string, string> m_Properties = new Dictionary<string, string>();


        #endregion

        #region Support for instrumented data
        public DateTime CreationTime
        {
            get
            {
                return GetDateProperty("CreationTime");
            }
            set
            {
                SetDateProperty("CreationTime", value);
            }
        }
        private const string CREATION_TIME = "CreationTime";

        public DateTime LastSaveTime
        {
            get
            {
                return GetDateProperty("LastSaveTime");
            }
            set
            {
                SetDateProperty("LastSaveTime", value);
            }
        }
        private const string LAST_SAVE_TIME = "LastSaveTime";

        public DateTime LastExecutionTime
        {
            get
            {
                return GetDateProperty("LastExecutionTime");
            }
            set
            {
                SetDateProperty("LastExecutionTime", value);
            }
        }
        private const string LAST_EXECUTION_TIME = "LastExecutionTime";

        internal LicenseMode m_LicenseMode;
        private ProfileDocument parentProfile;
        #endregion
    }
}
