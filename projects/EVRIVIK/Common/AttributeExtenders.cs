/*
 * Extension methods that read the first custom attribute of type T from a Type or a MemberInfo.
 * The OrDefault variants fall back to a new T built with a public parameterless constructor when
 * no such attribute is applied.
 */
namespace EVRIVIK.Common
{
	using System;
    using System.Reflection;

	using EVRIVIK.Common;

	public static class AttributeExtenders
	{
		public  static T GetAttribute<T>(this Type tp, bool inherit=false)
		{ 
			object[] attributes= tp.GetCustomAttributes(typeof(T), inherit);
			if ( attributes.IsNotEmpty() )
			{
				// Only the first match is returned; any further applications of the same attribute
				// are ignored.
				return (T) attributes[0];
			}
			return default(T);
		}
		public  static T GetAttributeOrDefault<T>(this Type tp, bool inherit=false)
		{ 
            T attr = tp.GetAttribute<T>(inherit);
            if ( attr == null )
            {
                // If T has no public parameterless constructor, the result stays default(T), which
                // is null for attribute classes.
                ConstructorInfo ci = typeof(T).GetConstructor(new Type[] { });
                if ( ci != null )
                    attr = (T)ci.Invoke(new object[] { });
            }
            return attr;
		}
		public static T GetAttribute<T>(this MemberInfo mi, bool inherit=false)
		{
			object[] attributes= mi.GetCustomAttributes(typeof(T), inherit);
			if ( attributes.IsNotEmpty() )
			{
				return (T) attributes[0];
			}
			return default(T);
		}
		public static T GetAttributeOrDefault<T>(this MemberInfo mi, bool inherit=false)
		{
            T attr = mi.GetAttribute<T>(inherit);
            if ( attr == null )
            {
                ConstructorInfo ci = typeof(T).GetConstructor(new Type[] { });
                if ( ci != null )
                    attr = (T)ci.Invoke(new object[] { });
            }
			return attr;
		}
	}
}
