namespace Evrivik.Windows.Forms
{
	/// <summary>
	/// Provides default data view precision.
	/// </summary>
	public sealed class DefaultPrecision : IPrecisionProvider
	{
		/// <summary>
		/// An empty format gives each type's general format, so 2.5 prints as "2.5".
		/// </summary>
		private string _format = "";

		/// <summary>
		/// Gets or sets format.
		/// </summary>
		public string Format
		{
			get { return _format; }
			set { _format = value; }
		}

		/// <summary>
		/// Initializes a new instance.
		/// </summary>
		public DefaultPrecision()
		{

		}

		/// <summary>
		/// Initializes a new instance with precision.
		/// </summary>
		public DefaultPrecision(string format)
		{
			_format = format;
		}

		#region IPrecisionProvider Members

		/// <summary>
		/// Formats a byte value.
		/// </summary>
		public string ToString(byte value)
		{
			// This overload is public as well as the interface member, so byte formatting can be
			// called directly on the class.
			return value.ToString(_format);
		}

		/// <summary>
		/// Formats a sbyte value.
		/// </summary>
		string IPrecisionProvider.ToString(sbyte value)
		{
			return value.ToString(_format);
		}

		/// <summary>
		/// Formats a short value.
		/// </summary>
		string IPrecisionProvider.ToString(short value)
		{
			return value.ToString(_format);
		}

		/// <summary>
		/// Formats a ushort value.
		/// </summary>
		string IPrecisionProvider.ToString(ushort value)
		{
			return value.ToString(_format);
		}

		/// <summary>
		/// Formats a int value.
		/// </summary>
		string IPrecisionProvider.ToString(int value)
		{
			return value.ToString(_format);
		}

		/// <summary>
		/// Formats a uint value.
		/// </summary>
		string IPrecisionProvider.ToString(uint value)
		{
			return value.ToString(_format);
		}

		/// <summary>
		/// Formats a long value.
		/// </summary>
		string IPrecisionProvider.ToString(long value)
		{
			return value.ToString(_format);
		}

		/// <summary>
		/// Formats a ulong value.
		/// </summary>
		string IPrecisionProvider.ToString(ulong value)
		{
			return value.ToString(_format);
		}

		/// <summary>
		/// Formats a float value.
		/// </summary>
		string IPrecisionProvider.ToString(float value)
		{
			return value.ToString(_format);
		}

		/// <summary>
		/// Formats a double value.
		/// </summary>
		string IPrecisionProvider.ToString(double value)
		{
			return value.ToString(_format);
		}

		/// <summary>
		/// Formats a double value, as a whole number when it is binary.
		/// </summary>
		public string ToString(double value, ref bool isBinary)
		{
			// The flag is cleared once read, so a value is treated as binary only for this one
			// call; a caller that reuses the same variable must set it again.
			if (isBinary)
			{
				isBinary = false;
				// The cast truncates toward zero, so 3.9 gives "3" and -3.9 gives "-3", and the
				// format string is ignored.
				return ((long) value).ToString();
			}
			else
				return value.ToString(_format);
		}

		/// <summary>
		/// Formats a decimal value.
		/// </summary>
		string IPrecisionProvider.ToString(decimal value)
		{
			return value.ToString(_format);
		}

		/// <summary>
		/// Formats a boolean value.
		/// </summary>
		string IPrecisionProvider.ToString(bool value)
		{
			// Booleans and objects ignore the format string; a null object throws here.
			return value.ToString();
		}

		/// <summary>
		/// Formats a value.
		/// </summary>
		string IPrecisionProvider.ToString(object value)
		{
			return value.ToString();
		}

		/// <summary>
		/// Formats a string value.
		/// </summary>
		string IPrecisionProvider.ToString(string value)
		{
			// Strings pass through unchanged and may be null.
			return value;
		}

	#endregion
	}
}
