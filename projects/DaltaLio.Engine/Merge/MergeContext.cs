/*
 * Holds one merge run's settings, fixed at construction and exposed read-only: run type, preview
 * and skip row counts, the profile document and the row logging level. EngineController reads
 * Definition and Profile from it, and Engine receives it as the run configuration.
 */
using DaltaLio.Engine.Documents;

namespace DaltaLio.Engine.Merge
{
    // i.e. instantiated object holding all configuration data passed by UI
    //
    public class MergeContext
    {
        RunType m_RunType;
        int m_PreviewRowsNumber = 0;
        int m_SkipRowsNumber = 0;
        ProfileDocument m_Profile = null;

        DaltaLio.Engine.Logging.RowProcessingLoggingContext.Level m_RowLoggingLevel;

        public MergeContext(RunType runType, int previewRowsNumber, int skipRowsNumber, ProfileDocument profile,
            DaltaLio.Engine.Logging.RowProcessingLoggingContext.Level level)
        {
            this.m_RunType = runType;
            this.m_PreviewRowsNumber = previewRowsNumber;
            this.m_SkipRowsNumber = skipRowsNumber;
            this.m_Profile = profile;
            this.m_RowLoggingLevel = level;
        }

		public ProfileDocument Profile
		{
			get
			{
				return m_Profile;
			}
		}

        /// <summary>
        /// Reaches through Profile.Mappings. With a null profile this throws instead of returning
        /// null, so EngineController.Init never gets to its null Definition check.
        /// </summary>
        public DaltaLio.Engine.Rules.Definition Definition
        {
            get
            {
                return m_Profile.Mappings.Definition;
            }
        }

        public RunType RunType
        {
            get
            {
                return this.m_RunType;
            }
        }

        public int PreviewRowsNumber
        {
            get
            {
                return this.m_PreviewRowsNumber;
            }
        }

        /// <summary>
        /// Returns the value passed as skipRowsNumber; no range check is made.
        /// </summary>
        public int RowsToSkip
        {
            get
            {
                return this.m_SkipRowsNumber;
            }
        }

        public DaltaLio.Engine.Logging.RowProcessingLoggingContext.Level RowLoggingLevel
        {
            get
            {
                return this.m_RowLoggingLevel;
            }
        }

    }
}
