using System;
using System.Threading;
using System.Web;
using System.Runtime.Serialization;
using EVRIVIK.Logging;

namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// A fatal exception resulting in the termination of this thread (via abort).
    /// </summary>
    [Serializable]
    public class FatalException : InstrumentedException
    {
        /// <summary>
        /// Main constructor - all others pass through here.
        /// </summary>
        public FatalException(string message, string additionalDetails, Exception ex)
            : base("\nTHREAD SHELL NOT PROCEED!\nThis thread will be terminated as it has been aborted.\n" + (message != null ? message + "\n" : ""), additionalDetails, ex)
        {
            // Tracing must come before the abort, because this is the only place the error is
            // logged.
            ExceptionInstrumentation.Trace(this, ExceptionInstrumentation.TraceDetails.Full);
            try
            {
                // Abort raises ThreadAbortException here, with this instance as its
                // ExceptionState. The catch cannot stop it: the runtime re-raises the abort at the
                // end of the catch block, so the constructor never returns and a caller's throw
                // never runs.
                System.Threading.Thread.CurrentThread.Abort(this);
            }
            catch (Exception)
            {
                // This exception is the result of the call abort() Causing ThreadAbortException
            }
        }

        /// <summary>
        /// Constructor with message.
        /// </summary>
        public FatalException(string message)
            : this(message, "", null)
        {
        }

        /// <summary>
        /// Constructor with exception.
        /// </summary>
        public FatalException(Exception ex)
            : this(null, "", ex)
        {
        }

        /// <summary>
        /// Constructor with message and exception.
        /// </summary>
        public FatalException(string message, Exception ex)
            : this(message, "", ex)
        {
        }

        /// <summary>
        /// Serializable objects need this serialize protected constructor
        /// </summary>
        protected FatalException(SerializationInfo si, StreamingContext sc)
            : base(si, sc)
        {
        }

        /// <summary>
        /// AssertExceptionAsFatalException inherits this level too.
        /// </summary>
        public override LoggingLevel LoggingLevel { get { return LoggingLevel.FatalError; }}
    }
}
