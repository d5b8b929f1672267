using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Web;
using System.Collections;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Collections.Specialized;

namespace EVRIVIK.Common {
	public class
	StringValue : ValueAssistant, IComparable, ICloneable {
		private readonly string m_Txt;
	
		public static StringValue Get(string txt) { return new StringValue(txt); }
		public static implicit operator StringValue(string txt) { return Get(txt); }


		public StringValue(object obj) {
			if (obj == null) m_Txt = null;
			else{
				// Another StringValue contributes its raw text, which may be null. Other objects
				// are turned into text once, here, through ToString().
				StringValue val = obj as StringValue;
				if( val != null)
					m_Txt = val.m_Txt;
				else{
					String str = obj as string;
					m_Txt = str ?? obj.ToString();
				}
			}
		}

		public StringValue(string txt) {
			m_Txt = txt;
		}

		protected override void Resolve(out object val, out bool isNull, out bool isBlank) {
			val = m_Txt;
			// Only a null string is null. An empty string is not null, but it is blank.
			isNull = m_Txt == null;
			isBlank = isNull || m_Txt.IsNullOrEmpty();
		}


		/// <summary>
		/// Gets the number of characters in this string.
		/// </summary>
		/// <returns>
		/// A 32-bit signed integer that indicates the number of Unicode characters in this string.
		/// </returns>
		public int Length { get { return TextValue.Length; } }

		/// <summary>
		/// Gets the character at the specified index.
		/// </summary>
		/// <returns>
		/// The Unicode character at position <paramref name="index" /> in this instance.
		/// </returns>
		/// <param name="index">A position in this string. </param>
		/// <exception cref="T:System.IndexOutOfRangeException"><paramref name="index" /> is greater than or equal to the length of this instance.<paramref name="index" /> is negative.</exception>
		public char this[int index] { get { return TextValue[index]; } }

		//
		// Summary:
		//     Compares this instance with a specified System.Object.
		//
		// Parameters:
		//   value:
		//     An System.Object or null.
		//
		// Returns:
		//     An signed number indicating the relative values of this instance and the value
		//     parameter.Return Value Description Less than zero This instance precedes value
		//     in the sort order. Zero This instance occurs in the same position in the sort
		//     order as value. Greater than zero This instance follows value in the sort order.
		//
		// Exceptions:
		//   System.ArgumentException:
		//     value is not a System.String.
		public int CompareTo(object value) { return TextValue.CompareTo(value); }

		
		//
		// Summary:
		//     Compares this instance with a specified System.String object and indicates whether
		//     this instance precedes, follows, or appears in the same position in the sort
		//     order as the specified System.String.
		//
		// Parameters:
		//   strB:
		//     A string to compare to this instance.
		//
		// Returns:
		//     A 32-bit signed integer that indicates whether this instance precedes, follows,
		//     or appears in the same position in the sort order as the strB parameter. Value
		//     Condition Less than zero This instance precedes strB. Zero This instance has
		//     the same position in the sort order as strB. Greater than zero This instance
		//     follows strB. -or- strB is null.
		public int CompareTo(string strB) { return TextValue.CompareTo(strB); }
		//
		// Summary:
		//     Returns a value indicating whether a specified string occurs within this string.
		//
		// Parameters:
		//   value:
		//     The string to seek.
		//
		// Returns:
		//     true if the value parameter occurs within this string, or if value is the empty
		//     string (""); otherwise, false.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		public bool Contains(string value) {	return TextValue.Contains(value); }

		//
		// Summary:
		//     Copies the characters in a specified substring in this instance to a specified
		//     location in a character array.
		//
		// Parameters:
		//   sourceIndex:
		//     The starting position of a substring in this instance.
		//
		//   destination:
		//     An array of Unicode characters to which characters in this instance are copied.
		//
		//   destinationIndex:
		//     The starting index in the destination array.
		//
		//   count:
		//     The number of characters in this instance to copy to destination.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     destination is null.
		//
		//   System.ArgumentOutOfRangeException:
		//     sourceIndex, destinationIndex, or count is negative.-or- sourceIndex does not
		//     identify a position in the current instance.-or- destinationIndex does not identify
		//     a valid index in the destination array.-or- count is greater than the length
		//     of the substring from startIndex to the end of this instance.-or- count is greater
		//     than the length of the subarray from destinationIndex to the end of the destination
		//     array.
		public void CopyTo(int sourceIndex, char[] destination, int destinationIndex, int count) {
			TextValue.CopyTo(sourceIndex, destination, destinationIndex, count);
		}

		//
		// Summary:
		//     Determines whether the end of this string instance matches the specified string.
		//
		// Parameters:
		//   value:
		//     The string to compare to the substring at the end of this instance.
		//
		// Returns:
		//     true if value matches the end of this string snippet; otherwise, false.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		public bool EndsWith(string value) { return TextValue.EndsWith(value); }

		//
		// Summary:
		//     Determines whether the end of this snippet matches the specified string when
		//     compared using the specified comparison option.
		//
		// Parameters:
		//   value:
		//     The string to compare to the substring at the end of this instance.
		//
		//   comparisonType:
		//     One of the enumeration values that determines how this instance and value are
		//     compared.
		//
		// Returns:
		//     true if this instance ends with value; otherwise, false.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		//
		//   System.ArgumentException:
		//     comparisonType is not a System.StringComparison value.
		public bool EndsWith(string value, StringComparison comparisonType) { return TextValue.EndsWith(value, comparisonType); }

		//
		// Summary:
		//     Determines whether the end of this string instance matches the specified string
		//     when compared using the specified culture.
		//
		// Parameters:
		//   value:
		//     The string to compare to the substring at the end of this instance.
		//
		//   ignoreCase:
		//     true to ignore case during the comparison; otherwise, false.
		//
		//   culture:
		//     Cultural information that determines how this instance and value are compared.
		//     If culture is null, the current culture is used.
		//
		// Returns:
		//     true if value matches the end of this instance; otherwise, false.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		public bool EndsWith(string value, bool ignoreCase, System.Globalization.CultureInfo culture) {
			return TextValue.EndsWith(value, ignoreCase, culture);
		}

		//
		// Summary:
		//     Indicates whether the specified System.Object is the same as this instance.
		//
		// Parameters:
		//   obj:
		//     An System.Object to compare with this instance.
		//
		// Returns:
		//     true if obj is a System.String or StringValue and its value is the same as this instance; otherwise,
		//     false. If obj is null, the method returns false.
		public override bool Equals(object obj) {
			StringValue sv = obj as StringValue;
			if (sv != null) return ReferenceEquals(this, sv) || (m_Txt != null && m_Txt == sv.m_Txt);
			return TextValue.Equals(obj);
		}

		//
		// Summary:
		//     Indicates whether the specified System.String object has the same value as
		//     this instance.
		//
		// Parameters:
		//   value:
		//     An System.String object to compare with this instance.
		//
		// Returns:
		//     true if the value parameter has the same value as this instance; otherwise,
		//     false. If value is null, the method returns false.
		public bool Equals(string value) { return TextValue.Equals(value); }

		//
		// Summary:
		//     Determines whether this string and a specified System.String have the same
		//     value. A parameter specifies the culture, case, and sort rules used in the
		//     comparison.
		//
		// Parameters:
		//   value:
		//     The string to compare to this instance.
		//
		//   comparisonType:
		//     One of the enumeration values that specifies the rules to use in the comparison.
		//
		// Returns:
		//     true if the value of the value parameter is the same as this string; otherwise,
		//     false.
		//
		// Exceptions:
		//   System.ArgumentException:
		//     comparisonType is not a System.StringComparison value.
		public bool Equals(string value, StringComparison comparisonType) { return TextValue.Equals(value, comparisonType); }

		//
		// Summary:
		//     Returns the hash code for this string using the ordinal comparison type.
		//
		// Returns:
		//     A 32-bit signed integer hash code.
		public override int GetHashCode() { return m_Txt != null ? m_Txt.GetHashCode() : base.GetHashCode(); }

		//
		// Summary:
		//     Reports the zero-based index of the first occurrence of the specified Unicode
		//     character in this string.
		//
		// Parameters:
		//   value:
		//     A Unicode character to seek.
		//
		// Returns:
		//     The zero-based index position of value from the start of the string if that
		//     character is found, or -1 if it is not.
		public int IndexOf(char value) { return TextValue.IndexOf(value); }

		//
		// Summary:
		//     Reports the zero-based index of the first occurrence of the specified string
		//     in this instance.
		//
		// Parameters:
		//   value:
		//     The string to seek.
		//
		// Returns:
		//     The zero-based starting index of value if that string is found, or -1 if it
		//     is not. If value is System.String.Empty, the return value is 0.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		public int IndexOf(string value) { return TextValue.IndexOf(value); }

		//
		// Summary:
		//     Returns the zero-based index of the first occurrence of the specified Unicode
		//     character in this string. The search starts at a specified character position.
		//
		// Parameters:
		//   value:
		//     A Unicode character to seek.
		//
		//   startIndex:
		//     The search starting position.
		//
		// Returns:
		//     The zero-based index position of value from the start of the string if that
		//     character is found, or -1 if it is not.
		//
		// Exceptions:
		//   System.ArgumentOutOfRangeException:
		//     startIndex is negative.-or- startIndex is greater than the length of this string.
		public int IndexOf(char value, int startIndex) { return TextValue.IndexOf(value, startIndex); }

		//
		// Summary:
		//     Reports the zero-based index of the first occurrence of the specified string
		//     in this instance. The search starts at a specified character position.
		//
		// Parameters:
		//   value:
		//     The string to seek.
		//
		//   startIndex:
		//     The search starting position.
		//
		// Returns:
		//     The zero-based starting index of value if that string is found, or -1 if it
		//     is not. If value is System.String.Empty, the return value is startIndex.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		//
		//   System.ArgumentOutOfRangeException:
		//     startIndex is negative.-or- startIndex is greater than the length of this instance.
		public int IndexOf(string value, int startIndex) { return TextValue.IndexOf(value, startIndex); }

		//
		// Summary:
		//     Reports the zero-based index of the first occurrence of the specified string
		//     in the current System.String object. A parameter specifies the type of search
		//     to use for the specified string.
		//
		// Parameters:
		//   value:
		//     The string to seek.
		//
		//   comparisonType:
		//     One of the enumeration values that specifies the rules for the search.
		//
		// Returns:
		//     The zero-based index position of value if that string is found, or -1 if it
		//     is not. If value is System.String.Empty, the return value is 0.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		//
		//   System.ArgumentException:
		//     comparisonType is not a System.StringComparison value.
		public int IndexOf(string value, StringComparison comparisonType) { return TextValue.IndexOf(value, comparisonType); }

		//
		// Summary:
		//     Reports the zero-based index of the first occurrence of the specified Unicode
		//     character within this instance. The search starts at a specified character
		//     position and examines a specified number of character positions.
		//
		// Parameters:
		//   value:
		//     A Unicode character to seek.
		//
		//   startIndex:
		//     The search starting position.
		//
		//   count:
		//     The number of character positions to examine.
		//
		// Returns:
		//     The zero-based index position of value from the start of the string if that
		//     character is found, or -1 if it is not.
		//
		// Exceptions:
		//   System.ArgumentOutOfRangeException:
		//     startIndex is negative.-or- startIndex is greater than the length of this string.-or-
		//     count is negative.-or- startIndex + count is greater than the length of this
		//     string.
		public int IndexOf(char value, int startIndex, int count) { return TextValue.IndexOf(value, startIndex, count); }

		//
		// Summary:
		//     Reports the zero-based index of the first occurrence of the specified string
		//     in this instance. The search starts at a specified character position and examines
		//     a specified number of character positions.
		//
		// Parameters:
		//   value:
		//     The string to seek.
		//
		//   startIndex:
		//     The search starting position.
		//
		//   count:
		//     The number of character positions to examine.
		//
		// Returns:
		//     The zero-based starting index of value if that string is found, or -1 if it
		//     is not. If value is System.String.Empty, the return value is startIndex.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		//
		//   System.ArgumentOutOfRangeException:
		//     startIndex is negative.-or- startIndex is greater than the length of this instance.-or-
		//     count is negative.-or- startIndex + count is greater than the length of this
		//     instance.
		public int IndexOf(string value, int startIndex, int count) { return TextValue.IndexOf(value, startIndex, count); }


		//
		// Summary:
		//     Reports the zero-based index of the first occurrence of the specified string
		//     in this instance. The search starts at a specified character position and uses
		//     a specified comparison type.
		//
		// Parameters:
		//   value:
		//     The string to seek.
		//
		//   startIndex:
		//     The search starting position.
		//
		//   comparisonType:
		//     One of the enumeration values that specifies the rules for the search.
		//
		// Returns:
		//     The zero-based starting index of value if that string is found, or -1 if it
		//     is not. If value is System.String.Empty, the return value is startIndex.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		//
		//   System.ArgumentOutOfRangeException:
		//     startIndex is negative.-or- startIndex is greater than the length of this instance.
		//
		//   System.ArgumentException:
		//     comparisonType is not a System.StringComparison value.
		public int IndexOf(string value, int startIndex, StringComparison comparisonType) { return TextValue.IndexOf(value, startIndex, comparisonType); }

		//
		// Summary:
		//     Reports the zero-based index of the first occurrence of the specified string
		//     in the current System.String object. A parameter specifies the type of search
		//     to use for the specified string.
		//
		// Parameters:
		//   value:
		//     The string to seek.
		//
		//   startIndex:
		//     The search starting position.
		//
		//   count:
		//     The number of character positions to examine.
		//
		//   comparisonType:
		//     One of the enumeration values that specifies the rules for the search.
		//
		// Returns:
		//     The zero-based index position of value if that string is found, or -1 if it
		//     is not found or if current instance equals System.String.Empty. If value is
		//     System.String.Empty, the return value is startIndex.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		//
		//   System.ArgumentOutOfRangeException:
		//     startIndex is negative.-or- startIndex is greater than the length of this instance.-or-
		//     count is negative.-or- startIndex + count is greater than the length of the
		//     current instance.
		//
		//   System.ArgumentException:
		//     comparisonType is not a System.StringComparison value.
		public int IndexOf(string value, int startIndex, int count, StringComparison comparisonType) {
			return TextValue.IndexOf(value, startIndex, count, comparisonType);
		}

		//
		// Summary:
		//     Reports the zero-based index of the first occurrence in this instance of any
		//     character in a specified array of Unicode characters.
		//
		// Parameters:
		//   anyOf:
		//     A Unicode character array containing one or more characters to seek.
		//
		// Returns:
		//     The zero-based index position of the first occurrence in this instance where
		//     any character in anyOf was found; -1 if no character in anyOf was found.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     anyOf is null.
		public int IndexOfAny(char[] anyOf) { return TextValue.IndexOfAny(anyOf); }

		//
		// Summary:
		//     Reports the zero-based index of the first occurrence in this instance of any
		//     character in a specified array of Unicode characters. The search starts at
		//     a specified character position.
		//
		// Parameters:
		//   anyOf:
		//     A Unicode character array containing one or more characters to seek.
		//
		//   startIndex:
		//     The search starting position.
		//
		// Returns:
		//     The zero-based index position of the first occurrence in this instance where
		//     any character in anyOf was found; -1 if no character in anyOf was found.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     anyOf is null.
		//
		//   System.ArgumentOutOfRangeException:
		//     startIndex is negative.-or- startIndex is greater than the length of this instance.
		public int IndexOfAny(char[] anyOf, int startIndex) { return TextValue.IndexOfAny(anyOf, startIndex); }

		//
		// Summary:
		//     Reports the zero-based index of the first occurrence in this instance of any
		//     character in a specified array of Unicode characters. The search starts at
		//     a specified character position and examines a specified number of character
		//     positions.
		//
		// Parameters:
		//   anyOf:
		//     A Unicode character array containing one or more characters to seek.
		//
		//   startIndex:
		//     The search starting position.
		//
		//   count:
		//     The number of character positions to examine.
		//
		// Returns:
		//     The zero-based index position of the first occurrence in this instance where
		//     any character in anyOf was found; -1 if no character in anyOf was found.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     anyOf is null.
		//
		//   System.ArgumentOutOfRangeException:
		//     startIndex is negative.-or- startIndex is greater than the length of this instance.-or-
		//     count is negative.-or- startIndex + count is greater than the length of this
		//     instance.
		public int IndexOfAny(char[] anyOf, int startIndex, int count) { return TextValue.IndexOfAny(anyOf, startIndex, count); }

		//
		// Summary:
		//     Returns a new string in which a specified string is inserted at a specified
		//     index position in this instance.
		//
		// Parameters:
		//   startIndex:
		//     The index position of the insertion.
		//
		//   value:
		//     The string to insert.
		//
		// Returns:
		//     A new string that is equivalent to this instance, but with value inserted at
		//     position startIndex.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		//
		//   System.ArgumentOutOfRangeException:
		//     startIndex is negative.-or- startIndex is greater than the length of this instance.
		public string Insert(int startIndex, string value) { return TextValue.Insert(startIndex, value); }

		//
		// Summary:
		//     Indicates whether this string is in Unicode normalization form C.
		//
		// Returns:
		//     true if this string is in normalization form C; otherwise, false.
		public bool IsNormalized() { return TextValue.IsNormalized(); }


		//
		// Summary:
		//     Indicates whether this string is in the specified Unicode normalization form.
		//
		// Parameters:
		//   normalizationForm:
		//     A Unicode normalization form.
		//
		// Returns:
		//     true if this string is in the normalization form specified by the normalizationForm
		//     parameter; otherwise, false.
		public bool IsNormalized(System.Text.NormalizationForm normalizationForm) { return TextValue.IsNormalized(normalizationForm); }

		//
		// Summary:
		//     Reports the zero-based index position of the last occurrence of a specified
		//     Unicode character within this instance.
		//
		// Parameters:
		//   value:
		//     The Unicode character to seek.
		//
		// Returns:
		//     The zero-based index position of value if that character is found, or -1 if
		//     it is not.
		public int LastIndexOf(char value) { return TextValue.LastIndexOf(value); }

		//
		// Summary:
		//     Reports the zero-based index position of the last occurrence of a specified
		//     string within this instance.
		//
		// Parameters:
		//   value:
		//     The string to seek.
		//
		// Returns:
		//     The zero-based starting index position of value if that string is found, or
		//     -1 if it is not. If value is System.String.Empty, the return value is the last
		//     index position in this instance.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		public int LastIndexOf(string value) { return TextValue.LastIndexOf(value); }

		//
		// Summary:
		//     Reports the zero-based index position of the last occurrence of the specified
		//     Unicode character within this instance. The search starts at a specified character
		//     position and proceeds backward toward the beginning of the string.
		//
		// Parameters:
		//   value:
		//     The Unicode character to seek.
		//
		//   startIndex:
		//     The starting position of the search
		//
		// Returns:
		//     The zero-based index position of value if that character is found, or -1 if
		//     it is not.
		//
		// Exceptions:
		//   System.ArgumentOutOfRangeException:
		//     The current instance does not equal System.String.Empty, and startIndex is negative.-or-
		//     startIndex is greater than or equal to the length of this instance.
		public int LastIndexOf(char value, int startIndex) { return TextValue.LastIndexOf(value, startIndex); }


		//
		// Summary:
		//     Reports the zero-based index position of the last occurrence of the specified
		//     string within this instance. The search starts at a specified character position
		//     and proceeds backward toward the beginning of the string.
		//
		// Parameters:
		//   value:
		//     The string to seek.
		//
		//   startIndex:
		//     The search starting position.
		//
		// Returns:
		//     The zero-based starting index position of value if that string is found, or
		//     -1 if it is not. If value is System.String.Empty, the return value is the smaller
		//     of startIndex or the last index position in this instance.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		//
		//   System.ArgumentOutOfRangeException:
		//     The current instance does not equal System.String.Empty, and startIndex is
		//     negative.-or- startIndex is greater than the length of this instance.
		public int LastIndexOf(string value, int startIndex) { return TextValue.LastIndexOf(value, startIndex); }


		//
		// Summary:
		//     Reports the zero-based index of the last occurrence of the specified string
		//     in the current System.String object. A parameter specifies the type of search
		//     to use for the specified string.
		//
		// Parameters:
		//   value:
		//     The string to seek.
		//
		//   comparisonType:
		//     One of the enumeration values that specifies the rules for the search.
		//
		// Returns:
		//     The zero-based index position of value from the start of the current instance
		//     if that string is found, or -1 if it is not. If value is System.String.Empty,
		//     the return value is the last index position in this instance.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		//
		//   System.ArgumentException:
		//     comparisonType is not a System.StringComparison value.
		public int LastIndexOf(string value, StringComparison comparisonType) { return TextValue.LastIndexOf(value, comparisonType); }

		//
		// Summary:
		//     Reports the zero-based index position of the last occurrence of the specified
		//     Unicode character within this instance. The search starts at a specified character
		//     position and proceeds backward for a specified number of character positions.
		//
		// Parameters:
		//   value:
		//     The Unicode character to seek.
		//
		//   startIndex:
		//     The starting position of the search.
		//
		//   count:
		//     The number of character positions to examine.
		//
		// Returns:
		//     The zero-based index position of value if that character is found, or -1 if
		//     it is not.
		public int LastIndexOf(char value, int startIndex, int count) { return TextValue.LastIndexOf(value, startIndex, count); }

		//
		// Summary:
		//     Reports the zero-based index position of the last occurrence of the specified
		//     string within this instance. The search starts at a specified character position
		//     and proceeds backward for a specified number of character positions.
		//
		// Parameters:
		//   value:
		//     The string to seek.
		//
		//   startIndex:
		//     The search starting position.
		//
		//   count:
		//     The number of character positions to examine.
		//
		// Returns:
		//     The zero-based starting index position of value if that string is found, or
		//     -1 if it is not.
		public int LastIndexOf(string value, int startIndex, int count) { return TextValue.LastIndexOf(value, startIndex, count); }

		//
		// Summary:
		//     Reports the zero-based index of the last occurrence of the specified string
		//     within this instance. The search starts at a specified character position and
		//     uses a specified comparison type.
		//
		// Parameters:
		//   value:
		//     The string to seek.
		//
		//   startIndex:
		//     The search starting position.
		//
		//   comparisonType:
		//     One of the enumeration values that specifies the rules for the search.
		//
		// Returns:
		//     The zero-based starting index position of value if that string is found, or
		//     -1 if it is not.
		public int LastIndexOf(string value, int startIndex, StringComparison comparisonType) {
			return TextValue.LastIndexOf(value, startIndex, comparisonType);
		}

		//
		// Summary:
		//     Reports the zero-based index of the last occurrence of the specified string
		//     within this instance. The search starts at a specified character position,
		//     examines a specified number of character positions and uses a specified
		//     comparison type.
		//
		// Parameters:
		//   value:
		//     The string to seek.
		//
		//   startIndex:
		//     The search starting position.
		//
		//   count:
		//     The number of character positions to examine.
		//
		//   comparisonType:
		//     One of the enumeration values that specifies the rules for the search.
		//
		// Returns:
		//     The zero-based starting index position of value if that string is found, or
		//     -1 if it is not.
		public int LastIndexOf(string value, int startIndex, int count, StringComparison comparisonType) {
			return TextValue.LastIndexOf(value, startIndex, count, comparisonType);
		}

		//
		// Summary:
		//     Reports the zero-based index position of the last occurrence in this instance
		//     of one or more characters specified in a Unicode array.
		//
		// Parameters:
		//   anyOf:
		//     A Unicode character array containing one or more characters to seek.
		//
		// Returns:
		//     The index position of the last occurrence in this instance where any character
		//     in anyOf was found; -1 if no character in anyOf was found or if the current
		//     instance equals System.String.Empty.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     anyOf is null.
		public int LastIndexOfAny(char[] anyOf) { return TextValue.LastIndexOfAny(anyOf); }

		//
		// Summary:
		//     Reports the zero-based index position of the last occurrence in this instance
		//     of one or more characters specified in a Unicode array. The search starts at
		//     a specified character position and proceeds backward toward the beginning of
		//     the string.
		//
		// Parameters:
		//   anyOf:
		//     A Unicode character array containing one or more characters to seek.
		//
		//   startIndex:
		//     The search starting position.
		//
		// Returns:
		//     The zero-based index position of the last occurrence in this instance where
		//     any character in anyOf was found; -1 if no character in anyOf was found or if
		//     the current instance equals System.String.Empty.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     anyOf is null.
		//
		//   System.ArgumentOutOfRangeException:
		//     The length of this instance is greater than 0, and startIndex is negative.-or-
		//     startIndex is greater than or equal to the length of the current instance.
		public int LastIndexOfAny(char[] anyOf, int startIndex) { return TextValue.LastIndexOfAny(anyOf, startIndex); }

		//
		// Summary:
		//     Reports the zero-based index position of the last occurrence in this instance
		//     of one or more characters specified in a Unicode array. The search starts at
		//     a specified character position and proceeds backward toward the beginning of
		//     the string for a specified number of character positions.
		//
		// Parameters:
		//   anyOf:
		//     A Unicode character array containing one or more characters to seek.
		//
		//   startIndex:
		//     The search starting position.
		//
		//   count:
		//     The number of character positions to examine.
		//
		// Returns:
		//     The zero-based index position of the last occurrence in this instance where
		//     any character in anyOf was found; -1 if no character in anyOf was found or if
		//     the current instance equals System.String.Empty.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     anyOf is null.
		//
		//   System.ArgumentOutOfRangeException:
		//     The length of this instance is greater than 0, and startIndex is negative.-or-
		//     startIndex is greater than or equal to the length of the current instance.-or-
		//     The length of this instance is greater than 0, and count is negative.-or- The
		//     length of this instance is greater than 0, and startIndex - count + 1 specifies
		//     an index that is less than zero.
		public int LastIndexOfAny(char[] anyOf, int startIndex, int count) { return TextValue.LastIndexOfAny(anyOf, startIndex, count); }

		//
		// Summary:
		//     Returns a new string whose textual value is the same as this string, but whose
		//     binary representation is in Unicode normalization form C.
		//
		// Returns:
		//     A new, normalized string whose textual value is the same as this string,
		//     but whose binary representation is in normalization form C.
		public StringValue Normalize() { return (StringValue)TextValue.Normalize(); }


		//
		// Summary:
		//     Returns a new string whose textual value is the same as this string, but whose
		//     binary representation is in the specified Unicode normalization form.
		//
		// Parameters:
		//   normalizationForm:
		//     A Unicode normalization form.
		//
		// Returns:
		//     A new string whose textual value is the same as this string, but whose
		//     binary representation is in normalization form specified by the normalizationForm
		//     parameter.
		public StringValue Normalize(System.Text.NormalizationForm normalizationForm) { return (StringValue)TextValue.Normalize(normalizationForm); }

		//
		// Summary:
		//     Concatenates characters to the beginning of this string so that the end result
		//     is right-aligned and the length is equal to that specified by the given total
		//     width.
		//
		// Parameters:
		//   totalWidth:
		//     The total length of the returned string.
		//
		// Returns:
		//     The modified string with enough characters concatenated at the beginning of
		//     the string to ensure that it is totalWidth characters in length. Or, if totalWidth
		//     is the same or less than the original string's length, just the original string
		//     is returned.
		//
		// Exceptions:
		//   System.ArgumentOutOfRangeException:
		//     totalWidth is less than 0 or greater than 1,073,741,823.
		public StringValue PadLeft(int totalWidth) { return (StringValue)TextValue.PadLeft(totalWidth); }

		//
		// Summary:
		//     Concatenates the specified Unicode character to the beginning of the original
		//     string so that the end result is right-aligned and has the specified total
		//     length.
		//
		// Parameters:
		//   totalWidth:
		//     The total length of the returned string.
		//
		//   paddingChar:
		//     A Unicode padding character.
		//
		// Returns:
		//     The modified string with enough characters concatenated to the beginning of
		//     the string to ensure that it is totalWidth characters in length. Or, if totalWidth
		//     is the same or less than the original string's length, just the original string
		//     is returned.
		//
		// Exceptions:
		//   System.ArgumentOutOfRangeException:
		//     totalWidth is either less than 0 or greater than 1,073,741,823.
		public StringValue PadLeft(int totalWidth, char paddingChar) { return (StringValue)TextValue.PadLeft(totalWidth, paddingChar); }

		//
		// Summary:
		//     Concatenates the given total number of space characters to the end of the original
		//     string so that the end result is left-aligned and has a specified total length.
		//
		// Parameters:
		//   totalWidth:
		//     The total length of the returned string.
		//
		// Returns:
		//     The modified string with enough characters concatenated at the end of the string
		//     to ensure that it is totalWidth characters in length. Or, if totalWidth is less
		//     than the original string's length, just the original string is returned.
		//
		// Exceptions:
		//   System.ArgumentOutOfRangeException:
		//     totalWidth is less than 0 or greater than 1,073,741,823.
		public StringValue PadRight(int totalWidth) { return (StringValue)TextValue.PadRight(totalWidth); }


		//
		// Summary:
		//     Concatenates the specified Unicode character to the end of the original string
		//     so that the end result is left-aligned and has the specified total length.
		//
		// Parameters:
		//   totalWidth:
		//     The total length of the returned string.
		//
		//   paddingChar:
		//     A Unicode padding character.
		//
		// Returns:
		//     The modified string with the paddingChar character repeatedly concatenated
		//     at the end of the current instance until the total number of characters specified
		//     by totalWidth is reached. Or, if totalWidth is the same or less than the original
		//     string's length, just the original string is returned.
		//
		// Exceptions:
		//   System.ArgumentOutOfRangeException:
		//     totalWidth is less than 0 or greater than 1,073,741,823.
		public StringValue PadRight(int totalWidth, char paddingChar) { return (StringValue)TextValue.PadRight(totalWidth, paddingChar); }

		//
		// Summary:
		//     Deletes all the characters in this snippet beginning at a specified position
		//     and continuing through the last position.
		//
		// Parameters:
		//   startIndex:
		//     The zero-based position to begin deleting characters.
		//
		// Returns:
		//     A new string that is equivalent to this instance except for the removed characters.
		//
		// Exceptions:
		//   System.ArgumentOutOfRangeException:
		//     startIndex is less than zero.-or- startIndex is equal to or greater than the
		//     length of this string.
		public StringValue Remove(int startIndex) { return (StringValue)TextValue.Remove(startIndex); }


		//
		// Summary:
		//     Deletes the specified number of characters from this string beginning at a
		//     specified position.
		//
		// Parameters:
		//   startIndex:
		//     The zero-based position to begin deleting characters.
		//
		//   count:
		//     The number of characters to delete.
		//
		// Returns:
		//     A new string that is equivalent to this instance except for the removed characters.
		//
		// Exceptions:
		//   System.ArgumentOutOfRangeException:
		//     startIndex is less than zero.-or- startIndex is equal to or greater than the
		//     length of this string.-or- count is less than zero.-or- startIndex plus count
		//     is greater than the length of this string.
		public StringValue Remove(int startIndex, int count) { return (StringValue)TextValue.Remove(startIndex, count); }

		//
		// Summary:
		//     Returns a new string in which all occurrences of a specified Unicode character
		//     in this instance are replaced with another specified Unicode character.
		//
		// Parameters:
		//   oldChar:
		//     The Unicode character to be replaced.
		//
		//   newChar:
		//     The Unicode character to replace all occurrences of oldChar.
		//
		// Returns:
		//     A string that is equivalent to this instance except that all instances of oldChar
		//     are replaced with newChar. If oldChar is not found in the current instance,
		//     the method returns the current instance unchanged.
		public StringValue Replace(char oldChar, char newChar) { return (StringValue)TextValue.Replace(oldChar, newChar); }

		//
		// Summary:
		//     Returns a new string in which all occurrences of a specified string in the
		//     current instance are replaced with another specified string.
		//
		// Parameters:
		//   oldValue:
		//     The string to be replaced.
		//
		//   newValue:
		//     The string to replace all occurrences of oldValue.
		//
		// Returns:
		//     A string that is equivalent to the current string except that all instances
		//     of oldValue are replaced with newValue. If oldValue is not found in the current
		//     instance, the method returns the current instance unchanged.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     oldValue is null.
		public StringValue Replace(string oldValue, string newValue) { return (StringValue)TextValue.Replace(oldValue, newValue); }

		//
		// Summary:
		//     Returns a string array that contains the substrings in this instance that are
		//     delimited by elements of a specified System.Char array.
		//
		// Parameters:
		//   separator:
		//     An array of Unicode characters that delimit the substrings in this instance,
		//     an empty array that contains no delimiters, or null.
		//
		// Returns:
		//     An array whose elements contain the substrings in this instance that are delimited
		//     by one or more characters in separator. For more information, see the Remarks
		//     section.
		public string[] Split(params char[] separator) { return TextValue.Split(separator); }

		//
		// Summary:
		//     Returns a string array that contains the substrings in this string that are
		//     delimited by elements of a specified Unicode character array. A parameter specifies
		//     the maximum number of substrings to return.
		//
		// Parameters:
		//   separator:
		//     An array of Unicode characters that delimit the substrings in this instance,
		//     an empty array that contains no delimiters, or null.
		//
		//   count:
		//     The maximum number of substrings to return.
		//
		// Returns:
		//     An array whose elements contain the substrings in this instance that are delimited
		//     by one or more characters in separator. For more information, see the Remarks
		//     section.
		//
		// Exceptions:
		//   System.ArgumentOutOfRangeException:
		//     count is negative.
		public string[] Split(char[] separator, int count) { return TextValue.Split(separator, count); }


		//
		// Summary:
		//     Returns a string array that contains the substrings in this instance that are
		//     delimited by elements of a specified Unicode character array. A parameter specifies
		//     whether to return empty array elements.
		//
		// Parameters:
		//   separator:
		//     An array of Unicode characters that delimit the substrings in this instance,
		//     an empty array that contains no delimiters, or null.
		//
		//   options:
		//     System.StringSplitOptions.RemoveEmptyEntries to omit empty array elements from
		//     the array returned; or System.StringSplitOptions.None to include empty array
		//     elements in the array returned.
		//
		// Returns:
		//     An array whose elements contain the substrings in this instance that are delimited
		//     by one or more characters in separator. For more information, see the Remarks
		//     section.
		//
		// Exceptions:
		//   System.ArgumentException:
		//     options is not one of the System.StringSplitOptions values.
		public string[] Split(char[] separator, StringSplitOptions options) { return TextValue.Split(separator, options); }

		//
		// Summary:
		//     Returns a string array that contains the substrings in this instance that are
		//     delimited by elements of a specified string array. A parameter specifies whether
		//     to return empty array elements.
		//
		// Parameters:
		//   separator:
		//     A string array that delimits the substrings in this string, an empty array that
		//     contains no delimiters, or null.
		//
		//   options:
		//     System.StringSplitOptions.RemoveEmptyEntries to omit empty array elements from
		//     the array returned; or System.StringSplitOptions.None to include empty array
		//     elements in the array returned.
		//
		// Returns:
		//     An array whose elements contain the substrings in this string that are delimited
		//     by one or more strings in separator. For more information, see the Remarks
		//     section.
		//
		// Exceptions:
		//   System.ArgumentException:
		//     options is not a System.StringSplitOptions value.
		public string[] Split(string[] separator, StringSplitOptions options) { return TextValue.Split(separator, options); }
		//
		// Summary:
		//     Returns a string array that contains the substrings in this instance that are
		//     delimited by elements of a specified Unicode character array. Parameters specify
		//     the maximum number of substrings to return and whether to return empty array
		//     elements.
		//
		// Parameters:
		//   separator:
		//     A Unicode character array that delimits the substrings in this instance, an
		//     empty array that contains no delimiters, or null.
		//
		//   count:
		//     The maximum number of substrings to return.
		//
		//   options:
		//     System.StringSplitOptions.RemoveEmptyEntries to omit empty array elements from
		//     the array returned; or System.StringSplitOptions.None to include empty array
		//     elements in the array returned.
		//
		// Returns:
		//     An array whose elements contain the substrings in this instance that are delimited
		//     by one or more characters in separator. For more information, see the Remarks
		//     section.
		//
		// Exceptions:
		//   System.ArgumentException:
		//     options is not a System.StringSplitOptions value.
		//
		//   System.ArgumentOutOfRangeException:
		//     count is negative.
		public string[] Split(char[] separator, int count, StringSplitOptions options) { return TextValue.Split(separator, count, options); }

		//
		// Summary:
		//     Returns a string array that contains the substrings in this string that are
		//     delimited by elements of a specified string array. Parameters specify the maximum
		//     number of substrings to return and whether to return empty array elements.
		//
		// Parameters:
		//   separator:
		//     A string array that delimits the substrings in this string, an empty array that
		//     contains no delimiters, or null.
		//
		//   count:
		//     The maximum number of substrings to return.
		//
		//   options:
		//     System.StringSplitOptions.RemoveEmptyEntries to omit empty array elements from
		//     the array returned; or System.StringSplitOptions.None to include empty array
		//     elements in the array returned.
		//
		// Returns:
		//     An array whose elements contain the substrings in this string that are delimited
		//     by one or more strings in separator. For more information, see the Remarks
		//     section.
		//
		// Exceptions:
		//   System.ArgumentException:
		//     options is not a System.StringSplitOptions value.
		//
		//   System.ArgumentOutOfRangeException:
		//     count is negative.
		public string[] Split(string[] separator, int count, StringSplitOptions options) { return TextValue.Split(separator, count, options); }


		//
		// Summary:
		//     Determines whether the beginning of this string instance matches the specified
		//     string.
		//
		// Parameters:
		//   value:
		//     The string to compare.
		//
		// Returns:
		//     true if value matches the beginning of this string; otherwise, false.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		public bool StartsWith(string value) { return TextValue.StartsWith(value); }

		//
		// Summary:
		//     Determines whether the beginning of this string instance matches the specified
		//     string when compared using the specified comparison option.
		//
		// Parameters:
		//   value:
		//     The string to compare.
		//
		//   comparisonType:
		//     One of the enumeration values that specifies the rules for the comparison.
		//
		// Returns:
		//     true if the value parameter matches the beginning of this string; otherwise,
		//     false.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		//
		//   System.ArgumentException:
		//     comparisonType is not a System.StringComparison value.
		public bool StartsWith(string value, StringComparison comparisonType) { return TextValue.StartsWith(value, comparisonType); }
		//
		// Summary:
		//     Determines whether the beginning of this string instance matches the specified
		//     string when compared using the specified culture.
		//
		// Parameters:
		//   value:
		//     The string to compare.
		//
		//   ignoreCase:
		//     true to ignore case during the comparison; otherwise, false.
		//
		//   culture:
		//     Cultural information that determines how this instance and value are compared.
		//     If culture is null, the current culture is used.
		//
		// Returns:
		//     true if value matches the beginning of this string; otherwise, false.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		public bool StartsWith(string value, bool ignoreCase, System.Globalization.CultureInfo culture) {
			return TextValue.StartsWith(value, ignoreCase, culture);
		}

		//
		// Summary:
		//     Retrieves a substring from this instance. The substring starts at a specified
		//     character position and has a specified length.
		//
		// Parameters:
		//   startIndex:
		//     The zero-based starting character position of a substring in this instance.
		//
		// Returns:
		//     A string that is equivalent to the substring of length length that begins at
		//     startIndex in this instance, or System.String.Empty if startIndex is equal
		//     to the length of this instance and length is zero.
		//
		// Exceptions:
		//   System.ArgumentOutOfRangeException:
		//     startIndex plus length indicates a position not within this instance.-or- startIndex
		//     or length is less than zero. -or- length is greater than the length of this
		//     string.
		public StringValue Substring(int startIndex) { return (StringValue)TextValue.Substring(startIndex); }

		//
		// Summary:
		//     Retrieves a substring from this instance. The substring starts at a specified
		//     character position and has a specified length.
		//
		// Parameters:
		//   startIndex:
		//     The zero-based starting character position of a substring in this instance.
		//
		//   length:
		//     The number of characters in the substring.
		//
		// Returns:
		//     A string that is equivalent to the substring of length length that begins at
		//     startIndex in this instance, or System.String.Empty if startIndex is equal
		//     to the length of this instance and length is zero.
		//
		// Exceptions:
		//   System.ArgumentOutOfRangeException:
		//     startIndex plus length indicates a position not within this instance.-or- startIndex
		//     or length is less than zero.
		public StringValue Substring(int startIndex, int length) { return (StringValue)TextValue.Substring(startIndex, length); }

		//
		// Summary:
		//     Copies the characters in this instance to a Unicode character array.
		//
		// Returns:
		//     A Unicode character array whose elements are the individual characters of this
		//     instance. If this instance is an empty string, the returned array is empty
		//     and has a zero length.
		public char[] ToCharArray() { return TextValue.ToCharArray(); }

		//
		// Summary:
		//     Copies the characters in a specified substring in this instance to a Unicode
		//     character array.
		//
		// Parameters:
		//   startIndex:
		//     The starting position of a substring in this instance.
		//
		//   length:
		//     The length of the substring in this instance.
		//
		// Returns:
		//     A Unicode character array whose elements are the length number of characters
		//     in this instance starting from character position startIndex.
		//
		// Exceptions:
		//   System.ArgumentOutOfRangeException:
		//     startIndex plus length is greater than the number of characters in this instance.-or-
		//     startIndex or length is less than zero.
		public char[] ToCharArray(int startIndex, int length) { return TextValue.ToCharArray(startIndex, length); }

		//
		// Summary:
		//     Returns a copy of this string converted to lowercase.
		//
		// Returns:
		//     The lowercase equivalent of the current string.
		public StringValue ToLower() { return (StringValue)TextValue.ToLower(); }

		//
		// Summary:
		//     Returns a copy of this string converted to lowercase, using the casing rules
		//     of the specified culture.
		//
		// Parameters:
		//   culture:
		//     Cultural information that determines how the current string is converted to
		//     lowercase.
		//
		// Returns:
		//     The lowercase equivalent of the current string, modified according to culture.
		public StringValue ToLower(System.Globalization.CultureInfo culture) {
			return (StringValue)base.TextValue.ToLower(culture);
		}


		//
		// Summary:
		//     Returns a copy of this string converted to lowercase using the casing rules
		//     of the invariant culture.
		//
		// Returns:
		//     A new string in lowercase.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		public StringValue ToLowerInvariant() { return (StringValue)TextValue.ToLowerInvariant(); }

		//
		// Summary:
		//     Returns a copy of this string converted to uppercase.
		//
		// Returns:
		//     The uppercase equivalent of the current string.
		public StringValue ToUpper() { return (StringValue)TextValue.ToUpper(); }


		//
		// Summary:
		//     Returns a copy of this string converted to uppercase, using the casing rules
		//     of the specified culture.
		//
		// Parameters:
		//   culture:
		//     Cultural information that determines how the current string is converted to
		//     uppercase.
		//
		// Returns:
		//     The uppercase equivalent of the current string, modified according to culture.
		public StringValue ToUpper(System.Globalization.CultureInfo culture) { return (StringValue)TextValue.ToUpper(culture); }

		//
		// Summary:
		//     Returns a copy of this string converted to uppercase using the casing rules
		//     of the invariant culture.
		//
		// Returns:
		//     A new string in uppercase.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     value is null.
		public StringValue ToUpperInvariant() { return (StringValue)TextValue.ToUpperInvariant(); }

		//
		// Summary:
		//     Removes all leading and trailing white-space characters from the current string.
		//
		// Returns:
		//     The string that remains after all white-space characters are removed from the
		//     start and end of the current string. If no characters can be trimmed from the
		//     current instance, the method returns the current instance unchanged.
		public StringValue Trim() { return (StringValue)TextValue.Trim(); }


		//
		// Summary:
		//     Removes all occurrences of a set of specified characters from the beginning
		//     and end of the current string.
		//
		// Parameters:
		//   trimChars:
		//     A Unicode character array containing the characters to remove.
		//
		// Returns:
		//     The string that remains after all occurrences of the characters in the trimChars
		//     parameter are removed from the start and end of the current string. If trimChars
		//     is null or an empty array, white-space characters are removed instead. If no
		//     characters can be trimmed from the current instance, the method returns the
		//     current instance unchanged.
		public StringValue Trim(params char[] trimChars) { return (StringValue)TextValue.Trim(trimChars); }

		//
		// Summary:
		//     Removes all occurrences of a set of specified characters from the end of the
		//     current string.
		//
		// Parameters:
		//   trimChars:
		//     A Unicode character array containing the characters to remove.
		//
		// Returns:
		//     The string that remains after all occurrences of the characters in the trimChars
		//     parameter are removed from the end of the current string. If trimChars is null
		//     or an empty array, white-space characters are removed instead. If no characters
		//     can be trimmed from the current instance, the method returns the current instance
		//     unchanged.
		public StringValue TrimEnd(params char[] trimChars) { return (StringValue)TextValue.TrimEnd(trimChars); }

		//
		// Summary:
		//     Removes all occurrences of a set of specified characters from the beginning
		//     of the current string.
		//
		// Parameters:
		//   trimChars:
		//     A Unicode character array containing the characters to remove.
		//
		// Returns:
		//     The string that remains after all occurrences of characters in the trimChars
		//     parameter are removed from the start of the current string. If trimChars is
		//     null or an empty array, white-space characters are removed instead. If no characters
		//     can be trimmed from the current instance, the method returns the current instance
		//     unchanged.
		public StringValue TrimStart(params char[] trimChars) { return (StringValue)TextValue.TrimStart(trimChars); }

		//
		// Summary:
		//     Retrieves a substring from this instance. The substring starts at a specified
		//     character position and has a specified length. If the specified length exceeds
		//     the length of the string the length of the string is used.
		//
		// Parameters:
		//   startIndex:
		//     The zero-based starting character position of a substring in this instance.
		//
		//   length:
		//     The number of characters in the substring.
		//
		// Returns:
		//     A string that is equivalent to the substring of length length that begins at
		//     startIndex in this instance, or System.String.Empty if startIndex is equal
		//     to the length of this instance and length is zero.
		public StringValue SafeSubstring(int startIndex) { return (StringValue)base.TextValue.SafeSubstring(startIndex); }

		public StringValue SafeSubstring(int startIndex, int length) { return (StringValue)base.TextValue.SafeSubstring(startIndex, length); }

		/// <summary>
		/// Reports the base IsBlank, so it is true for both a null and an empty wrapped string.
		/// </summary>
		public bool IsNullOrEmpty() { return IsBlank; }

		/// <summary>
		/// With no delimiter given, lines are merged with a single space.
		/// </summary>
		public StringValue MergeMultiLine() { return (StringValue)base.TextValue.MergeMultiLine(" "); }

		public StringValue MergeMultiLine(string delimiter) { return (StringValue)base.TextValue.MergeMultiLine(delimiter); }

		/// <summary>
		/// Delegates to string.CompareTo(object), which accepts only string or null. Another
		/// StringValue is compared by its text.
		/// </summary>
		int IComparable.CompareTo(object obj) {
			StringValue sv = obj as StringValue;
			if (sv != null) return TextValue.CompareTo(sv.TextValue);
			return TextValue.CompareTo(obj);
		}

		/// <summary>
		/// The clone holds the same string instance, which is immutable, so the two objects never
		/// affect each other.
		/// </summary>
		object ICloneable.Clone() { return new StringValue(m_Txt); }
		public StringValue Clone() { return new StringValue(m_Txt); }
	}


	public class
	ObjectValue : ValueAssistant, ICloneable  {
		private readonly object m_obj;

		public static ObjectValue Get(object obj) { return new ObjectValue(obj); }

		public static implicit operator ObjectValue(char value) { return Get(value); }
		public static implicit operator ObjectValue(int value) { return Get(value); }
		public static implicit operator ObjectValue(long value) { return Get(value); }
		public static implicit operator ObjectValue(double value) { return Get(value); }
		public static implicit operator ObjectValue(decimal value) { return Get(value); }
		public static implicit operator ObjectValue(bool value) { return Get(value); }
		public static implicit operator ObjectValue(string value) { return Get(value); }
		public static implicit operator ObjectValue(DateTime value) { return Get(value); }
		public static implicit operator ObjectValue(TimeSpan value) { return Get(value); }


		public ObjectValue(object obj){
			ObjectValue objOV = obj as ObjectValue;
			// An ObjectValue passed in is unwrapped, so wrappers never nest and resolution always
			// sees the raw object.
			m_obj = objOV != null ? objOV.m_obj : obj;
		}

		/// <summary>
		/// Shares the wrapped object reference; nothing is copied.
		/// </summary>
		public ObjectValue(ObjectValue val) { m_obj = val.m_obj; }

		/// <summary>
		/// Static so the same null and blank rules can be applied to any raw object without
		/// wrapping it. The 'new' modifier hides the base member of the same name.
		/// </summary>
		public static new  void Resolve(object obj, out object val, out bool isNull, out bool isBlank) {
			// DBNull is folded into null so that values read from a database report missing
			// exactly like a C# null.
			if (obj == DBNull.Value) 
				obj = null;

			val = obj;
			isNull = obj == null;
			if( !isNull ){
				if(val is DateTime){
					DateTime d = (DateTime)val;
					if( IsNullValue(d) ){
						isNull = true;
					}
				}
				if( val is Guid ){
					if( ((Guid)val).Equals(Guid.Empty) ){
						isNull = true;
					}
				}
				if( val is char ){
					// This assignment replaces whatever isNull held, so a char is null exactly
					// when it is '\0'.
					isNull = (char)val == '\0';
				}
				// A seekable stream is read in full and stands in for the value as its bytes, so
				// the byte array check that follows applies to it. A non-seekable stream is
				// rejected with an ArgumentException.
				if( val is Stream){
					var s = val as Stream;
					if(!s.CanSeek){
						val = null;
						isNull = true;
						isBlank = true;
						throw new ArgumentException("ValueAssistant cannot support non-seekable streams");
					}else{
						val = EVRIVIK.IO.BinaryIO.ReadStream(s);
					}
				}
				// An empty byte array is treated as null rather than as a present but empty value.
				if( val is byte[] ){
					var arr = val as byte[];
					if( arr.IsNullOrEmpty() ){
						val = null;
						isNull = true;
					}else{
						val = arr;
					}
				}
			}
			// Blank is judged on the original object's text, not on the resolved value. Anything
			// already flagged null counts as blank, so an empty byte array, Guid.Empty, a '\0'
			// char and a null-date value are all blank.
			isBlank = isNull || obj.ToString().IsNullOrEmpty();
		}


		protected override void Resolve(out object val, out bool isNull, out bool isBlank) {
			Resolve(m_obj, out val, out isNull, out isBlank);
		}
		#region ICloneable Members
		object ICloneable.Clone() { return new ObjectValue(m_obj); }
		public new ObjectValue Clone() { return new ObjectValue(m_obj); }
		#endregion
	}


	public class
	CharValue : ValueAssistant {
		/// <summary>
		/// Unlike the numeric wrappers, a char has a null state: '\0' means missing.
		/// </summary>
		private readonly char m_Char;

		public CharValue(char ch) { m_Char = ch; }

		public static CharValue Get(char val) { return new CharValue(val); }
		public static implicit operator CharValue(char ch) { return Get(ch); }

		protected override void Resolve(out object val, out bool isNull, out bool isBlank) {
			val = m_Char;
			isNull = m_Char == '\0';
			isBlank = isNull;
		}
	}


	public class
	BoolValue : ValueAssistant {
		private readonly bool m_Bool;

		public BoolValue(bool b) { m_Bool = b; }

		public static BoolValue Get(bool val) { return new BoolValue(val); }

		public static implicit operator BoolValue(bool b) { return Get(b); }

		/// <summary>
		/// A bool is never null or blank, so false is still a present value.
		/// </summary>
		protected override void Resolve(out object val, out bool isNull, out bool isBlank) {
			val = m_Bool;
			isNull = false;
			isBlank = false;
		}
	}

	public class
	DateTimeValue : ValueAssistant {
		public const string XMLDateFormat = @"yyyy-MM-ddTHH:mm:ss";
		public const string DateTimeFormat = "MM/dd/yyyy HH:mm:ss";
		public const string DateFormat = "MM/dd/yyyy";

		public const string ISODateTimeFormat = @"yyyy-MM-ddTHH:mm:sszz";
		public const string FormattedTimeFormat = "{2:00}:{4:00}:{7:00}.{9:000}";
		internal static readonly DateTime _UNIXTimeZero = new DateTime(1970, 1, 1);
		internal static readonly DateTime _MySqlMinDate = new DateTime(1000, 1, 1);
		internal static readonly DateTime _SQLServerMinDate = new DateTime(1753, 1, 1);

		/// <summary>
		/// The earliest date is pinned to the SQL Server minimum rather than DateTime.MinValue, so
		/// it can be stored in such a database.
		/// </summary>
		public static readonly DateTime InfinitePast = _SQLServerMinDate;
		/// <summary>
		/// The time of day is dropped, so the latest date is the last day at midnight.
		/// </summary>
		public static readonly DateTime InfiniteFuture = DateTime.MaxValue.Date;

		private readonly DateTime m_Date;

		public DateTimeValue(DateTime date){ m_Date = date; }

		public static DateTimeValue Get(DateTime val) { return new DateTimeValue(val); }

		public static implicit operator DateTimeValue(DateTime date) { return Get(date); }
		public static implicit operator DateTimeValue(string date) { return Get((DateTime)date.AssistedStringValue()); }

		protected override void Resolve(out object val, out bool isNull, out bool isBlank) {
			val = m_Date;
			isNull = IsNullValue(m_Date);
			isBlank = isNull;
		}
	}

	public class
	IntValue : ValueAssistant {
		private readonly int m_Int;

		public IntValue(int value) { m_Int = value; }

		public static IntValue Get(int val) { return new IntValue(val); }

		public static implicit operator IntValue(int value) { return Get(value); }
		public static implicit operator IntValue(uint value) { return Get((int)value); }

		/// <summary>
		/// Zero is a real value here; numeric wrappers never report null or blank.
		/// </summary>
		protected override void Resolve(out object val, out bool isNull, out bool isBlank) {
			val = m_Int;
			isNull = false;
			isBlank = false;
		}
	}

	public class
	LongValue : ValueAssistant {
		private readonly long m_Long;
	
	
		public LongValue(long value) { m_Long = value; }
	
		public static LongValue Get(long val) { return new LongValue(val); }
	
		public static implicit operator LongValue(long value) { return Get(value); }
		public static implicit operator LongValue(ulong value) { return Get((long)value); }
	
		protected override void Resolve(out object val, out bool isNull, out bool isBlank) {
			val = m_Long;
			isNull = false;
			isBlank = false;
		}
	}

	public class
	FloatValue : ValueAssistant {
		private readonly float m_Float;
	
		public FloatValue(float value) { m_Float = value; }
	
		public static FloatValue Get(float val) { return new FloatValue(val); }
		public static implicit operator FloatValue(float value) { return Get(value); }
	
		protected override void Resolve(out object val, out bool isNull, out bool isBlank) {
			val = m_Float;
			isNull = false;
			isBlank = false;
		}
	}

	public class
	DoubleValue : ValueAssistant {
		private readonly double m_Double;
	
		public DoubleValue(double value) { m_Double = value; }
	
		public static DoubleValue Get(double val) { return new DoubleValue(val); }

		public static implicit operator DoubleValue(double value) { return Get(value); }
	
		protected override void Resolve(out object val, out bool isNull, out bool isBlank) {
			val = m_Double;
			isNull = false;
			isBlank = false;
		}
	}

	public class
	DecimalValue : ValueAssistant {
		private readonly decimal m_Decimal;
	
		public DecimalValue(decimal value) { m_Decimal = value; }
	
		public static DecimalValue Get(decimal val) { return new DecimalValue(val); }

		public static implicit operator DecimalValue(decimal value) { return Get(value); }
	
		protected override void Resolve(out object val, out bool isNull, out bool isBlank) {
			val = m_Decimal;
			isNull = false;
			isBlank = false;
		}
	}

	public class
	GuidValue : ValueAssistant {
		private Guid m_G;
	
		public GuidValue(Guid g) { m_G = g; }

		public static GuidValue Get(Guid val) { return new GuidValue(val); }
		public static GuidValue Get(string guid) { return new GuidValue((Guid)guid.AssistedStringValue()); }
	
		public static implicit operator GuidValue(Guid g) { return Get(g); }
	
		/// <summary>
		/// Guid.Empty counts as a missing identifier, matching the rule in ObjectValue.Resolve.
		/// </summary>
		protected override void Resolve(out object val, out bool isNull, out bool isBlank) {
			val = m_G;
			isNull = m_G.Equals(Guid.Empty);
			isBlank = isNull;
		}
	}

	public class
	NameValueCollectionAssistant : ValueCollectionAssistant {
		public class KeyValue {
			public string Key { get; internal set; }
			public StringValue Value { get; internal set; }
		}
		public static string s_defaultElementSeparators = "&;";
		public static string s_defaultValueSeparators = "=";
		private const string constListElementSeparators = ",";

		public NameValueCollectionAssistant() { Collection = new NameValueCollection(); }
		public NameValueCollectionAssistant(NameValueCollection collection) { Collection = collection ?? new NameValueCollection(); }
		
        public NameValueCollectionAssistant(string strCollection)
			: this(strCollection, s_defaultElementSeparators, s_defaultValueSeparators) { }
        /// <summary>
        /// Each element is split on the value separators and only the first two pieces are used.
        /// For example "x=1" stores key "x" with value "1", and "y" with no separator is stored
        /// under the empty key.
        /// </summary>
        public NameValueCollectionAssistant(string strCollection, string strElementSeparators, string strValueSeparators){
			Collection = new NameValueCollection();
			if( !strCollection.IsNullOrEmpty() ){
				var k = strCollection.Split(strElementSeparators);
				foreach (var kv in k) {
					// Empty elements, such as those produced by doubled separators, are skipped.
					if (kv.IsNullOrEmpty()) continue;
					var kva = kv.Split(strValueSeparators.ToCharArray(), System.StringSplitOptions.None);
					if (kva.Length == 1) {
						// Add rather than the indexer, so a repeated key keeps every value.
						// Reading such a key by indexer then returns them joined with commas.
						Collection.Add("", kva[0]);
					} else {
						Collection.Add(kva[0], kva[1]);
					}
				}
			}
		}

		public NameValueCollectionAssistant(Dictionary<string, string> collection){
			Collection = new NameValueCollection();
			// The indexer overwrites, but dictionary keys are unique, so each key ends up with
			// exactly one value.
			if( collection != null )
				foreach(var kv in collection) 
					Collection[kv.Key] = kv.Value;
		}
		public NameValueCollectionAssistant(Dictionary<string, List<string>> collection){
			Collection = new NameValueCollection();
			if( collection != null )
				foreach(var kv in collection)
					foreach(var val in kv.Value){
						// Every list entry is added under the same key, so a key with an empty
						// list never appears in the collection.
						Collection.Add(kv.Key, val);
					}
		}
		
		public StringValue this[string key]{
			get{
				var r = base[key];
				// Callers always get a StringValue; a missing source becomes a wrapped null, never
				// a NullValue.
				if( r is NullValue ) return new StringValue((string) null);
				return (StringValue) r;
			}
		}
		public NameValueCollection Collection { get; private set; }

		public NameValueCollectionAssistant Clone(){
			var col = new NameValueCollection();
			// The indexer returns all values of a key comma-joined, so a key with values "a" and
			// "b" becomes one value "a,b" in the copy.
			foreach(string k in Collection.Keys) 
				col[k] = Collection[k];
			return new NameValueCollectionAssistant(col);
		}

		/// <summary>
		/// Adds the other collection's keys to this one and returns this one. A key already here
		/// keeps its value unless overrideExisting.
		/// </summary>
		public NameValueCollectionAssistant Merge(NameValueCollectionAssistant other, bool overrideExisting){
			foreach(string k in other.Collection.AllKeys)
				if (overrideExisting || Collection[k] == null)
					Collection[k] = other.Collection[k];
			ResetCache();
			return this;
		}

		/// <summary>
		/// Joins with the first default element separator, which is '&amp;' for the default
		/// "&amp;;".
		/// </summary>
		public string CollectionAsText { get { return BuildText(s_defaultElementSeparators[0].ToString()); } }
		public List<KeyValue> CollectionAsList { get {
			var ret = new List<KeyValue>();
			if (Collection != null){
				foreach (string k in Collection.Keys){
					// NameValueCollection allows a null key; such entries are left out of every
					// view built here.
					if (k == null) { continue; }
					ret.Add(new KeyValue {
						Key = k,
						Value = Collection[k]
					});
				}
			}
			return ret;
		} }
		public Dictionary<string, List<string>> AsMultiValueDictionary { get{
			var ret = new Dictionary<string, List<string>>();
			if (Collection != null) {
				foreach(string k in Collection.AllKeys){
					if (k == null) { continue; }
					string[] rawValues = Collection.GetValues(k);
					// Keeps each value separately; GetValues can return null, which becomes an
					// empty list.
					ret[k] = new List<string>(rawValues ?? new string[0]);
				}
			}
			return ret;
		} }
		public Dictionary<string, List<string>> AsMultiValueDictionaryFullSplit { get{
			var ret = new Dictionary<string, List<string>>();
			if (Collection != null) {
				foreach(string k in Collection.AllKeys){
					if (k == null) { continue; }
					// The indexer joins multiple values with commas, and they are split again on
					// commas. Values "a" and "b" give ["a","b"]; a single value "a,b" gives the
					// same result.
					String value = Collection[k];
					ret[k] = value != null
						? new List<string>(value.Split(constListElementSeparators))
						: new List<string>();
				}
			}
			return ret;
		} }

		public Dictionary<string, string> AsDictionary{ get{
			var ret = new Dictionary<string, string>();
			if (Collection != null) {
				foreach(string k in Collection.AllKeys){
					if (k == null) { continue; }
					// Multiple values arrive here already comma-joined into one string.
					string value = Collection[k];
					ret[k] = value;
				}
			}
			return ret;
		} }
		
        public static implicit operator NameValueCollectionAssistant(NameValueCollection collection) { return new NameValueCollectionAssistant(collection); }
        public static implicit operator NameValueCollection(NameValueCollectionAssistant ca) { return ca.Collection; }

		/// <summary>
		/// For each alias, the exact spelling is tried first. Without case sensitivity, the
		/// lower-case and then the upper-case form follow. The first non-blank hit wins.
		/// </summary>
		public StringValue GetByAliases(string[] aliases, bool bCaseSensitive){
			var s = new List<string>();
			foreach(var k in aliases){
				s.Add(k);
				if( !bCaseSensitive ){
					s.Add(k.ToLower());
					s.Add(k.ToUpper());
				}
			}

			var res = new StringValue("");
			foreach (var kv in s){
				res = this[kv];
				if( !res.IsBlank )
					break;
			}

			// If nothing matches, this is the last blank lookup, or "" when no aliases were given;
			// it is never a NullValue.
			return res;
		}

		protected override ValueAssistant Resolve(object key) {
			if (Collection == null) return new NullValue();
			// A null key maps to the empty key, which is where elements without a value separator
			// were stored by the string constructor.
			return new StringValue(Collection[key == null ? "" : key.ToString()]);
		}

		public string BuildText(string strElementSeparator) {
			return BuildText(strElementSeparator, s_defaultValueSeparators[0].ToString());
		}
		public string BuildText(string strElementSeparator, string strValueSeparator){
			var s = "";
			if (Collection != null) {
				foreach (string k in Collection.Keys) {
					if (k == null) { continue; }
					var e = k + strValueSeparator + Collection[k];
					// The separator goes only between entries. Keys with several values are
					// written once, with their values comma-joined.
					if( s.Length > 0 ) s += strElementSeparator;
					s += e;
				}
			}
			return s;
		}
	}

	public class DictionaryAssistant<TKey, TValue> : ValueCollectionAssistant{
		public DictionaryAssistant() { Collection = new Dictionary<TKey, TValue>(); }

		public DictionaryAssistant(IDictionary<TKey, TValue> col) {
			// The dictionary passed in is kept by reference, so later changes to it are seen by
			// lookups.
			Collection = col;
		}

		public IDictionary<TKey, TValue> Collection {get;private set;}
		
		public new ValueAssistant this[TKey key] {
			get { return base[key]; }
		}

		
		public static implicit operator DictionaryAssistant<TKey, TValue>(Dictionary<TKey, TValue> collection){
			return new DictionaryAssistant<TKey, TValue>(collection);
		}
		/// <summary>
		/// Builds a new Dictionary, so changes to the result do not reach the wrapped collection.
		/// </summary>
		public static implicit operator Dictionary<TKey, TValue>(DictionaryAssistant<TKey, TValue> collection) {
			var d = new Dictionary<TKey, TValue>();
			d.Merge(collection.Collection, true, true, false, true);
			return d;
		}

		protected override ValueAssistant Resolve(object key) {
			if( Collection == null ) return new NullValue();
			// A missing key yields NullValue instead of KeyNotFoundException. A key of the wrong
			// type still fails the cast with InvalidCastException.
			if( !Collection.ContainsKey((TKey)key) ) return new NullValue();
			return Collection[(TKey) key].AssistedObjectValue();
		}
	}

	public class TokensCollectionAssistant : ValueCollectionAssistant {
		private Containers.ListDictionary<string, int> m_Fields;
		private List<string> m_Values;

		public TokensCollectionAssistant() { }
		public TokensCollectionAssistant(List<string> values){
			SetValues(values);
		}
		public TokensCollectionAssistant(ICollection<string> fields, List<string> values){
			SetValues(values);
			InitFields(fields);
		}
		public TokensCollectionAssistant(Containers.ListDictionary<string, int> fields, List<string> values){
			SetValues(values);
			m_Fields = fields;
		}

		public static Containers.ListDictionary<string, int> PrepareFields(ICollection<string> fields){
			var ret = new Containers.ListDictionary<string, int>();
			int i = 0;
			foreach(var f in fields) {
				// On a duplicate name the first position is kept, but the counter still advances
				// so later names stay aligned with their value columns. For example
				// ["a","b","a","c"] maps a→0, b→1, c→3.
				if( !ret.ContainsKey(f) ) ret.Add(f, i);
				i++;
			}
			return ret;
		}
		public void InitFields(ICollection<string> fields){
			m_Fields = PrepareFields(fields); 
		}

		public void SetValues( List<string> values ) { m_Values = values; ResetCache(); }

		public List<string> Fields{ get {
			if (m_Fields == null) return null;
			var k = m_Fields.KeysAsAdded;
			// When the keys are already a List, that same list is returned, so changes to it reach
			// the field map.
			if (k is List<string>) return (List<string>) k;
			var ret = new List<string>(); ret.AddRange(k);
			return ret;
		} }
		public List<string> Values { get { return m_Values; } }

		private Dictionary<string, object> _PropertyToKey() {
			// Field positions are boxed into an object-valued dictionary, which is the shape
			// FillStruct and FillObject take.
			var d = m_Fields.ToDictionary();
			var ret = new Dictionary<string, object>();
			foreach(var kv in d) ret[kv.Key] = kv.Value;
			return ret;
		}

		public void FillStruct( object obj ) { 
			// Filling by name needs field positions; a collection built from values only cannot
			// fill.
			if (m_Fields == null) throw new InvalidOperationException("Token Collection does not have fields defined");
			FillStruct(obj, _PropertyToKey()); 
		}
		public void FillObject( object obj ) { 
			if (m_Fields == null) throw new InvalidOperationException("Token Collection does not have fields defined");
			FillObject(obj, _PropertyToKey()); 
		}

		protected override ValueAssistant Resolve(object key) {
			if( key == null ) return new NullValue();
			if( m_Values == null || m_Values.Count == 0 ) return new NullValue();
			int n = -1;
			// An int key is a position in the values. A string key is looked up as a field name.
			// Any other key type leaves n at -1 and yields NullValue.
			if (key is int) n = (int) key;
			else if (key is string) {
				if (m_Fields == null) return new NullValue();
				if (!m_Fields.TryGetValue((string)key, out n)) return new NullValue();
			}
			if( n < 0 ) return new NullValue();
			// Positions beyond the last value give NullValue, so a short row reads its missing
			// trailing fields as null.
			if( n >= m_Values.Count ) return new NullValue();
			return (ValueAssistant)m_Values[n];
		}
	}


    public class XmlNodeAssistant : ValueCollectionAssistant {
		protected XmlNode m_Node;
		protected XmlNamespaceManager m_NS;

		/// <summary>
		/// Without a namespace manager, XPath expressions cannot use prefixes.
		/// </summary>
		public XmlNodeAssistant(XmlNode node, XmlNamespaceManager ns = null){ m_Node = node; m_NS = ns; }
        public StringValue this[string xpath] {
            get {
                var r = base[xpath];
				// Like the name/value indexer, a missing node comes back as a wrapped null string,
				// never as NullValue.
				if (r is NullValue) return new StringValue((String) null);
                return (StringValue) r;
            }
        }

		public XmlNode Node { get { return m_Node; } }

		public static implicit operator XmlNodeAssistant(XmlNode node){
			return new XmlNodeAssistant(node);
		}

		protected override ValueAssistant Resolve(object key) {
			if( m_Node == null ) return new NullValue();
			// Only the first matching node is used; later matches are ignored.
			var xn = m_Node.SelectSingleNode(key.ToString(), m_NS);
			if (xn == null) return new NullValue();
			// An element that exists but has no text yields "", which is blank but not null. That
			// tells it apart from a missing node.
			return new StringValue(xn.InnerText);
		}
	}
}
