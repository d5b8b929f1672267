using System;
using DaltaLio.DL;
using EVRIVIK.Common;

namespace DaltaLio.DL.DataAccess
{
    /// <summary>
    /// Common class for source and target validation.
    /// </summary>
    public class DAValidation
    {
        public enum Action
        {
            Add,
            Update
        }

        /// <summary>
        /// Severities passed to IRow.ReportIssue, with the engine's issue values (warning 1, error 2);
        /// a recommendation is reported at the mildest of them.
        /// </summary>
        public static class ValidationIssueSeverity
        {
            public const int Warning = 1;
            public const int Error = 2;
            public const int Recommendation = Warning;
        }

        /// <summary>
        /// Common interface for getting and setting columns during validation.
        /// </summary>
        public interface IRow
        {
            bool HasColumn(string tgtColumnName);
            ColumnValue this[string tgtColumnName] { get; }
            void AssignValue(string tgtColumnName, ValueAssistant value);
            void ReportIssue(string tgtColumnName, int nSeverity, string strIssue, string strAdditionalDetails);
        }

        public class ColumnValue
        {
            public enum ColumnSource
            {
                NotKnown = 0,
                Source = 1,
                Target = 2,
                Provider = 3
            }
            public bool IsComingFromSource
            {
                get { return this.Source == ColumnSource.Source; }
            }
            /// <summary>
            /// Starts as a null value rather than a null reference.
            /// </summary>
            public ValueAssistant Value = new EVRIVIK.Common.NullValue();
            /// <summary>
            /// Defaults to Source, not NotKnown.
            /// </summary>
            public ColumnSource Source = ColumnSource.Source;
            public bool Mapped = false;
        }
    }
}
