using System;
using System.Web;
using System.Runtime.Serialization;
using EVRIVIK.Logging;

namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// A fatal exception resulting in the termination of this thread (via abort).
    /// Same as FatalException but the message is prefixed with "!!! ASSERTION !!! ".
    /// </summary>
    [Serializable]
    public class AssertExceptionAsFatalException : FatalException
    {
        /// <summary>
        /// Main constructor - all others pass through here.
        /// </summary>
        public AssertExceptionAsFatalException(string message, string additionalDetails, Exception ex)
            : base("!!! ASSERTION !!! " + message, additionalDetails, ex)
        {
        }

        /// <summary>
        /// Constructor with message.
        /// </summary>
        public AssertExceptionAsFatalException(string message)
            : this(message, "", null)
        {
        }

        /// <summary>
        /// Constructor with exception.
        /// </summary>
        public AssertExceptionAsFatalException(Exception ex)
            : this(null, "", ex)
        {
        }

        /// <summary>
        /// Constructor with message and exception.
        /// </summary>
        public AssertExceptionAsFatalException(string message, Exception ex)
            : this(message, "", ex)
        {
        }

        /// <summary>
        /// Serializable objects need this serialize protected constructor
        /// </summary>
        protected AssertExceptionAsFatalException(SerializationInfo si, StreamingContext sc)
            : base(si, sc)
        {
        }
    }
}
