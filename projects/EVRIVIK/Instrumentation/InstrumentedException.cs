using System;
using System.Xml.Schema;
using System.Xml.XPath;
using EVRIVIK.Common;
using EVRIVIK.Logging;

namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// Additional details are a text block of "key=value" lines separated by Environment.NewLine,
    /// which can also be read as a name/value collection.
    /// </summary>
    [Serializable]
    public class InstrumentedException : System.ApplicationException
    {
        protected InstrumentedException(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext sc) : base(si, sc)
        {
        }

        public InstrumentedException(string message) : this(message, "", null)
        {
        }
        public InstrumentedException(string message, string additionalDetails) : this(message, additionalDetails, null)
        {
        }
        public InstrumentedException(string message, System.Exception inner) : this(message, "", inner)
        {
        }
        /// <summary>
        /// The other constructors pass "" for details, so details start as an empty string.
        /// </summary>
        public InstrumentedException(string message, string additionalDetails, System.Exception inner) : base(message, inner)
        {
            _additionalDetails = additionalDetails;
        }

        private EVRIVIK.Common.NameValueCollectionAssistant m_Collection;
        private string _additionalDetails = "";
        public string AdditionalDetails
        {
            get
            {
                return _additionalDetails;
            }
            set
            {
                _additionalDetails = value;
                // Drop the parsed collection so the next read parses the new text.
                m_Collection = null;
            }
        }
        /// <summary>
        /// Performs progressive serialization of Additional Details into Name/Value Collection
        /// </summary>
        public NameValueCollectionAssistant AdditionalDetailsAsCollection
        {
            get
            {
                // The text is parsed only on first access and the result is cached until the
                // details change.
                if (m_Collection == null)
                {
                    m_Collection = new NameValueCollectionAssistant(_additionalDetails, Environment.NewLine, "=");
                }

                return m_Collection;
            }
        }
        /// <summary>
        /// Looks up one key in the parsed details.
        /// </summary>
        public ValueAssistant GetValue(string key)
        {
            NameValueCollectionAssistant col = this.AdditionalDetailsAsCollection;
            return col[key];
        }

        /// <summary>
        /// It's possible for exceptions to be raised for invalid inputs, which
        /// can safely be handled and ignored and execution of code can continue
        /// normally.  In those cases, the exception may be logged at debug level
        /// instead of exception level.  There would be no need (even in
        /// development) to halt execution before rethrowing the exception.
        /// </summary>
        public virtual LoggingLevel LoggingLevel
        {
            get { return Logging.LoggingLevel.Exception; }
        }

        /// <summary>
        /// Inherits the message and details of an exception into this exception.
        /// Used when an InstrumentedException is raised as a wrapper around another exception.
        /// </summary>
        /// <param name="exSource"></param>
        public void InheritDetails(System.Exception exSource)
        {
            // Only InstrumentedException sources carry details to copy; any other type is ignored.
            if (exSource == null) return;
            if (!(exSource is InstrumentedException)) return;

            InstrumentedException ie = exSource as InstrumentedException;

            // If the source is one of my inner exceptions, ignore it to avoid including duplicate information.
            Exception exSelf = InnerException;
            // Walks the whole inner chain, so a source nested at any depth is skipped, not only
            // the direct inner exception.
            while (exSelf != null)
            {
                if (exSelf.Equals(exSource)) return;
                exSelf = exSelf.InnerException;
            }

            string sSourceAdditionalDetail = ie.AdditionalDetails;
            // Ignore source exceptions without additional detail
            if (sSourceAdditionalDetail.IsNullOrEmpty()) return;

            string sAdditionalDetail = this.AdditionalDetails;
            // With no details of its own, this exception takes the source text as is, without a
            // header.
            if (sAdditionalDetail.IsNullOrEmpty())
            {
                this.AdditionalDetails = sSourceAdditionalDetail;
            }
            else
            {
                // Example: own "A=1" and source "B=2" from message "x" give "A=1", "==> From
                // exception x:", "B=2" on three lines.
                sSourceAdditionalDetail = "==> From exception " + ie.Message + ":" + Environment.NewLine + sSourceAdditionalDetail;
                // Adds a line break only when missing, so entries added by
                // AddAdditionalDetailsEntry do not get a blank line.
                if (!sAdditionalDetail.EndsWith(Environment.NewLine))
                    sAdditionalDetail += Environment.NewLine;

                sAdditionalDetail += sSourceAdditionalDetail;
                this.AdditionalDetails = sAdditionalDetail;
            }

            return;
        }

        public void AddAdditionalDetailsEntry(string strKey, string strValue)
        {
            // Each entry ends with a newline, so the text always stays line-terminated and
            // parseable.
            if (!string.IsNullOrEmpty(_additionalDetails) && !_additionalDetails.EndsWith(Environment.NewLine))
                _additionalDetails += Environment.NewLine;
            _additionalDetails += string.Format("{0}={1}{2}", strKey, strValue, Environment.NewLine);
            // Drop the parsed collection so the new entry is seen.
            m_Collection = null;
        }

        public override string ToString()
        {
            string strPrototype = base.ToString();
            if (string.IsNullOrEmpty(_additionalDetails))
                return strPrototype;

            string strMessage = strPrototype + Environment.NewLine;
            // Multi-line details go under their own header line; a single line is appended after
            // the label.
            if (_additionalDetails.Contains("\n"))
            {
                strMessage += "   --- Additional details: ---" + Environment.NewLine + _additionalDetails;
            }
            else
            {
                strMessage += "   --- Additional details: " + _additionalDetails;
            }

            return strMessage;
        }
    }
}
