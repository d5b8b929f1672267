using System;

namespace EVRIVIK.Common
{
	#region EVRIVIK.Enumeration

	public static class Enumeration
	{
		public static EVRIVIK.Reflection.EnumElement ToEnumElement(this Enum e)
		{
			// Gives every enum value an extension call that forwards to EnumElement.ToEnumElement.
			return EVRIVIK.Reflection.EnumElement.ToEnumElement(e);
		}

		/// <summary>
		/// The char of an enum value (or EnumElement), as EnumElement.ToChar gives it.
		/// </summary>
		public static char ToChar(this object enumValue) { return EVRIVIK.Reflection.EnumElement.ToChar(enumValue); }

		public static string[] GetNames(Type typeEnum) { return Enum.GetNames(typeEnum); }

		public static Array GetValues(Type typeEnum) { return Enum.GetValues(typeEnum); }

		/// <summary>
		/// Matches a name, display name, char or number as EnumElement.ToEnum does; no match gives
		/// the enum's default value.
		/// </summary>
		public static T ToEnum<T>(this object value) { return EVRIVIK.Reflection.EnumElement.ToEnum<T>(value); }
	}

	#endregion EVRIVIK.Enumeration
} // EON
