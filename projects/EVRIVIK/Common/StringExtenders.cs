/*
 * Extension helpers for strings, StringBuilder, char arrays, enumerables and types, with no shared
 * state. Many of the substring-style helpers (Left, Right, Mid, and the Get/Remove pairs) route
 * through SafeSubstring, which returns the input or "" for out-of-range arguments rather than
 * throwing. The string CopyFrom overloads wrap the text in a StringBuilder and end in one
 * range-checked StringBuilder overload. Join, SafeJoin and the non-JSON branch of JoinToJSON build
 * their output through AppendDelimited. ToHuman passes its input to a recursive splitter, which
 * hands each piece to a character-class tokenizer; that tokenizer shares a HumanTokenState struct
 * by ref with AddSubgroup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;

namespace EVRIVIK.Common {

// **********
// local helper functions and definitions
// ********
public static class StringExtenders {
	/// <summary>
	/// Percent-encodes the text with Uri.EscapeDataString, so characters such as spaces and '&amp;'
	/// become escapes suitable for a URL component.
	/// </summary>
	public static string UrlEncodeData(this string message) { return Uri.EscapeDataString(message); }

	/// <summary>
	/// A null object yields an empty string instead of throwing; any other value uses its own
	/// ToString.
	/// </summary>
	public static string 	ToSafeString(this object obj) { return obj == null ? "" : obj.ToString(); }
	public static string 	ToStringIfNull(this string str) {return str ?? ""; } // same as str.ToSafeString()
    /// <summary>
    /// Returns null, not a string, whenever the value equals default(T). For example, 0 as an int
    /// or false as a bool gives null, while 5 gives "5" formatted with the invariant culture.
    /// </summary>
    public static string ToInvariantString<T>(this T obj)
    {
        return (object.Equals(obj, default(T)) ? null : Convert.ToString(obj, System.Globalization.CultureInfo.InvariantCulture));
    }
    
	public static string	SubstringAfter(this string input, string search) { return SubstringAfter(input, search, StringComparison.CurrentCulture); }
	/// <summary>
	/// Returns the text after the first match. For example, "key=value" with "=" gives "value". A
	/// null or empty input or search, or no match, gives "".
	/// </summary>
	public static string	SubstringAfter(this string input, string search, StringComparison comp) {
		if (!String.IsNullOrEmpty(input) && !String.IsNullOrEmpty(search)) {
			int index = input.IndexOf(search, comp);
			if (index >= 0) 
				return input.Substring(index + search.Length);
		} 
		return "";
	}

	public static string		SubstringBefore(this string input, string search) { return SubstringBefore(input, search, StringComparison.CurrentCulture); }
	/// <summary>
	/// Returns the text before the first match, for example "key" from "key=value". Because the
	/// test is index &gt; 0, a match at position 0 yields "", the same result as no match.
	/// </summary>
	public static string		SubstringBefore(this string input, string search, StringComparison comp) {
		if (!String.IsNullOrEmpty(input) && !String.IsNullOrEmpty(search)) {
			int index = input.IndexOf(search, comp);
			if (index > 0)
				return input.Substring(0, index);
		} 
		return "";
	}

	/// <summary>
	/// A null input is returned as null, and a negative start returns the whole input. A start at
	/// or beyond the end returns "".
	/// </summary>
	public static string	SafeSubstring(this string input, int startIndex) {
		if (input.IsNullOrEmpty()) return input;
		if (startIndex < 0) return input;
		if (startIndex >= input.Length) return "";
		return input.Substring(startIndex);
	}

	/// <summary>
	/// The length is clamped to what remains after the start. For example, "abcdef" with start 4
	/// and length 10 gives "ef". A negative start or length returns the input unchanged.
	/// </summary>
	public static string	SafeSubstring(this string input, int startIndex, int length) {
		if (input.IsNullOrEmpty()) return input;
		if (startIndex < 0 || length < 0) return input;
		if (startIndex >= input.Length) return "";
		return input.Substring(startIndex, Math.Min(input.Length - startIndex, length));
	}

	public static string	SafeTrim(this string s) { return (s == null) ? "" : s.Trim();  }
	public static string	SafeTrimStart(this string s) { return (s == null) ? "" : s.TrimStart(null);  }
	public static string	SafeTrimEnd(this string s) { return (s == null) ? "" : s.TrimEnd(null);  }

	/// <summary>
	/// Both delegate to SafeSubstring, so a too-large n is tolerated. For example, "abc".Right(5)
	/// computes start -2 and returns the whole "abc".
	/// </summary>
	public static string	Left(this string s, int n)  { return s.GetFirstCharacters(n); }
	public static string	Right(this string s, int n)  { return s.GetLastCharacters(n); }
	/// <summary>
	/// Both positions are inclusive, so the length is end - start + 1. For example, "abcdef".Mid(1,
	/// 3) takes 3 characters from index 1 and returns "bcd".
	/// </summary>
	public static string	Mid(this string s, int nStartPos, int nEndPos) { return s.SafeSubstring(nStartPos, nEndPos - nStartPos + 1); }

	/// <summary>
	/// Null sorts before any non-null string, and two nulls compare equal. Non-null strings use the
	/// culture-sensitive String.CompareTo.
	/// </summary>
	public static int		SafeCompare(this string left, string right) { 
	   if (left == null && right != null) return -1;
	   if (left != null && right == null) return 1;
	   if (left == null) return 0;
	   return left.CompareTo(right);
	}

	/// <summary>
	/// A null or empty input gives an empty list. Because empty entries are kept, blank lines
	/// survive, and a trailing line break adds a final "" entry.
	/// </summary>
	public static List<string> ReadLines(this string s) {
	   List<string> list = new List<string>();
	   if ( s.IsNotEmpty() ) {
		   string[] lines = s.Split(new string[] {"\r\n", "\n"}, StringSplitOptions.None); // enclosed and neediest delimeter first to avoid line feeds without carrage return
		   list.AddRange(lines);
	   }
	   return list;
	}
	
	/// <summary>
	/// Returns the text up to the first LF or CRLF, or the whole string when it has no line break.
	/// </summary>
	public static string	FirstLine(this string s) {
	   if ( s.IsNullOrEmpty() ) return "";
	   var lines = s.Split(new string[] {"\r\n", "\n"}, StringSplitOptions.None); // enclosed and neediest delimeter first to avoid line feeds without carrage return
	   return (lines != null && lines.Length > 0) ? lines[0] : "";
	}

	public static string	GetFirstCharacters(this string s, int n) { return s.SafeSubstring(0, n); }
	public static string	GetLastCharacters(this string s, int n) { return s.SafeSubstring(s.Length - n); }
	public static string	RemoveFirstCharacters(this string s, int n) { return s.SafeSubstring(n); }
	/// <summary>
	/// When n exceeds the length, the computed length is negative and SafeSubstring returns the
	/// input unchanged.
	/// </summary>
	public static string	RemoveLastCharacters(this string s, int n) { return s.SafeSubstring(0, s.Length - n); }

	public static bool		IsNotEmpty(this string s) { return !IsNullOrEmpty(s); }
	public static bool		IsNullOrEmpty(this string s) { return string.IsNullOrEmpty(s); }
	public static bool		IsNullOrEmpty(this StringBuilder sb) { return (sb == null || sb.Length == 0); }
	public static bool		IsNotEmpty(this StringBuilder sb) { return !IsNullOrEmpty(sb); }
	/// <summary>
	/// Checks character by character with Char.IsWhiteSpace. It returns true for null, for an empty
	/// string and for a string made only of whitespace.
	/// </summary>
	public static bool		IsNullOrWhiteSpace(this string s) { 
		if (s == null) return true; 
		for (int i = 0; i < s.Length; i++) if (!Char.IsWhiteSpace(s[i])) return false; 
		return true;
	}
	/// <summary>
	/// Only null becomes ""; whitespace-only text passes through as is.
	/// </summary>
	public static string	ToEmptyIfBlank(this string s) { return (s == null) ? "" : s;  }
	/// <summary>
	/// Only null or "" become null; whitespace-only text is kept.
	/// </summary>
	public static string	ToNullIfBlank(this string s) { return (IsNullOrEmpty(s) ? null : s);  }
	
	public static string MergeMultiLine(this string input) { return MergeMultiLine(input, " "); }
	/// <summary>
	/// Splitting with a null separator array breaks on every whitespace character, and the empty
	/// pieces are skipped. For example, "a  b\nc" becomes "a b c", with the delimiter placed only
	/// between words.
	/// </summary>
	public static string MergeMultiLine(this string input, string delimiter) {
		string sOutput="";
		if (!string.IsNullOrEmpty(input)) {
			string[] rgsLines = input.Split((char[])null);
			foreach(var s in rgsLines) {
				if (!string.IsNullOrEmpty(s)) {
					if (!string.IsNullOrEmpty(sOutput)) sOutput+=delimiter;
					sOutput+=s;
				}
			}
		}
		return sOutput;
	}
    
    /// <summary>
    /// The second replace undoes the doubling of existing pairs. For example, "a\r\nb" first
    /// becomes "a\r\r\nb" and is then restored to "a\r\nb", while a lone "\n" ends up as "\r\n".
    /// </summary>
    public static string LF_2_CRLF(this string input) { return input.Replace("\n", "\r\n").Replace("\r\r", "\r"); }
    public static string CRLF_2_LF(this string input) { return input.Replace("\r\n", "\n"); }
    
	/// <summary>
	/// The suffix is added on top of maxLength, so "abcdef" with a maxLength of 3 gives "abc...",
	/// which is 6 characters long.
	/// </summary>
	public static string TruncateLongString(this string str, int maxLength, string defaultEndStr = "...") {
		int iNewLength = str.Length;
		if (iNewLength <= maxLength) { 
			return str; 
		} 
		return str.Substring(0, Math.Min(iNewLength, maxLength)) + defaultEndStr;
	}
    
    public static string ToProper(this string input) {
		if (String.IsNullOrEmpty(input))
			return input; // prevent an ArgumentOutOfRangeException
		// Lowercasing first matters because ToTitleCase leaves all-uppercase words untouched, so
		// "HELLO WORLD" becomes "Hello World". The current thread's culture decides the casing
		// rules.
		return Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(input.ToLower());
    }

    /// <summary>
    /// Returns a new reversed array and leaves the input array unchanged.
    /// </summary>
    public static char[] Reverse(this char[] input) {
        char[] output = new char[input.Length];
        for (int i = 0; i < input.Length; i++) {
            output[output.Length - i - 1] = input[i];
        }
        return output;
    }

    public static string Reverse(this string input) {
        return new string(input.ToCharArray().Reverse());
    }

    public static string CopyFrom(this string tgt, string strInput, int tgtPos) { return CopyFrom(tgt, strInput.ToCharArray(), tgtPos, strInput.Length); }
    
    public static string CopyFrom(this string tgt, string strInput, int tgtPos, int length) { return CopyFrom(tgt, strInput.ToCharArray(), tgtPos, length); }
    
    public static string CopyFrom(this string tgt, char[] chars, int tgtPos) { return CopyFrom(tgt, chars, tgtPos, chars.Length); }
    
    public static string CopyFrom(this string tgt, char[] chars, int tgtPos, int length) { return CopyFrom(tgt, chars, tgtPos, 0, length); }
    
    /// <summary>
    /// Overwrites characters in place, with no insertion, and returns a new string. For example,
    /// "hello" with "XY" at target position 1 gives "hXYlo".
    /// </summary>
    public static string CopyFrom(this string tgt, char[] chars, int tgtPos, int srcPos, int length)
    {
        StringBuilder sb = new StringBuilder(tgt);
        
        CopyFrom(sb, chars, tgtPos, srcPos, length);
        
        return sb.ToString();
    }


    public static void CopyFrom(this StringBuilder tgt, string strInput, int tgtPos) { CopyFrom(tgt, strInput.ToCharArray(), tgtPos, strInput.Length); }
    
    public static void CopyFrom(this StringBuilder tgt, string strInput, int tgtPos, int length) { CopyFrom(tgt, strInput.ToCharArray(), tgtPos, length); }
    
    public static void CopyFrom(this StringBuilder tgt, char[] chars, int tgtPos) { CopyFrom(tgt, chars, tgtPos, chars.Length); }
    
    public static void CopyFrom(this StringBuilder tgt, char[] chars, int tgtPos, int length) { CopyFrom(tgt, chars, tgtPos, 0, length); }
    
    /// <summary>
    /// This overload passes false for both flags, so any overrun of the source or the target throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static void CopyFrom(this StringBuilder tgt, char[] chars, int tgtPos, int srcPos, int length) { CopyFrom(tgt, chars, tgtPos, srcPos, length, false, false); }
    
    public static void CopyFrom(this StringBuilder tgt, char[] chars, int tgtPos, int srcPos, int length, bool canTgtGrow, bool canSrcCutShort)
    {
        // would have been nice if Microsoft included a .CopyTo method on the StringBuilder object
        // nonetheless, we now have one (by using extension methods)
        
        // test ranges
        if (!canSrcCutShort) { if (srcPos + length > chars.Length) throw new ArgumentOutOfRangeException("Requested number of characters are outside the source range"); }
        // Growing sets the StringBuilder's Length, which pads any gap with '\0' characters. Growth
        // past MaxCapacity is refused with an exception.
        if (tgtPos + length > tgt.Length) { 
			if (!canTgtGrow || (tgtPos + length >  tgt.MaxCapacity)) throw new ArgumentOutOfRangeException("Requested number of characters are outside the target range");
			tgt.Length = tgtPos + length;
		}
        
        // When canSrcCutShort lets the source run out, the positions past its end are skipped, and
        // the target keeps its existing characters there.
        for (int i = 0; i < length; i++) { if (srcPos + i < chars.Length) tgt[tgtPos + i] = chars[srcPos + i]; }
    }
    
    /// <summary>
    /// A null object still produces the line break.
    /// </summary>
    public static StringBuilder AppendLine(this StringBuilder sb, object obj)
    { if (obj != null) sb.Append(obj); return sb.AppendLine(); }
    
    /// <summary>
    /// Null entries are skipped; every other entry is appended with its own formatting.
    /// </summary>
    public static StringBuilder Append(this StringBuilder sb, params object[] objs)
    { foreach (var obj in objs) { if (obj != null) sb.Append(obj); } return sb; }

    public static StringBuilder Append(this StringBuilder sb, IEnumerable<object> objs)
    { foreach (var obj in objs) { if (obj != null) sb.Append(obj); } return sb; }

    /* AppendDelimited */
		// appends 'value' to the current string, delimiting the existing string from 'value' by the 'delimiter' input. Does NOT append a CRLF. Instead, chains
		// appends, stops processing, and returns the StringBuilder object if 'value' is an empty string (zero length) and empty values are not accepted

		public static StringBuilder AppendDelimited(this StringBuilder sb, string value, string delimiter, bool acceptEmpty = false) { return AppendDelimited(sb, value, delimiter, false,'\0', acceptEmpty); }

		/// <summary>
		/// The delimiter is written only when the builder already holds text, so it never leads the
		/// output. Any of the brackets ( [ { &lt; maps to its matching pair, while another
		/// character wraps both sides. For example, "a" with '[' gives "[a]", and "a" with '"'
		/// gives "\"a\"". A '\0' wrap character adds nothing.
		/// </summary>
		public static StringBuilder AppendDelimited(this StringBuilder sb, string value, string delimiter, bool wrapInput, char chWrapChar, bool acceptEmpty = false) {
			if (!acceptEmpty) {
				if (value.IsNullOrEmpty()) return sb;
			}
			string sOut = value;
			char chLeft=chWrapChar, chRight=chWrapChar;
			if (wrapInput) {
				if (chWrapChar == '(' || chWrapChar == ')') 
					{ chLeft='('; chRight=')'; }
				else if (chWrapChar == '[' || chWrapChar == ']') 
					{ chLeft='['; chRight=']'; }
				else if (chWrapChar == '{' || chWrapChar == '}') 
					{ chLeft='{'; chRight='}'; }
				else if (chWrapChar == '<' || chWrapChar == '>') 
					{ chLeft='<'; chRight='>'; }
				sOut = (chLeft != '\0' ? new string(chLeft, 1) : "") 	+ sOut + (chRight != '\0' ? new string(chRight, 1) : "");
			}
			if (sb.Length > 0) sb.Append(delimiter);
			sb.Append(sOut);
			return sb;
		}
	
		/// <summary>
		/// A null enumerable gives "" here, while Join itself would throw on it.
		/// </summary>
		public static string SafeJoin(this IEnumerable ienum, string delimiter="", char chWrap='\0') { if (ienum == null) return ""; return ienum.Join(delimiter, chWrap); }	
	
		/// <summary>
		/// Null items become "" and are always appended, because acceptEmpty is true. A wrap
		/// character of '\0' turns wrapping off.
		/// </summary>
		public static string Join(this IEnumerable ienum, string delimiter="", char chWrap='\0') {
			if (delimiter == null) delimiter = string.Empty;
			StringBuilder sb = new StringBuilder(); 
			foreach(var val in ienum) { AppendDelimited(sb, val == null ? "" : val.ToString(), delimiter, chWrap != '\0', chWrap, true); }
			return sb.ToString();
		}

		/// <summary>
		/// Only when there is no delimiter and no wrap character does this emit typed JSON; for
		/// example, 1, "a" and null give [1,"a",null]. Otherwise the items are joined as plain text
		/// inside brackets with no escaping, so a "," delimiter with a '"' wrap gives ["1","a",""].
		/// </summary>
		public static string JoinToJSON(this IEnumerable ienum, string delimiter="", char chWrap='\0') { 
			if (delimiter.IsNullOrEmpty() && chWrap == '\0') {
				var sbJson = new StringBuilder();
				foreach (var val in ienum) { if (sbJson.Length > 0) sbJson.Append(','); sbJson.Append(ToJSONValue(val)); }
				return "[" + sbJson.ToString() + "]";
			}
			return "[" + ienum.Join(delimiter, chWrap) + "]";
		}

		private static string ToJSONValue(object val) {
			if (val == null) return "null";
			if (val is bool) return ((bool)val) ? "true" : "false";
			if (val is sbyte || val is byte || val is short || val is ushort || val is int || val is uint || val is long || val is ulong || val is float || val is double || val is decimal)
				return Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture);
			var sbVal = new StringBuilder("\"");
			foreach (char ch in val.ToString()) {
				if (ch == '"') sbVal.Append("\\\"");
				else if (ch == '\\') sbVal.Append("\\\\");
				else if (ch < 32) sbVal.Append("\\u" + ((int)ch).ToString("X4"));
				else sbVal.Append(ch);
			}
			return sbVal.Append('"').ToString();
		}

	/* End AppendDelimited */

	public static bool	Contains(this string tgt, string value, StringComparison comparison) { return tgt.IndexOf(value, comparison) >= 0; }

	/// <summary>
	/// After trimming, each pass halves runs of spaces until nothing changes. For example, four
	/// spaces become two and then one. Only the ' ' character is collapsed; tabs are left alone.
	/// </summary>
	public static string NormalizeSpaces(this string input) { 
		if (input.IsNullOrEmpty()) return input;
		input = input.Trim();
		while (true) {
			string newString = input.Replace("  ", " ");
			if (newString == input) { break; } // no changes, no more dups
			input = newString;
		}
		return input;
	}
	/// <summary>
	/// Only bare "\n\n" pairs are collapsed, so CRLF text such as "\r\n\r\n" is left as is. The
	/// Trim removes leading and trailing line breaks.
	/// </summary>
	public static string NormalizeLines(this string input) { 
		if (input.IsNullOrEmpty()) return input;
		input = input.Trim();
		while (true) {
			string newString = input.Replace("\n\n", "\n");
			if (newString == input) { break; } // no changes, no more dups
			input = newString;
		}
		return input;
	}

	// chars between start and end of STRING ARE NOT DEDUPED. use Trim approach to strip additional chars at start or end if required.
	public static string DedupeCharacters(this string input, char charToDedupe) { 
		// Only repeats of charToDedupe are dropped, so "a--b---c" with '-' gives "a-b-c", while
		// other doubled characters such as "ll" are kept.
		if (input.IsNullOrEmpty()) return input;
		char[] rgchs = input.ToCharArray();
		char chLast = '\0';
		using(var outWriter = new System.IO.StringWriter()) {
			foreach(var ch in rgchs) {
				if (ch == charToDedupe && ch == chLast) { continue; }
				outWriter.Write(ch);
				chLast = ch;
			}
			return outWriter.GetStringBuilder().ToString();
		}
	}

	public static string SafeToUpper(this string input) { return (input.IsNullOrEmpty() ? input : input.ToUpper()); }
	public static string SafeToLower(this string input) { return (input.IsNullOrEmpty() ? input : input.ToLower()); }

	/// <summary>
	/// Each character of the delimiter string is a separate separator, and empty pieces are kept. A
	/// null or empty input gives an empty array.
	/// </summary>
	public static string[] 
			Split(this string input, string delimeters) { return (input.IsNullOrEmpty() ? (new string[] {})  : input.Split(delimeters.ToCharArray())); }

	public static string[] Split(this string input, string delimeters, bool ignoreEmptyEntries) { 
		return (input.IsNullOrEmpty() ? (new string[] {})  : input.Split(delimeters.ToCharArray(), ignoreEmptyEntries ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None)); 
	}

	/// <summary>
	/// A null or empty input gives null, not an empty list.
	/// </summary>
	public static List<T> Split<T>(this string input, string delimiters) { 
		List<T> lstOut = null;
		if (input.IsNotEmpty()) {
			lstOut = new List<T>();
			lstOut.AddRange(input.Split(delimiters, false).AssistedCast().Cast<T>());
		}
		return lstOut;
	}
		
	/// <summary>
	/// The default set also removes spaces, tabs and line breaks, so "a-b c" becomes "abc".
	/// </summary>
	public static string CleanPunctuation(this string input) { return input.CleanPunctuation(" .,-|_=+~:;*^$#\\/\t\n\r!?"); }
    
    public static string CleanPunctuation(this string input, string charsToRemove) { return input.CleanPunctuation(charsToRemove.ToCharArray()); }
    
    /// <summary>
    /// Removes every occurrence, wherever it appears, and builds the result one character at a
    /// time.
    /// </summary>
    public static string CleanPunctuation(this string input, char[] charsToRemove) { 
        string r="";

        foreach (char c in input.ToCharArray()) {
            if (Array.IndexOf(charsToRemove, c) == -1) r+=c;
        }

        return r;
    }
    
    /// <summary>
    /// Keeps every character for which Char.IsNumber is true, which is broader than the digits 0 to
    /// 9. It also keeps the characters matched by the In check on '.', '+', '-' and ','.
    /// </summary>
    public static string CleanNonNumbers(this string input) {
        string r="";

        foreach (char c in input.ToCharArray()) {
            if (Char.IsNumber(c) || c.In('.', '+', '-', ',')) r+=c;
        }

        return r;
    }

    /// <summary>
    /// Char.IsLetterOrDigit accepts Unicode letters, so accented letters survive.
    /// </summary>
    public static string CleanNonAlphanumeric(this string input) {
        char[] chars = input.ToCharArray();

        chars = Array.FindAll<Char>(chars, (c => (Char.IsLetterOrDigit(c))));

        return new string(chars);
    }

    /// <summary>
    /// Returns the prefix before the first numeric character, for example "abc" from "abc123", or
    /// the whole input when it has no numbers.
    /// </summary>
    public static string TakeUntilNumbersFromStart(this string input) {
        string r="";

        foreach (char c in input.ToCharArray()) {
            if (!Char.IsNumber(c)) r+=c; else break;
        }

        return r;
    }

    /// <summary>
    /// Walks the text backwards and then reverses the collected characters back into order. For
    /// example, "12ab" gives "ab".
    /// </summary>
    public static string TakeUntilNumbersFromEnd(this string input) {
        string r="";

        foreach (char c in input.ToCharArray().Reverse()) {
            if (!Char.IsNumber(c)) r+=c; else break;
        }

        return r.Reverse();
    }

    /// <summary>
    /// Returns the leading run of numeric characters, for example "123" from "123ab", or "" when
    /// the input starts with a non-number.
    /// </summary>
    public static string TakeNumbersFromStart(this string input) {
        string r="";

        foreach (char c in input.ToCharArray()) {
            if (Char.IsNumber(c)) r+=c; else break;
        }

        return r;
    }

    /// <summary>
    /// Collects the trailing run of numeric characters in reverse order and then flips it back, so
    /// "ab12" gives "12".
    /// </summary>
    public static string TakeNumbersFromEnd(this string input) {
        string r="";

        foreach (char c in input.ToCharArray().Reverse()) {
            if (Char.IsNumber(c)) r+=c; else break;
        }

        return r.Reverse();
    }
    
    public static bool Match(this string input, string pattern, bool matchComplete = true) {
    	// The RegexAssistant is created for this one call and disposed when the using block ends.
    	using(var regex = new RegexAssistant(pattern, matchComplete)) { return regex.IsMatch(input); }
    }
    
    public static List<string> ToList(this string input) { return new List<string>() { input }; }
    
    /// <summary>
    /// Returns true on the first input character found in the set. An empty set always gives false.
    /// </summary>
    public static bool HasAny(this string input, string characters) {
        char[] chars = input.ToCharArray();
        char[] charsToFind = characters.ToCharArray();
        
        foreach (char c in chars) { if (Array.IndexOf(charsToFind, c) != -1) return true; }
            
		return false;
    }
    
    /// <summary>
    /// Wraps with the default options from the overload below and returns just the resulting lines.
    /// </summary>
    public static List<string> WordWrapSplitSimple(this string input, int wordWrapLength) {
    	var result = input.WordWrapSplit(wordWrapLength);
    	return result.GetSublines();
    }
    
    public static WordWrap.Result TokenizeWords(this string input) { return WordWrap.Tokenize(input); }
    
    public static WordWrap.Result WordWrapSplit(this string input, int wordWrapLength) {
    	// The limit is applied in the NotToExceed mode and counted in characters.
    	return input.WordWrapSplit(new WordWrap.Options { Mode = WordWrap.Mode.NotToExceed, Unit = WordWrap.Unit.Character, Limit = wordWrapLength });
    }
    
    public static WordWrap.Result WordWrapSplit(this string input, WordWrap.Options options) {
    	return WordWrap.Split(new WordWrap.Request { InputText = input, Options = options });
    }

	/// <summary>
	/// Passed by ref so that AddSubgroup's updates persist. It counts the digit-led subgroups,
	/// records whether the last subgroup was digits, and collects the tokens in order.
	/// </summary>
	private struct HumanTokenState {
		public int					nDigitsSubgroups;
		public bool					lastSGIsDigits;
		public List<string>	tokens;
	}

	// return character class for the provided character
	// 0 = digits
	// 1 = Uppper
	// 2 = Lower
	// 3 = Symbols and other non-alphanumerical characters
	// -1 = everything else. This default case is highly unlikely to ever be realized.
	internal static int GetCharClass(char ch) { 
		// The digit test comes before the letter test, so digits never reach the case checks. A
		// letter that is neither upper nor lower case, such as a CJK ideograph, falls through to
		// -1.
		if ( char.IsDigit(ch) ) return 0;
		if (!char.IsLetter(ch)) return 3;
		if ( char.IsUpper(ch) ) return 1;
		if ( char.IsLower(ch) ) return 2;
		return -1;
	}
	
	private	static
	void AddSubgroup(string sg, ref StringExtenders.HumanTokenState a) { 
		// The subgroup is never empty, because the tokenizer always appends a character before it
		// flushes.
		if ( char.IsDigit(sg[0]) ) { a.nDigitsSubgroups++; a.lastSGIsDigits = true; } 
		else { a.lastSGIsDigits = false; if (char.IsLower(sg[0])) sg = sg.ToProper(); }		
		a.tokens.Add(sg); 
	} // adds a completed subgroup as a token; lowercase words are capitalized

	private static List<string>
	_ToHuman(string group) { 
		const int DIGIT_LEVEL=0, UPPERCASE_LEVEL=1, LOWERCASE_LEVEL=2, SYMBOL_LEVEL=3;
		StringExtenders.HumanTokenState _this;
		_this.tokens = new List<string>();
		var chars = group.ToCharArray();
		int lastCharType = -1;
		StringBuilder sb = null;
		_this.nDigitsSubgroups	=	0;
		_this.lastSGIsDigits		=	false;
		foreach(char ch in chars) {
			if (sb != null) {
				int charType = GetCharClass(ch);
				if (charType != lastCharType || charType == UPPERCASE_LEVEL) {
					bool digitsHaveNewGroup = (charType == DIGIT_LEVEL);
					bool upperCaseAlwaysNewGroup = (charType == UPPERCASE_LEVEL);
					// A lowercase letter joins the current group only when that group is a single
					// capital, which keeps "Va" together in "Variable".
					bool lowerCaseStartsNewGroup = ((charType == LOWERCASE_LEVEL) && ((lastCharType != UPPERCASE_LEVEL) || (sb.Length > 1)));
					bool symbolsHaveNewGroup = (charType == SYMBOL_LEVEL);

					if (digitsHaveNewGroup || upperCaseAlwaysNewGroup || lowerCaseStartsNewGroup || symbolsHaveNewGroup) { 
						AddSubgroup(sb.ToString(), ref _this);		// new group started
						lastCharType = -1;
						sb = null;
					}
				}
			}
			if (sb == null) {
				sb = new StringBuilder();
			}
			sb.Append(ch);
			lastCharType = GetCharClass(ch);
		} // foreach
		if (sb != null) AddSubgroup(sb.ToString(), ref _this);
		// A single digit group at the end is glued back on, so "item2" gives "Item2" rather than
		// "Item" and "2". When there are two or more digit groups, they stay separate.
		if (_this.tokens.Count > 1 && _this.lastSGIsDigits && _this.nDigitsSubgroups == 1) {
			// merge the single trailing digit group into the previous token
			_this.tokens[_this.tokens.Count - 2] +=_this.tokens[_this.tokens.Count - 1];
			_this.tokens.RemoveAt(_this.tokens.Count - 1);
		}
		return _this.tokens;
	}

	private static List<string>
	_ToHuman(List<string> tokens, string input, int level, bool allCapsConstantStyle) {
		tokens = tokens ?? new List<string>(); // list of human-readable words (or some variant of each word)
		
		// The goal of this function is to generate a list of human-readable words by splitting the input
		// on each token char in turn, one level per token char.
		
		// We cannot split off any symbols, because it is likely ToHuman will be applied to a text phrase.
		var rgchTokenChars = new string[] { "|", "_", "-" }; // token chars, one per level
		
		// Constant style is chosen only at the top level, when the input has more than one part
		// and every part holds only uppercase letters. Title-casing each part first turns
		// "MAX_VALUE" into "Max" and "Value" instead of splitting it letter by letter.
		if (level == 0) {
			allCapsConstantStyle = false;
			var chkarr = input.Split(rgchTokenChars.Join());
			if (chkarr.Length > 1) {
				allCapsConstantStyle = true;
				foreach (string candidate in chkarr) {
					foreach(char letter in candidate.ToCharArray()) {
						if ((char.IsDigit(letter)) || (!char.IsLetter(letter)) || (!char.IsUpper(letter))) {
							allCapsConstantStyle = false;
							break;
						}
					}
					if (!allCapsConstantStyle) { // not all-caps constant style: no need to check further parts
						break;
					} 
				}
			}
		}
		
		var arr = input.Split(rgchTokenChars[level]);
		if (level == rgchTokenChars.Length - 1) { // last level: split the groups into words
			foreach(string grouptext in arr) {
				if (grouptext.IsNullOrEmpty()) { continue; } // skip empty groups
					var foo = allCapsConstantStyle ? grouptext.ToProper() : grouptext;
					var arr2 = _ToHuman(foo);
					tokens.AddRange(arr2);
			}
		} else { foreach(string foo in arr) { if (foo.IsNullOrEmpty()) { continue; } tokens = _ToHuman(tokens, foo, level + 1, allCapsConstantStyle); } }
		return tokens;
	}
	
	// Converts identifier-style text (camel case, pascal case, constant style, or parts separated by | _ -) into space-delimited words,
	// say "myVariableNameHere" -> "My Variable Name Here". Input containing whitespace or symbols is returned unchanged.
	public static string 
	ToHuman(this string input) {
		if (input.IsNullOrEmpty())  return input;
    var termsToExcludeFromHuman = "\n\t\r .,:;!?{}[]()*%$#@&^<>'\"`~/\\+=";
    if (input.HasAny(termsToExcludeFromHuman)) return input;
		var tokens = _ToHuman(null, input, 0, false);
    return tokens.Join(" ");
	}
	
	// produces a human-readable name for a type: namespace parts, class name and nested class names, each made readable.
	public static string 
	ToHuman(this Type tp, string namespaceDelim=" > ", string classDelim=" > ", string nestedClassDelim = " + ") {
		var fullname = tp.FullName;
		var nsclassnameparts = fullname.Split(".");
		var readable = "";
		for(int i=0; i < nsclassnameparts.Length - 1; i++) { // all the namespace human-readable names...
			if (i > 0) readable += namespaceDelim;
			readable += nsclassnameparts[i].ToHuman();
		}
		readable += classDelim;
		var classnameparts = nsclassnameparts[nsclassnameparts.Length - 1].Split("+"); // +: a nested class
		for(int i=0; i < classnameparts.Length; i++) {
			if (i > 0) readable += nestedClassDelim;
			readable += classnameparts[i].ToHuman();
		}
			
		return readable; 		
	}

	public static string
	ForUTF8HTML(this string input) {
		var outputStt = new StringBuilder();
		var rgch = input.ToCharArray();
		foreach(var ch in rgch) { if ((ch < 32) || (ch > 127)) outputStt.Append("&#x" + ((int)ch).ToString("X4") + ";"); else outputStt.Append(ch); }
		return outputStt.ToString();
	}
}
}
