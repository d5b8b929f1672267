using System;

namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// Assertion helper that reports a failed condition by raising an exception.
    /// </summary>
    public class Logic
    {
        public const bool DefaultThrowOnAssertFailure = false;
        public const bool DefaultAssertAsFatalException = false;

        /// <summary>
        /// Tracing strategy: If the assert condition fails, we could throw an exception or not. If
        /// we throw an exception, we could define it as a fatal
        /// exception that takes down the application or not.
        /// </summary>
        public static bool ThrowOnAssertFailure;
        public static bool AssertAsFatalException;

        public static void Assert(bool bCondition)
        {
            // An empty message and no inner exception are passed on.
            Assert(bCondition, "");
        }

        public static void Assert(bool bCondition, string strMessage)
        {
            Assert(bCondition, strMessage, null);
        }

        public static void Assert(bool bCondition, string strMessage, Exception ex)
        {
            bool bThrow = ThrowOnAssertFailure;
            bool bFatal = AssertAsFatalException;

            // A passing condition always returns before any exception is built.
            if (bCondition)
                return;
            if (!bThrow)
                return;

            // To be here we have to have had a failure and we're checking for
            // a throw.  If we've determined we should throw the exception, do so
            if (bFatal)
                throw new AssertExceptionAsFatalException(strMessage, ex);
            else
            {
                // The failure is traced in full before it is thrown, so it is recorded even if a
                // caller swallows it.
                AssertException assertEx = new AssertException(strMessage, ex);
                ExceptionInstrumentation.Trace(assertEx, ExceptionInstrumentation.TraceDetails.Full);
                throw assertEx;
            }
        }
    }
}
