/*
 * Shares one COM reference among SafeCOM wrappers through a common SafeCOMCore that counts them.
 * Constructing a wrapper attaches the object with a count of one, each copy adds one, and each
 * wrapper's Dispose subtracts one. When the count reaches zero, the core calls
 * Marshal.ReleaseComObject once and drops the object. Dispose also clears the wrapper's holder, so
 * a second Dispose on the same wrapper does nothing.
 */
namespace EVRIVIK.Instrumentation
{
    using System;
    using System.Runtime.InteropServices;
    using EVRIVIK.Common;

    internal class SafeCOMCore<T>: IDisposable
    {
        internal T m_COMObject=default(T) ;
        /// <summary>
        /// Number of wrappers sharing this core; Attach sets it to one, and reaching zero in
        /// ReleaseRef releases the object.
        /// </summary>
        private int m_UsageCount = 0;

        public SafeCOMCore() 
        {
        }

        public SafeCOMCore(T obj)
        {
            Attach(obj);
        }

        public void Attach(T obj)
        {
            // Clears any object held before, so attaching replaces it and the count restarts at
            // one.
            Detach();

            if (obj == null)
                return;

            // Reset hands the held object to Marshal.ReleaseComObject, so only COM objects are
            // accepted.
            if (!Marshal.IsComObject(obj))
                throw new ArgumentException("The argument needs to be a reference to a COM object or COM interface.");

            m_COMObject = obj;
            AddRef();
        }

        public void Detach()
        {
            if (m_COMObject != null)
            {
                m_UsageCount = 0;
                m_COMObject = default(T);
            }
        }

        public void AddRef()
        {
            m_UsageCount++;
        }

        public void ReleaseRef()
        {
            m_UsageCount--;

            if (m_UsageCount == 0)
            {
                Reset();
            }
        }

        public void Reset()
        {
            if (m_COMObject != null)
            {
                Marshal.ReleaseComObject(m_COMObject);
                Detach();
            }
        }

        public void Dispose()
        {
            Reset();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Wrapper over a COM reference to allow some added protection against
    /// dealocating it more than once
    /// </summary>
    public class SafeCOM<T> : IDisposable
    {
        private SafeCOMCore<T> m_COMHolder;

        /// <summary>
        /// Constructor
        /// </summary>
        public SafeCOM(T obj)
        {
            m_COMHolder = new SafeCOMCore<T>(obj);
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public SafeCOM(SafeCOM<T> src)
        {
            if (src.m_COMHolder != null)
            {
                m_COMHolder = src.m_COMHolder;
                // With two wrappers the count is 2; the first Dispose drops it to 1, and the
                // second drops it to 0, which releases the object.
                m_COMHolder.AddRef();
            }
        }

        /// <summary>
        /// A way to release a COM object without keeping an explicit reference to the scope
        /// object
        /// </summary>
        public static void Release(T obj)
        {
            // Constructing sets the count to one and disposing drops it to zero, releasing the COM
            // object at once.
            using (new SafeCOM<T>(obj))
            {
            }
        }

        public T Object
        {
            get
            {
                if (m_COMHolder == null)
                    return default(T);

                return m_COMHolder.m_COMObject;
            }
        }

        /// <summary>
        /// Disposes the reference
        /// </summary>
        public void Dispose()
        {
            if (m_COMHolder != null)
            {
                m_COMHolder.ReleaseRef();
                m_COMHolder = null;
            }
        }
    }
}
