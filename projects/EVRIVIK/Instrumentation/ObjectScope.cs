namespace EVRIVIK.Instrumentation
{
    using System;
    using EVRIVIK.Common;
    using System.Runtime.InteropServices;
    using System.Reflection;

    /// <summary>
    /// Encapsulates access to reference data types with protection around
    /// double deallocation; also allows for trasparent handling of object
    /// types supporting IRefCounted interface
    /// </summary>
    public class ObjectScope<T>: IDisposable
    {
        public delegate void CleanUpHandler(T obj);

        protected T m_Object;
        private CleanUpHandler m_CleanUpHandler;
        private string m_CleanUpMethod = "Close";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="obj">reference to the object</param>
        public ObjectScope(T obj)
        {
            m_Object = obj;

            if (m_Object != null)
            {
                // Value types and strings are rejected. A null object is accepted and Dispose does
                // nothing with it.
                if (m_Object.GetType().IsValueType || m_Object is string)
                    throw new ArgumentException("Object scope is supported only for reference data types.");        // BR2223

                // COM objects default to Marshal.ReleaseComObject rather than calling a method
                // named Close.
                if (Marshal.IsComObject(m_Object))
                    m_CleanUpMethod = "";

                // The usage added here is matched by RemoveUsage in Dispose, and it stops Dispose
                // from trying the other release paths.
                if (obj is IRefCounted)
                {
                    ((IRefCounted)(object)obj).AddUsage();
                }
            }
        }

        /// <summary>
        /// Constructor that explicitly names an object's method to be called 
        /// when the scope is being deallocated
        /// </summary>
        /// <param name="obj">reference to the object</param>
        /// <param name="strCleanupMethod">name of the method</param>
        public ObjectScope(T obj, string strCleanupMethod) : this(obj)
        {
            // This runs after the base constructor, so it overrides the empty name set for COM
            // objects.
            m_CleanUpMethod = strCleanupMethod;
        }

        /// <summary>
        /// Constructor that takes a user-defined handler that will be invoked during
        /// the scope clean-up
        /// </summary>
        /// <param name="obj">reference to the object</param>
        /// <param name="cleanup">clean-up handler</param>
        public ObjectScope(T obj, CleanUpHandler cleanup)
            : this(obj)
        {
            m_CleanUpHandler = cleanup;
        }

        /// <summary>
        /// Property to access the referenced object
        /// </summary>
        public T Object
        {
            get
            {
                return m_Object;
            }
        }

        /// <summary>
        /// Objects are deallocated in the following order:
        /// 1. If the contained object is of IRefCounted type, its Relase method gets called
        /// 2. If ObjectScope specific cleaunp handler has been assigned, it gets invoked
        /// 3. If an explicit clean-up method (like Close) has been named, the method will be called
        /// 4. Object is checked against COM-type and the Marshal.ReleaseComObject
        /// 5. Dispose method gets invoked if implemented by the object
        /// </summary>
        public virtual void Dispose()
        {
            if (m_Object != null)
            {
                // Only the first path that succeeds is taken. A path that throws is swallowed, and
                // the next one is tried.
                bool bObjectReleased = false;

                if (!bObjectReleased)
                {
                    try
                    {
                        //  IRefCounted interface support
                        IRefCounted refCounted = m_Object as IRefCounted;

                        if (refCounted != null)
                        {
                            refCounted.RemoveUsage();
                            bObjectReleased = true;
                        }
                    }
                    catch { }
                }

                if (!bObjectReleased)
                {
                    if (m_CleanUpHandler != null)
                    {
                        try
                        {
                            m_CleanUpHandler(m_Object);
                            bObjectReleased = true;
                        }
                        catch { }
                    }
                }

                if (!bObjectReleased)
                {
                    //  specific method support
                    if (m_CleanUpMethod.IsNotEmpty())
                    {
                        try
                        {
                            // Only a public instance method with no parameters and the exact name
                            // matches.
                            MethodInfo mi = m_Object.GetType().GetMethod(m_CleanUpMethod, new Type[] { });

                            if (mi != null)
                            {
                                mi.Invoke(m_Object, new object[] { });
                                bObjectReleased = true;
                            }
                        }
                        catch { }
                    }
                }

                if (!bObjectReleased)
                {
                    //  COM
                    try
                    {
                        if (Marshal.IsComObject(m_Object))
                        {
                            Marshal.ReleaseComObject(m_Object);
                            bObjectReleased = true;
                        }
                    }
                    catch { }
                }

                if (!bObjectReleased)
                {

                    // IDisposable
                    try
                    {
                        IDisposable disposableObj = m_Object as IDisposable;

                        if (disposableObj != null)
                        {
                            disposableObj.Dispose();
                            bObjectReleased = true;
                        }
                    }
                    catch { }
                }

                // Clearing the reference makes a second Dispose a no-op.
                m_Object = default(T);
            }

            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Class that tracks multiple object scopes
    /// </summary>
    public class ObjectScopeBucket<T> : IDisposable
    {
        private bool m_AssignMethod = false;
        private ObjectScope<T>.CleanUpHandler m_CleanUpHandler;

        private DisposableBucket m_Bucket = new DisposableBucket();        
        private string m_CleanUpMethod = "Close";

        /// <summary>
        /// Constructor
        /// </summary>
        public ObjectScopeBucket()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="cleanUpMethod">clean-up method name</param>
        public ObjectScopeBucket(string cleanUpMethod)
        {
            m_CleanUpMethod = cleanUpMethod;
            // The flag is needed because the default Close name must not be forced through the
            // method-name constructor. That constructor would override the empty name used for COM
            // objects.
            m_AssignMethod = true;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="handler">clean-up handler</param>
        public ObjectScopeBucket(ObjectScope<T>.CleanUpHandler handler)
        {
            m_CleanUpHandler = handler;
        }

        /// <summary>
        /// Binds an object to the bucket and returns a scope that encapsulates that object
        /// </summary>
        public ObjectScope<T> Using(T obj)
        {
            ObjectScope<T> scopeToBind = null;

            if (m_AssignMethod)
                scopeToBind = new ObjectScope<T>(obj, m_CleanUpMethod);
            else
            {
                if (m_CleanUpHandler != null)
                    scopeToBind = new ObjectScope<T>(obj, m_CleanUpHandler);
                else
                    scopeToBind = new ObjectScope<T>(obj);
            }

            // Scopes handed out here are disposed together when the bucket is disposed.
            return m_Bucket.Using<ObjectScope<T>>(scopeToBind);
        }

        public void Dispose()
        {
            if (m_Bucket != null)
            {
                m_Bucket.Dispose();
                m_Bucket = null;
            }
        }
    }

    /// <summary>
    /// Static class that serves as an extender to make creation of object scopes easier using extension methods syntax
    /// </summary>
    public static class ObjectScopeExtender
    {
        /// <summary>
        /// Extender method on object, no matter of what the type of that object is. The specialization
        /// is inferred, since it returns a ObjectScope type, templated by the type of the object
        /// </summary>
        public static ObjectScope<T> SafeScope<T>(this T obj)
        {
            return new ObjectScope<T>(obj);
        }

        /// <summary>
        /// Extender method on object, no matter of what the type of that object is. The specialization
        /// is inferred, since it returns a ObjectScope type, templated by the type of the object
        /// </summary>
        /// <param name="strCleanupMethod">name of a method that will be invoked during clean-up</param>
        public static ObjectScope<T> SafeScope<T>(this T obj, string strCleanupMethod)
        {
            return new ObjectScope<T>(obj, strCleanupMethod);
        }

        /// <summary>
        /// Extender method on object, no matter of what the type of that object is. The specialization
        /// is inferred, since it returns a ObjectScope type, templated by the type of the object
        /// </summary>
        /// <param name="cleanup">user defined handler that will be invoked during clean-up</param>
        public static ObjectScope<T> SafeScope<T>(this T obj, ObjectScope<T>.CleanUpHandler cleanup)
        {
            return new ObjectScope<T>(obj, cleanup);
        }
    }
}
