namespace EVRIVIK.Instrumentation
{
    using System;
    using System.Threading;

    /// <summary>
    /// Defines a set of methods for waiting on a condition
    /// </summary>
    public class ConditionLoop
    {
        /// <summary>
        /// Poll interval in milliseconds. A wait can overrun its timeout by up to one interval plus
        /// the time the predicate takes.
        /// </summary>
        private const int PRECISION = 50;

        /// <summary>
        /// Method to be used by the wait methods to check wait condition
        /// </summary>
        public delegate bool Evaluate();

        /// <summary>
        /// Method to be used by the wait methods to check wait condition
        /// </summary>
        /// <param name="state">state object. It will usually be passed during the Wait method</param>
        public delegate bool EvaluateParameter(object state);

        /// <summary>
        /// Waits until the predicate is satisfied
        /// </summary>
        /// <param name="predicate">condition evaluation method</param>
        /// <returns>
        /// true if the predicate is satisfied; otherwise - false
        /// </returns>
        public static bool Wait(Evaluate predicate)
        {
            // -1 means no timeout, so this returns only once the predicate is true.
            return Wait(predicate, -1);
        }

        /// <summary>
        /// Waits until the predicate is satisfied or the timeout is reached
        /// </summary>
        /// <param name="predicate">condition evaluation method</param>
        /// <param name="timeOut">timeout in milliseconds</param>
        /// <returns>
        /// true if the predicate is satisfied; otherwise - false
        /// </returns>
        public static bool Wait(Evaluate predicate, int timeOut)
        {
            return Wait(predicate, null, null, timeOut);
        }
        
        /// <summary>
        /// Same as Wait(...), but allows the condition evaluation method to have a parameter
        /// </summary>
        /// <param name="predicate">condition evaluation method</param>
        /// <param name="state">parameter passed to the <paramref name="predicate"/></param>
        public static bool Wait(EvaluateParameter predicate, object state)
        {
            return Wait(predicate, state, -1);
        }
        
        /// <summary>
        /// Same as Wait(...), but allows the condition evaluation method to have a parameter
        /// </summary>
        /// <param name="predicate">condition evaluation method</param>
        /// <param name="state">parameter passed to the <paramref name="predicate"/></param>
        /// <param name="timeOut">timeout in milliseconds</param>
        public static bool Wait(EvaluateParameter predicate, object state, int timeOut)
        {
            return Wait(null, predicate, state, timeOut);
        }
        
        /// <summary>
        /// Worker method
        /// </summary>
        private static bool Wait(Evaluate predicate1, EvaluateParameter predicate2, object state, int timeOut)
        {
            // The start time of the wait. Elapsed time is measured from here, and the predicate is
            // checked before the first sleep, so a condition that already holds returns at once.
            DateTime dtTimeOut = DateTime.Now;

            while (true)
            {
                if (predicate1 != null && predicate1())
                    return true;

                if (predicate2 != null && predicate2(state))
                    return true;

                // Sleeping before the timeout check means the predicate always gets one more
                // evaluation after the first sleep, even with a timeout of 0.
                Thread.Sleep(PRECISION);

                DateTime dtNow = DateTime.Now;
                TimeSpan tsElapsed = dtNow - dtTimeOut;

                // Only -1 disables the timeout. Any other negative value or 0 returns false after
                // the first sleep that fails.
                if (timeOut != -1 && tsElapsed.TotalMilliseconds >= timeOut)
                    return false;
            }
        }
        
        /// <summary>
        /// Specialization that waits for a WaitHandle
        /// </summary>
        public static bool Wait(WaitHandle wh)
        {
            return Wait(wh, -1);
        }
        
        /// <summary>
        /// Specialization that waits for a WaitHandle
        /// </summary>
        public static bool Wait(WaitHandle wh, int timeOut)
        {
            return Wait(null, EvaluateWaitHandle, wh, timeOut);
        }
        
        /// <summary>
        /// Implementation for waiting for WaitHandle
        /// </summary>
        private static bool EvaluateWaitHandle(object state)
        {
            WaitHandle wh = (WaitHandle) state ;
            // A zero timeout only tests the handle without blocking. For an auto-reset event this
            // consumes the signal.
            return wh.WaitOne(0);
        }
    }
}
