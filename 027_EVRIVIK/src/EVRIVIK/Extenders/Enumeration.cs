using System;

namespace EVRIVIK.Extenders
{
	#region EVRIVIK.Enumeration

	public static class Enumeration
	{
		public static EVRIVIK.Reflection.EnumElement ToEnumElement(this Enum e)
		{
			// Gives every enum value an extension call that forwards to EnumElement.ToEnumElement.
			return EVRIVIK.Reflection.EnumElement.ToEnumElement(e);
		}
	}

	#endregion EVRIVIK.Enumeration
} // EON
