/*
 * Reflection helpers: one binds a public instance method to a delegate by name and signature, the
 * other creates an object from a type name.
 */
using System;
using System.Linq;
using System.Reflection;

namespace EVRIVIK.Reflection {
    public static class ObjectHelper {
        public static T GetOnePublicDelegateByName<T>(this object target, string methodName) {
            // The delegate's Invoke method gives the signature to match, and a T without Invoke
            // yields default. For Func<int, string>, the target needs a public instance method
            // that takes one int and returns string, with the name compared ignoring case; the
            // first match wins.
            var delMi = typeof(T).GetMethod("Invoke");

            if (delMi == null)
                return default(T);

            var retType = delMi.ReturnType;
            var args = delMi.GetParameters().Select(x => x.ParameterType).ToArray();
            var mi = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy)
                .FirstOrDefault(x =>
                    x.Name.Equals(methodName, StringComparison.InvariantCultureIgnoreCase) &&
                    x.ReturnType == retType &&
                    x.GetParameters().Select(xy => xy.ParameterType).ToArray().SequenceEqual(args)
                );


            if (mi == null)
                return default(T);

            // The cast goes through object because a generic T cannot be cast from Delegate
            // directly.
            return (T)(object)Delegate.CreateDelegate(typeof(T), target, mi);
        }

        public static T Activate<T>(string fullClassName) {
            var tp = AssemblyAssistant.ResolveType(fullClassName);

            // An unresolved name gives default(T); a type without a parameterless constructor, or
            // one not assignable to T, throws.
            if (tp == null)
                return default(T);

            return (T)Activator.CreateInstance(tp);
        }
    }
}
