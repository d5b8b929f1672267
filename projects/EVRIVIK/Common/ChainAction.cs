/*
 * Wraps an action with optional actions that run before and after it, producing one delegate that
 * calls them in that order. Three classes cover zero, one and two arguments, and each converts
 * implicitly to the matching delegate type, so it can be passed wherever that delegate is
 * expected.
 */
using System;

namespace EVRIVIK.Common
{
    public sealed class ChainAction
    {
        private Action? m_Before;
        private Action? m_After;
        private Action? m_MyAction;

        /// <summary>
        /// Any of the three may be null; a null step is skipped when the combined delegate runs,
        /// the main action included.
        /// </summary>
        public ChainAction(Action action, Action? before = null, Action? after = null)
        {
            m_Before = before;
            m_After = after;
            m_MyAction = action;
        }

        public Action Action
        {
            get
            {
                // Each read builds a new delegate that reads the fields at call time; if a step
                // throws, the steps after it do not run.
                return new Action(() =>
                {
                    if (m_Before != null)
                        m_Before();
                    if (m_MyAction != null)
                        m_MyAction();
                    if (m_After != null)
                        m_After();
                });
            }
        }

        /// <summary>
        /// Lets a ChainAction be assigned directly to an Action; the conversion goes through the
        /// Action property, so each conversion yields a separate delegate instance.
        /// </summary>
        public static implicit operator Action(ChainAction chain)
        {
            return chain.Action;
        }
    }

    public sealed class ChainAction<T>
    {
        private Action<T>? m_Before;
        private Action<T>? m_After;
        private Action<T>? m_MyAction;

#nullable disable
        public ChainAction(Action<T> action, Action<T> before = null, Action<T> after = null)
        {
            m_Before = before;
            m_After = after;
            m_MyAction = action;
        }
#nullable restore

        public Action<T> Action
        {
            get
            {
                // The same argument t is passed unchanged to before, main and after, in that
                // order.
                return new Action<T>((t) =>
                {
                    if (m_Before != null)
                        m_Before(t);
                    if (m_MyAction != null)
                        m_MyAction(t);
                    if (m_After != null)
                        m_After(t);
                });
            }
        }

        public static implicit operator Action<T>(ChainAction<T> chain)
        {
            return chain.Action;
        }
    }

    public sealed class ChainAction<T1, T2>
    {
        private Action<T1, T2>? m_Before;
        private Action<T1, T2>? m_After;
        private Action<T1, T2>? m_MyAction;

#nullable disable
        public ChainAction(Action<T1, T2> action, Action<T1, T2> before = null, Action<T1, T2> after = null)
        {
            m_Before = before;
            m_After = after;
            m_MyAction = action;
        }
#nullable restore

        public Action<T1, T2> Action
        {
            get
            {
                return new Action<T1, T2>((t1, t2) =>
                {
                    if (m_Before != null)
                        m_Before(t1, t2);
                    if (m_MyAction != null)
                        m_MyAction(t1, t2);
                    if (m_After != null)
                        m_After(t1, t2);
                });
            }
        }

        public static implicit operator Action<T1, T2>(ChainAction<T1, T2> chain)
        {
            return chain.Action;
        }
    }
}
