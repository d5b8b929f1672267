/*
 * Keeps only characters with codes from 32 to 0xFFFD, in order, dropping all others.
 */
using System.Text;

namespace DaltaLio.Engine.Logging
{
	class Utils
	{
		public static string FilterInvalidXMLChars(string input)
		{
			StringBuilder builder = new StringBuilder();
			foreach (char c in input.ToCharArray())
			{
				int ic = (int) c;
				if (ic >= 32 && ic <= 0xFFFD)
				{
					// Valid. Just add.
					builder.Append(c);
					continue;
				}
			}
			return builder.ToString();
		}
	}
}
