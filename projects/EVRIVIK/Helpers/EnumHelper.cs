/*
 * Turns an enum value into display text, returning its DescriptionAttribute text when the matching
 * field has one and otherwise the value's own name, after checking that the type argument is an
 * enum.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace EVRIVIK.Helpers
{
    public static class EnumHelper
    {

        public static string GetDescriptionFromEnumValue<T>(this Enum value)
        {
            Type type = typeof(T);

            CheckEnumType(type);

            // The field is looked up on T by the value's name, so a name with no field in T, such
            // as a combined flags value "A, B", falls back to ToString.
            return type.GetField(value.ToString())
                ?.GetCustomAttributes(typeof(DescriptionAttribute), false)
                .SingleOrDefault() is DescriptionAttribute attribute ? attribute.Description : value.ToString();

        }


        private static void CheckEnumType(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            if (!type.IsEnum)
            {
                throw new ArgumentException();
            }
        }

    }
}
