/*
 * Extension methods that render a bool as one of seven fixed word, letter or digit pairs; each is
 * a single conditional with no shared state.
 */
namespace EVRIVIK.Extenders
{
	public static class BoolExtender
	{
		#region Converters

		public static string DisplayedAsBooleanTrueFalse(this bool BoolValue)
		{
			return BoolValue ? "True" : "False";
		}

		/// <summary>
		/// Lower-case pair matches the C# literal spelling, unlike the capitalised pair above.
		/// </summary>
		public static string DisplayedAsBooleanKeyword(this bool BoolValue)
		{
			return BoolValue ? "true" : "false";
		}

		public static string DisplayedAsBooleanTF(this bool BoolValue)
		{
			return BoolValue ? "T" : "F";
		}

		public static string DisplayedAsBooleanYesNo(this bool BoolValue)
		{
			return BoolValue ? "Yes" : "No";
		}
		
		public static string DisplayedAsBooleanYN(this bool BoolValue)
		{
			return BoolValue ? "Y" : "N";
		}

		/// <summary>
		/// Digits come back as strings, e.g. true gives "1".
		/// </summary>
		public static string DisplayedAsBoolean10(this bool BoolValue)
		{
			return BoolValue ? "1" : "0";
		}

		public static string DisplayedAsBooleanOnOff(this bool BoolValue)
		{
			return BoolValue ? "On" : "Off";
		}


		#endregion
	} // EOC
} // EON
