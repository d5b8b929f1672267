/*
 * Gives each type T one lazily built, shared instance. The static constructor rejects T when it or
 * a base type has a constructor with parameters. Instance builds the object by reflection under a
 * static lock, and the protected constructors walk the call stack through IsSelfCalled so that
 * construction succeeds only from CreateInstance. When the RefCounted usage count falls to zero,
 * the instance disposes itself and clears the stored slot, so the next Instance call builds a
 * fresh one.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

namespace EVRIVIK.Common
{
    /// <summary>
    /// Base class for singletons - uses lazy init pattern and no construction until
    /// feature is used
    /// throw when wrong constructor is used or constructor not called
    /// </summary>
    public abstract class Singleton<T> : RefCounted
    {
        /// <summary>
        /// Static fields belong to each closed generic type, so every T gets its own lock and
        /// instance.
        /// </summary>
        private static readonly object s_Lock = new object();
        private static T s_Instance;

        static Singleton()
        {                 
            var type = typeof(T);
            var hieararchy = new List<Type>();
            // Collects T and each base type up to, but not including, object.
            for (var t = type; t != typeof(object); t = t.BaseType) hieararchy.Add(t);
            foreach (var h in hieararchy)
            {
                var ctors = h.GetConstructors(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                foreach (var c in ctors) if (c.GetParameters().Length != 0)
                        throw new InvalidOperationException(type.FullName + " has constructors not allowed for singletons");
            }
            // Singleton<T> does not derive from Singleton, so this branch covers types that derive
            // from neither base. For example, class C { private C() {} } passes, while a public
            // constructor or a second private one throws.
            if (!type.IsSubclassOf(typeof(Singleton<T>)) && !type.IsSubclassOf(typeof(Singleton))) //for implict classes
            {
                var pubCtors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
                var privCtors = type.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance);

                var canSurvive = true;
                if (pubCtors.IsNullOrEmpty() && privCtors.IsNullOrEmpty()) canSurvive = false;
                else if (pubCtors.Length > 0) canSurvive = false;
                else if (privCtors.Length > 1) canSurvive = false;
                else if (privCtors[0].GetParameters().Length != 0) canSurvive = false;
                if (!canSurvive)
                    throw new InvalidOperationException(type.FullName + " has constructors not allowed for singletons");
            }
        }

        #region Create Instance
        /// <summary>
        /// IsSelfCalled finds this frame by its declaring type and the name CreateInstance, so
        /// inlining it would make every construction fail.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static T CreateInstance()
        {
            // Monitor locks are re-entrant, so the constructor's HasInstance call on this thread
            // takes s_Lock again without blocking. Because s_Instance is still null then, the
            // first construction gets through.
            lock (s_Lock)
            {
                if (s_Instance == null)
                {
                    try
                    {
                        var ctor = typeof(T).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null);
                        s_Instance = (T)ctor.Invoke(new object[0]);
                    }
                    catch (Exception error)
                    {
                        // Reflection wraps constructor exceptions in TargetInvocationException;
                        // rethrowing the inner one surfaces the constructor's own error.
                        if (error is TargetInvocationException) throw error.InnerException;
                        else throw;
                    }
                }

                return s_Instance;
            }
        }
        #endregion

        public static T Instance { get { return CreateInstance(); } }
        public static bool HasInstance { get { lock (s_Lock) return s_Instance != null; } }




        protected Singleton()
        {
            if (!Singleton.IsSelfCalled) 
                throw new InvalidOperationException(GetType().FullName + " can be only constructed using Instance property");
            if (HasInstance) 
                throw new InvalidOperationException("Attempt to instantiate the second instance of the class " + typeof(T).FullName);
        }

        public static void AddSubsystemUsage()
        {
            // Instance creates the object if needed. The cast is null when T does not implement
            // IRefCounted.
            var rc = (Instance as IRefCounted);
            if (rc == null) throw new NotImplementedException();
            rc.AddUsage();
        }

        public static void RemoveSubsystemUsage()
        {
            // Returns early instead of reading Instance, which would build an object only to
            // release it.
            if (!HasInstance) return;
            var rc = (Instance as IRefCounted);
            if (rc == null) throw new NotImplementedException();
            rc.RemoveUsage();
        }


        /// <summary>
        /// Example: two AddSubsystemUsage calls raise the count to 2, and the second
        /// RemoveSubsystemUsage brings it to 0, which lands here.
        /// </summary>
        protected override void OnNoUsage() { Dispose(); }
        public override void Dispose()
        {
            using (Lock())
            {
                // Runs the subclass hook first, then clears the slot so a later Instance call
                // constructs a new object.
                ExecuteDispose();
                if (s_Instance != null) s_Instance = default(T);
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void ExecuteDispose() { }
    }

    /// <summary>
    /// base class for singletons for prevalent pattern
    /// Contains code to enforce construction policies
    /// </summary>
    public class Singleton
    {
        protected Singleton()
        {
            if (!IsSelfCalled) throw new InvalidOperationException(GetType().FullName + " can be only constructed using Instance property");
        }




        /// <summary>
        /// Returns true if constructor is called from the singleton's Instance property
        /// </summary>
        public static bool IsSelfCalled
        {
            get
            {
                // Frames run from this getter outward: the getter, base constructor, derived
                // constructors, any invoke frames, then CreateInstance.
                var stackTrace = new StackTrace();
                var frames = stackTrace.GetFrames();
                var wasConstructorFound = false;
                MethodBase prev = null;

                foreach (var frame in frames)
                {
                    var method = frame.GetMethod();
                    if (method == null || method.DeclaringType == null) { prev = method; continue; }
                    if (wasConstructorFound)
                    {
                        // A constructor frame reached after a non-constructor frame means some
                        // other constructor's code is creating the object.
                        if (!prev.IsConstructor && method.IsConstructor)//pre -> singleton instance
                        {
                            return false;
                        }

                        // Two constructors in a row pass only when a derived constructor chains to
                        // its base. The outer constructor's type, or one of its bases, must equal
                        // the inner type or its generic definition.
                        if (prev.IsConstructor && method.IsConstructor)
                        {
                            Type desiredType = prev.DeclaringType;
                            Type type = method.DeclaringType;
                            bool canLetItSlide = false;
                            while (type != typeof(object))
                            {
                                if (type.Equals(desiredType) || (type.IsGenericType && type.GetGenericTypeDefinition().Equals(desiredType)))
                                {
                                    canLetItSlide = true;
                                    break;
                                }
                                type = type.BaseType;
                            }
                            if (!canLetItSlide) return false;
                        }

                        // Only reaching CreateInstance returns true. A plain new D() from an
                        // ordinary method runs to the end of the stack and returns false.
                        if (method.DeclaringType.IsGenericType && method.DeclaringType.GetGenericTypeDefinition() == typeof(Singleton<>) && method.Name == "CreateInstance")
                        {
                            return true;
                        }
                    }
                    // Checks start after the first constructor frame, so frames before it, such as
                    // this getter, are ignored.
                    if (method.IsConstructor) wasConstructorFound = true;
                    prev = method;
                }

                return false;
            }
        }

        /// <summary>
        /// Gets the instance of other singletion type
        /// </summary>
        /// <typeparam name="T">singleton type derived from Singleton base class; actual instance may differ</typeparam>
        public static T GetCustomInstance<T>() { return GetCustomInstance<T>(typeof(T)); }

        /// <summary>
        /// Gets the instance of other singleton type
        /// </summary>
        /// <param name="t">singleton type derived from Singleton base class; actual instance may differ</param>
        public static object GetCustomInstance(Type t)
        {
            // Closes Singleton<> over t and reads its static Instance. This runs the
            // static-constructor checks for t and creates the instance on first use.
            try { return typeof(Singleton<>).MakeGenericType(t).GetProperty("Instance", BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Static).GetValue(null, new object[0]); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        /// <summary>
        /// Gets the instance of other singletion type
        /// </summary>
        /// <typeparam name="T">singleton type derived from Singleton base class; actual instance may differ</typeparam>
        /// <param name="t">singleton Type</param>
        public static T GetCustomInstance<T>(Type t) { return (T)GetCustomInstance(t); }
    }
}
