#region using ...
using System;
using System.Globalization;
using System.Text;
#endregion

namespace EVRIVIK.Extenders
{
	public static class StringExtender
	{
		#region Basic String Extentions

		/// <summary>
		/// Safe substring extext method
		/// </summary>
		public static string SafeSubstring(this string input, int startIndex)
		{
			// Any null input, negative start or start at or past the end gives an empty string
			// instead of an exception.
			if (input != null && 0 <= startIndex && startIndex < input.Length)
				return input.Substring(startIndex);
			else
				return "";   
			//otherwise, return empty string
		}

		public static string SafeSubstring(this string input, int startIndex, int length)
		{
			// Length is clipped to what remains, e.g. "abcdef" from 4 for 10 gives "ef"; zero or
			// negative length gives an empty string.
			if (input != null && 0 <= startIndex && startIndex < input.Length && length > 0)
				return input.Substring(startIndex, Math.Min(input.Length - startIndex, length));
			else
				return "";
		}

		public static string GetFirstCharacters(this string s, int n)
		{
			return s.SafeSubstring(0, n);
		}

		public static string GetLastCharacters(this string s, int n)
		{
			// If n exceeds the length the start goes negative and the result is empty, not the
			// whole string; s must not be null.
			return s.SafeSubstring(s.Length - n);
		}

		public static string RemoveFirstCharacters(this string s, int n)
		{
			return s.SafeSubstring(n);
		}

		public static string RemoveLastCharacters(this string s, int n)
		{
			// For "abcdef" with n = 2 this takes 4 characters, giving "abcd"; n at or above the
			// length gives an empty string.
			return s.SafeSubstring(0, s.Length - n);
		}

		public static bool IsNullOrEmpty(this string s)
		{
			return string.IsNullOrEmpty(s);
		}

		public static string MergeMultiLine(this string input)
		{
			return input.MergeMultiLine(" ");
		}

		public static string MergeMultiLine(this string input, string delimiter)
		{
			string ret = "";
			if (!string.IsNullOrEmpty(input))
			{
				// Split(null) splits on any whitespace, so runs of spaces, tabs and line breaks
				// leave empty parts that the loop drops.
				string[] parts = input.Split(null);
				for (int i = 0; i < parts.Length; i++)
				{
					if ( !string.IsNullOrEmpty(parts[i]) )
					{
						// The delimiter goes only between kept parts, never before the first.
						if (!string.IsNullOrEmpty(ret)) ret += delimiter;
						ret += parts[i];
					}
				}
			}
			return ret;
		}

		public static string LF_2_CRLF(this string input)
		{
			// Second Replace undoes the doubled \r made from existing CRLF pairs, so "a\r\nb"
			// stays "a\r\nb".
			return input.Replace("\n", "\r\n").Replace("\r\r", "\r");
		}

		public static string CRLF_2_LF(this string input)
		{
			return input.Replace("\r\n", "\n");
		}

		#endregion

		#region Other String Extentions 

		public static string ToProper(this string input)
		{
			if (string.IsNullOrEmpty(input))
				return input;
			// Lowering first makes all-capital words get title case too, since ToTitleCase keeps
			// all-capital words as they are.
			return System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(input.ToLower());
		}



		public static char[] Reverse(this char[] input)
		{
			char[] result = new char[input.Length];
			for (int i = 0; i < input.Length; i++)
			{
				// Writes into a new array; the input array is left unchanged.
				result[result.Length - i - 1] = input[i];
			}
			return result;
		}

		public static string Reverse(this string input)
		{
			return new string(input.ToCharArray().Reverse());
		}

		/// <summary>
		/// CopyFrom - copied the characters from a source string to a target string
		/// ...Range. Returns a new string instance, leaving the target string intact.
		/// This is a string version of the same functionality 
		/// provided by the StingBuidler extension CopyRange.
		/// </summary>
		/// <param name="tgt">The target string.</param>
		/// <param name="strInput">The source string. Cannot be null.</param>
		/// <param name="tgtPos">A zero-based char offset into the target string where copying starts.</param>
		/// <param name="length">Number of characters to copy.</param>
		/// <returns>A new string instance with the characters inserted.</returns>
		/// <exception cref="ArgumentOutOfRangeException">
		/// If the specified insertion index, range index, or length are outside the maximum string index or range.
		/// Requested length must be available in chars according to the index positions.
		/// </exception>
		/// <exception cref="ArgumentNullException">If the target or source string is null</exception>
		public static string CopyFrom(this string tgt, string strInput, int tgtPos)
		{
			return tgt.CopyFrom(strInput.ToCharArray(), tgtPos, strInput.Length);
		}

		public static string CopyFrom(this string tgt, string strInput, int tgtPos, int length)
		{
			return tgt.CopyFrom(strInput.ToCharArray(), tgtPos, length);
		}

		public static string CopyFrom(this string tgt, char[] chars, int tgtPos)
		{
			return tgt.CopyFrom(chars, tgtPos, chars.Length);
		}

		public static string CopyFrom(this string tgt, char[] chars, int tgtPos, int length)
		{
			return tgt.CopyFrom(chars, tgtPos, 0, length);
		}

		public static string CopyFrom(this string tgt, char[] chars, int tgtPos, int srcPos, int length)
		{
			StringBuilder sb = new StringBuilder(tgt);
			sb.CopyFrom(chars, tgtPos, srcPos, length);
			return sb.ToString();
		}

		/// <summary>
		/// CopyFrom - copied the characters from a source string to a target string
		/// ...Range. The StringBuilder reference target will be altered if 
		/// change requests are valid per the arguments. 
		/// Destroying an original string is generally malpractice.
		/// </summary>
		/// <param name="tgt">The target stringBuilder.</param>
		/// <param name="strInput">The source string. Cannot be null.</param>
		/// <param name="tgtPos">A zero-based char offset into the target stringBuilder where copying starts.</param>
		/// <param name="length">Number of characters to copy.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// If the specified insertion index, range index, or length are outside the maximum string index or range.
		/// Requested length must be available in chars according to the index positions.
		/// </exception>
		/// <exception cref="ArgumentNullException">If the target or source string is null</exception>
		public static void CopyFrom(this StringBuilder tgt, string strInput, int tgtPos)
		{
			tgt.CopyFrom(strInput.ToCharArray(), tgtPos, strInput.Length);
		}

		public static void CopyFrom(this StringBuilder tgt, string strInput, int tgtPos, int length)
		{
			tgt.CopyFrom(strInput.ToCharArray(), tgtPos, length);
		}

		public static void CopyFrom(this StringBuilder tgt, char[] chars, int tgtPos)
		{
			tgt.CopyFrom(chars, tgtPos, chars.Length);
		}

		public static void CopyFrom(this StringBuilder tgt, char[] chars, int tgtPos, int length)
		{
			tgt.CopyFrom(chars, tgtPos, 0, length);
		}

		public static void CopyFrom(this StringBuilder tgt, char[] chars, int tgtPos, int srcPos, int length)
		{
			tgt.CopyFrom(chars, tgtPos, srcPos, length, false, false);
		}

		public static void CopyFrom(this StringBuilder tgt, char[] chars, int tgtPos, int srcPos, int length, bool canTgtGrow, bool canSrcCutShort)
		{
			//Check range in string by ArgumentOut of Range exception...
			//for source if the copy stripped the src char
			if (!canSrcCutShort)
			{
				if (srcPos + length > chars.Length)
					throw new ArgumentOutOfRangeException("Requested number of characters are outside the source range");
			}
			//for the target, grow if its allowed...
			if (tgtPos + length > tgt.Length)
			{
				// Growth is allowed only when requested and within MaxCapacity; new positions are
				// filled with '\0' before copying.
				if (!canTgtGrow || tgtPos + length > tgt.MaxCapacity)
					throw new ArgumentOutOfRangeException("Requested number of characters are outside the target range");
				// When canSrcCutShort is set and the source runs out, these extra target positions
				// keep '\0'.
				tgt.Length = tgtPos + length;
			}

			for (int i = 0; i < length; i++)
			{
				//copy only if source char is inside the array range
				if (srcPos + i < chars.Length)
					tgt[i + tgtPos] = chars[i + srcPos];
			}
		}

		#endregion

	} // EOC
} // EON
