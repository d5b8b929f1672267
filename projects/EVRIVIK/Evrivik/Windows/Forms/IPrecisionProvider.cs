namespace Evrivik.Windows.Forms
{
	/// <summary>
	/// Turns values into the text a Grid or Chart shows.
	/// </summary>
	public interface IPrecisionProvider
	{
		string ToString(byte value);
		string ToString(sbyte value);
		string ToString(short value);
		string ToString(ushort value);
		string ToString(int value);
		string ToString(uint value);
		string ToString(long value);
		string ToString(ulong value);
		string ToString(float value);
		string ToString(double value);
		/// <summary>
		/// isBinary tells whether the value is shown as a binary integer.
		/// </summary>
		string ToString(double value, ref bool isBinary);
		string ToString(decimal value);
		string ToString(bool value);
		string ToString(object value);
		string ToString(string value);
	}
}
