using System;
using System.Web;
using System.Runtime.Serialization;
using EVRIVIK.Logging;

namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// An assertion exception.
    /// Same as InstrumentedException but the message is prefixed with "!!! ASSERTION !!! ".
    /// </summary>
    [Serializable]
    public class AssertException : InstrumentedException
    {
        /// <summary>
        /// Main constructor - all others pass through here.
        /// </summary>
        public AssertException(string message, string additionalDetails, Exception ex)
            : base("!!! ASSERTION !!! " + message, additionalDetails, ex)
        {
        }

        /// <summary>
        /// Constructor with message.
        /// </summary>
        public AssertException(string message)
            : this(message, "", null)
        {
        }

        /// <summary>
        /// Constructor with exception.
        /// </summary>
        public AssertException(Exception ex)
            : this(null, "", ex)
        {
        }

        /// <summary>
        /// Constructor with message and exception.
        /// </summary>
        public AssertException(string message, Exception ex)
            : this(message, "", ex)
        {
        }

        /// <summary>
        /// Serializable objects need this serialize protected constructor
        /// </summary>
        protected AssertException(SerializationInfo si, StreamingContext sc)
            : base(si, sc)
        {
        }
    }
}
