using EVRIVIK.Common;
using EVRIVIK.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// Provider for Excel Workbooks. Excel acts as a database via OLE DB - JET technology.
    /// </summary>
    public class MSExcelConnectionProvider : MSJetDatabaseConnectionProvider
    {
        private const string EXT_ATTR = "Extended Properties";
        private const string VERSION_PROP = "Version";
        private const string HDR_PROP = "HDR";
        private const string IMEX_PROP = "IMEX";

        // properties of extended info attribute
        private string m_ExcelVersion = "Excel 8.0";
        /// <summary>
        /// Header row and IMEX default to on and are written as 1/0 inside Extended Properties.
        /// </summary>
        private bool m_UseFirstRowAsHeader = true;
        private bool m_IMEX = true;

        public MSExcelConnectionProvider() { }
        public MSExcelConnectionProvider(string connectionString) : base(connectionString) { }
        public MSExcelConnectionProvider(ConfigurationNode cfg) : base(cfg) { }
        public MSExcelConnectionProvider(NameValueCollection nvc) : base(nvc) { }
        public MSExcelConnectionProvider(Dictionary<string, string> props) : base(props) { }

        /// <summary>
        /// DO NOT CALL from within this class 
        /// </summary>
        protected override void InitPresetProperties()
        {
            base.InitPresetProperties();
            m_ExcelVersion = "Excel 8.0";
        }

        /// <summary>
        /// Gets or sets the version of the Excel file.
        /// </summary>
        /// <value>The excel version.</value>
        public string ExcelVersion
        {
            get
            {
                return m_ExcelVersion;
            }
            set
            {
                m_ExcelVersion = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the first row is treated as the header containing column names.
        /// </summary>
        /// <value>
        ///     <see langword="true"/> if [use first row as header]; otherwise, <see langword="false"/>.
        /// </value>
        public bool UseFirstRowAsHeader
        {
            get
            {
                return m_UseFirstRowAsHeader;
            }
            set
            {
                m_UseFirstRowAsHeader = value;
            }
        }

        /// <summary>
        /// https://stackoverflow.com/questions/6952109/excel-connectionstring-microsoft-jet-oledb-4-0-vs-ace-oledb-12-0
        /// When retrieving data from columns that include values that can not be coerced to a specific data type 
        /// (e.g., a numeric value in a column that is mainly text) this setting tells the driver whether to process 
        /// the first 8 rows and determine the column data type from the majority of values encountered during that 
        /// processing (0 = Yes, default); or to scan the entire result set (Intermixed = No).
        /// </summary>
        /// <value>
        ///     <see langword="true"/> if IMEX; otherwise, <see langword="false"/>.
        /// </value>
        public bool IMEX
        {
            get
            {
                return m_IMEX;
            }
            set
            {
                m_IMEX = value;
            }
        }

        /// <summary>
        /// Version, HDR and IMEX are not accepted on their own here; they only appear inside
        /// Extended Properties.
        /// </summary>
        protected override bool IsPropertyValid(string strProp, string strValue)
        {
            return
                strProp.ToUpper() == "Provider".ToUpper() ||
                strProp.ToUpper() == TIMEOUT_ATTR.ToUpper() ||
                strProp.ToUpper() == FILENAME_ATTR.ToUpper() ||
                strProp.ToUpper() == EXT_ATTR.ToUpper();
        }
        /// <summary>
        /// Extended Properties is rebuilt from the fields on every build, so fields take priority
        /// over any stored value. For example: "Excel 8.0;HDR=1;IMEX=1", quoted.
        /// </summary>
        protected override string BuildConnectionString(bool bSecure)
        {
            // Build Extended Properties attribute string
            string strExtAttr = String.Format("\"{0};{1}={2};{3}={4}\"", m_ExcelVersion, HDR_PROP,
                m_UseFirstRowAsHeader.DisplayedAsBoolean10(), IMEX_PROP, IMEX.DisplayedAsBoolean10());
            // Set the Ext attribute as a real attribute
            this[EXT_ATTR] = strExtAttr;
            return base.BuildConnectionString(bSecure);
        }
        /// <summary>
        /// Standalone Version, HDR and IMEX keys are applied to the fields first and then taken out
        /// of the collection, so the base parser, which only knows the listed keys, never sees
        /// them.
        /// </summary>
        protected override void ParseConnectionProperties(NameValueCollectionAssistant nvca)
        {
            var keysToRemove = new List<string>();
            StringValue sv = nvca[VERSION_PROP];
            if (!sv.IsBlank)
            {
                m_ExcelVersion = sv;
                keysToRemove.Add(VERSION_PROP);
            }

            sv = nvca[HDR_PROP];
            if (!sv.IsBlank)
            {
                m_UseFirstRowAsHeader = sv;
                keysToRemove.Add(HDR_PROP);
            }
            sv = nvca[IMEX_PROP];
            if (!sv.IsBlank)
            {
                m_IMEX = sv;
                keysToRemove.Add(IMEX_PROP);
            }

            // remove processed properties from collection to avoid errors.
            foreach (string s in keysToRemove)
                nvca.Collection.Remove(s);

            // reset NVCA cache
            nvca.ResetCache();

            base.ParseConnectionProperties(nvca);

            // If Extended Properties is present, it overrides the standalone keys. Its first part
            // is always taken as the version.
            string strExtAttr = this[EXT_ATTR];
            if (strExtAttr.Length > 0)
            {
                string[] aWords = strExtAttr.Split(";".ToCharArray());
                m_ExcelVersion = aWords[0];
                for (int a = 1; a < aWords.Length; a++)
                {
                    // A part with no '=' would make aAssignment[1] throw when its key is HDR or
                    // IMEX. Other keys are ignored.
                    string[] aAssignment = aWords[a].Split("=".ToCharArray());
                    if (aAssignment[0].ToUpper() == HDR_PROP.ToUpper())
                    {
                        m_UseFirstRowAsHeader = aAssignment[1].AssistedStringValue();
                    }
                    else if (aAssignment[0].ToUpper() == IMEX_PROP.ToUpper())
                    {
                        m_IMEX = aAssignment[1].AssistedStringValue();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Access connection provider using the default Jet provider.
    /// </summary>
    public class MSAccess2003ConnectionProvider : MSAccessConnectionProvider
    {
        public MSAccess2003ConnectionProvider() { }
    }

    /// <summary>
    /// Excel connection provider using the default Jet provider.
    /// </summary>
    public class MSExcel2003ConnectionProvider : MSExcelConnectionProvider
    {
        public MSExcel2003ConnectionProvider() { }
    }

    /// <summary>
    /// Access connection provider using the ACE 12.0 provider.
    /// </summary>
    public class MSAccess2007ConnectionProvider : MSAccessConnectionProvider
    {
        /// <summary>
        /// Runs after the Jet default, so ACE 12.0 replaces Jet 4.0.
        /// </summary>
        protected override void InitPresetProperties()
        {
            base.InitPresetProperties();
            Provider = ProviderVersionMSJet2007;
        }

        public MSAccess2007ConnectionProvider() { }
    }

    /// <summary>
    /// Excel connection provider using the ACE 12.0 provider.
    /// </summary>
    public class MSExcel2007ConnectionProvider : MSExcelConnectionProvider
    {
        protected override void InitPresetProperties()
        {
            base.InitPresetProperties();
            Provider = ProviderVersionMSJet2007;
        }

        public MSExcel2007ConnectionProvider() { }
    }
}
