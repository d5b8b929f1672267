/*
 * Wraps one loosely typed value that a subclass supplies lazily through Resolve, and turns it on
 * demand into char, int, long, DateTime, TimeSpan, double, decimal, float, bool, Guid, byte[],
 * string or enum form. Each typed area follows one pattern. A private Parse method throws
 * InvalidCastException when the value cannot be read. An IsX property reports whether that parse
 * succeeds, and an XValue property returns the parsed value or a process-wide static default.
 * DisplayedAs members format it, and SetX rewrites the stored value in place or makes it null.
 * Reads resolve the value through Init, which runs Resolve once and caches the value with its null
 * and blank flags. Static switches decide how null and blank values appear as text. The
 * IConvertible members, ToType, Coalesce and IsNullValue build on the same parsers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using System.Security.Cryptography;
using System.Runtime.Serialization;

using EVRIVIK.IO;
using Evrivik.Data;
using EVRIVIK.Reflection;
using EVRIVIK.Security.Crypt;
using EVRIVIK.Statistics;

namespace EVRIVIK.Common
{
    /// <summary>
    /// Abstract base: a subclass only implements Resolve and may override PostResolve. All
    /// conversion, formatting and type-change logic lives here and works on the cached m_Value.
    /// </summary>
    public abstract class ValueAssistant : IConvertible
    {
        #region Constructor
        protected ValueAssistant() { }
        #endregion Constructor

        #region Static, consts

        /// <summary>
        /// Backing fields for the static default properties below. Because they are static, a
        /// change made through those properties is seen by every instance at once.
        /// </summary>
        private static DateTime s_DefaultDate = DateTime.MinValue;
        private static string s_DefaultText = "";
        private static string s_DefaultNullText = "";
        private static char s_DefaultChar = '\0';
        private static TimeSpan s_DefaultTimeSpan = TimeSpan.MinValue;
        private static Guid s_DefaultGuid = Guid.Empty;

        /// <summary>
        /// Sets the auto-implemented static defaults. Numeric defaults are zero, the boolean
        /// default is false, and both null/blank treatment switches and UseProbableTypeCode start
        /// off. So by default a null reads as DefaultNullText and a blank as DefaultText.
        /// </summary>
        static ValueAssistant()
        {
            UseProbableTypeCode = false;
            DefaultBoolean = false;
            DecimalDefault = (decimal)0;
            DoubleDefault = (double)0;
            FloatDefault = (float)0;
            LongDefault = (long)0;
            IntDefault = (int)0;
            TreatBlankAsNull = false;
            TreatNullAsBlank = false;
        }
        #endregion Static

        #region Exported methods

        #region General

        /// <summary>
        /// Cache filled by Init: m_Value holds the resolved value, m_IsNull and m_IsBlank its
        /// state, and m_IsResolved guards that Resolve runs once. The SetX methods and SetNull
        /// later overwrite m_Value and these flags directly, so after such a call the cache no
        /// longer matches what Resolve produced.
        /// </summary>
        bool m_IsBlank = false;
        bool m_IsNull = false;
        bool m_IsResolved = false;
        /// <summary>
        /// Supplies the raw value and its null and blank flags. Init calls it at most once per
        /// instance, because m_IsResolved is only ever set to true.
        /// </summary>
        protected abstract void Resolve(out object val, out bool isNull, out bool isBlank);
        object m_Value = null;
        public bool IsNull
        {
            get
            {
                Init();
                return m_IsNull;
            }
        }
        /// <summary>
        /// A null value counts as blank, so IsBlank is true whenever IsNull is. That lets the
        /// blank-first checks in the typed getters cover nulls as well.
        /// </summary>
        public bool IsBlank
        {
            get
            {
                Init();
                return IsNull || m_IsBlank;
            }
        }
        public bool IsNotBlank { get { return !IsBlank; } }
        public object Value
        {
            get
            {
                Init();
                return m_Value;
            }
        }
        /// <summary>
        /// Global switches read by IsEffectiveNull, IsEffectiveBlank, TextValue and the DisplayedAs
        /// members. In TextValue, TreatNullAsBlank makes a null read as DefaultText instead of
        /// DefaultNullText, and TreatBlankAsNull makes a blank non-null value read as
        /// DefaultNullText instead of DefaultText.
        /// </summary>
        public static bool TreatNullAsBlank { get; set; }
        public static bool TreatBlankAsNull { get; set; }

        /// <summary>
        /// Only a null is replaced, by DefaultText. A blank non-null value and any other value come
        /// back as the stored object, so the result can be a string or the raw type.
        /// </summary>
        public object TreatedValue
        {
            get
            {
                Init();
                if (IsNull)
                    return DefaultText;
                else
                    return m_Value;
            }
        }
        /// <summary>
        /// Exactly one of IsEffectiveNull and IsEffectiveBlank is true for a blank value, and
        /// neither is true for a non-blank one. Example: a null with TreatNullAsBlank off is
        /// effectively null, and the same null with the switch on is effectively blank. A blank
        /// non-null value is effectively null only when TreatBlankAsNull is set.
        /// </summary>
        public bool IsEffectiveNull
        {
            get
            {
                Init();
                if (IsNull)
                    return (!TreatNullAsBlank);
                else if (IsBlank)
                    return TreatBlankAsNull;
                return false;
            }
        }
        /// <summary>
        /// Complement of IsEffectiveNull for blank values; returns false for every non-blank value.
        /// </summary>
        public bool IsEffectiveBlank
        {
            get
            {
                Init();
                if (IsNull)
                    return (TreatNullAsBlank);
                else if (IsBlank)
                    return !TreatBlankAsNull;
                return false;
            }
        }
        /// <summary>
        /// Lazy resolution point: whichever member first needs the value triggers Resolve, and
        /// later calls do nothing.
        /// </summary>
        void Init()
        {
            if (!m_IsResolved)
            {
                Resolve(out m_Value, out m_IsNull, out m_IsBlank);
                // The flag is set before PostResolve runs. An override of PostResolve can then
                // read IsNull, Value or any typed property, which all call Init, without starting
                // Resolve again or recursing.
                m_IsResolved = true;
                PostResolve();
            }
        }

        /// <summary>
        /// Hook run once, right after the first Resolve; the base version does nothing.
        /// </summary>
        protected virtual void PostResolve()
        {
        }

        /// <summary>
        /// Reflection looks up a public method named Clone on the runtime type, and if the one
        /// found is declared by a subclass, that method's result is returned. Otherwise only
        /// m_Value is passed to a new ObjectValue, so the clone's runtime type is ObjectValue
        /// whatever this instance's type was. Init runs first so that m_Value is resolved before it
        /// is copied.
        /// </summary>
        public ValueAssistant Clone()
        {
            Init();

            Type t = GetType();
            MethodInfo mi = t.GetMethod("Clone");
            if (!mi.DeclaringType.Equals(typeof(ValueAssistant)))
                return (ValueAssistant)mi.Invoke(this, new object[] { });
            return new ObjectValue(m_Value);
        }
        /// <summary>
        /// Forces the null state. Init runs first so Resolve and PostResolve have happened once
        /// before the fields are overwritten, and m_IsResolved stays true, so later reads see null.
        /// The SetX methods call this when the value cannot be converted to their type.
        /// </summary>
        public void SetNull()
        {
            Init();
            m_IsResolved = true;
            m_IsBlank = true;
            m_IsNull = true;
            m_Value = null;
        }

        #endregion General

        #region Object methods

        /// <summary>
        /// Equality is by text. A non-ValueAssistant argument is wrapped by ObjectValue.Get, and a
        /// null argument becomes a NullValue. Any two blank or null values are equal, and a blank
        /// never equals a non-blank. Otherwise the two underlying values' ToString results are
        /// compared with string.Equals, which is ordinal and case-sensitive. Example: an instance
        /// holding int 5 equals one holding string "5", and both equal one holding double 5.0,
        /// whose text is also "5".
        /// </summary>
        public override bool Equals(object obj)
        {
            ValueAssistant va;
            if (obj == null)
                va = new NullValue();
            else
            {
                // Plain objects are wrapped so that both sides can be resolved and compared
                // through the same fields.
                va = (obj as ValueAssistant) ?? ObjectValue.Get(obj);
            }

            Init();
            va.Init();

            // Both sides are resolved above before this point, since IsBlank and m_Value on va
            // mean nothing until va.Init has run; Init being private still lets this class call it
            // on another instance.
            if (va.IsBlank && !this.IsBlank)
                return false;
            else if (!va.IsBlank && this.IsBlank)
                return false;
            else if (va.IsBlank && this.IsBlank)
                return true;
            else
                return m_Value.ToString().Equals(va.m_Value.ToString());
        }
        /// <summary>
        /// Matches Equals: every blank value hashes like the empty string, and the rest hash their
        /// ToString text, so values Equals treats as equal get equal hash codes. Because the SetX
        /// methods can change m_Value, an instance's hash can change after such a call.
        /// </summary>
        public override int GetHashCode()
        {
            Init();
            if (IsBlank)
                return "".GetHashCode();
            else
                return m_Value.ToString().GetHashCode();
        }
        #endregion Object methods

        #region ValueAssistant implicit conversion

        /// <summary>
        /// Reading a char goes through CharValue, so a value that is not a char yields CharDefault
        /// instead of throwing.
        /// </summary>
        public static implicit operator char(ValueAssistant va)
        {
            return va.CharValue;
        }
        /// <summary>
        /// The reverse direction relies on a conversion declared on the CharValue type.
        /// </summary>
        public static implicit operator ValueAssistant(char ch)
        {
            return (CharValue)ch;
        }
        #endregion ValueAssistant implicit conversion

        #region Char

        /// <summary>
        /// Returned for blank values and whenever PrepareChar throws.
        /// </summary>
        public static char CharDefault { get { return ValueAssistant.s_DefaultChar; } set { ValueAssistant.s_DefaultChar = value; } }
        /// <summary>
        /// Any exception from PrepareChar, including OverflowException from Convert.ToChar, is
        /// swallowed and turned into CharDefault. Use IsChar to tell a genuine default character
        /// from a failed conversion.
        /// </summary>
        public char CharValue
        {
            get
            {
                Init();
                try
                {
                    return PrepareChar();
                }
                catch (System.Exception)
                {
                    return CharDefault;
                }

            }
        }

        /// <summary>
        /// A blank counts as a char because it would read as CharDefault. Otherwise the result is
        /// true only when PrepareChar completes without throwing.
        /// </summary>
        public bool IsChar
        {
            get
            {
                Init();
                if (IsBlank)
                    return true;
                try
                {
                    PrepareChar();
                    return true;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
        }
        private char ParseChar()
        {
            return PrepareChar();
        }
        /// <summary>
        /// Decision order: refused types throw first, then a blank gives CharDefault, then come a
        /// char, a one-character string, an enum with a char value, anything readable as an int
        /// (used as a UTF-16 code), and finally any other IConvertible. Examples: "A" gives 'A'.
        /// "65" has two characters, so it falls to the int path and also gives 'A'. "AB" fails
        /// decimal parsing but reads as hex 171 in ParseInt and gives the character with code 171.
        /// </summary>
        private char PrepareChar()
        {
            // Null is refused before the blank check, so a null always throws here, and CharValue
            // then maps it to CharDefault.
            if ((m_Value == null) ||
                (m_Value is byte[]) ||
                (m_Value is Guid) ||
                (m_Value is bool) ||
                (m_Value is double) ||
                (m_Value is float) ||
                (m_Value is decimal) ||
                (m_Value is DateTime) ||
                (m_Value is TimeSpan))
                throw new System.InvalidCastException("Value is not char");
            if (IsBlank)
                return CharDefault;
            if (m_Value is char)
                return (char)m_Value;
            if (m_Value is string)
            {
                string str = m_Value.ToString();
                if (str.Length == 1)
                    return str[0];
            }
            // Only enum values or EnumElement instances get here, since IsEnum is false for
            // blanks. If the element has no char value, control falls through to the int path.
            if (IsEnum)
            {
                EnumElement ee = ToEnumElement();
                if (ee.HasCharValue)
                    return ee.CharValue;
            }
            // Convert.ToChar(int) throws OverflowException outside 0 to 65535, for example for -1
            // or 70000, and CharValue turns that into CharDefault.
            if (IsInt)
            {
                int nIntVal = this.IntValue;
                return Convert.ToChar(nIntVal);
            }
            // Reached by values the int path rejected, such as a long beyond int range or a
            // multi-character string that is not a number. Convert.ToChar throws for those it
            // cannot map, which again ends in CharDefault.
            if (m_Value is IConvertible)
            {
                return Convert.ToChar(m_Value);
            }
            throw new System.InvalidCastException("Value is not char");
        }
        /// <summary>
        /// Text of CharValue, so a blank or unconvertible value shows CharDefault as a
        /// one-character string.
        /// </summary>
        public string CharString
        {
            get
            {
                return this.CharValue.ToString();
            }
        }

        /// <summary>
        /// Only a null with TreatNullAsBlank off shows DefaultNullText. A null with the switch on,
        /// or a blank, shows CharString.
        /// </summary>
        public string DisplayedAsChar
        {
            get
            {
                if (!TreatNullAsBlank && IsNull)
                    return DefaultNullText;
                return CharString;
            }
        }
        /// <summary>
        /// Leaves the caller's variable untouched when the value is null, so whatever it held
        /// before acts as the fallback. A blank or unreadable non-null value writes CharDefault
        /// through the implicit char conversion.
        /// </summary>
        public void Read(ref char chValue)
        {
            if (!IsNull)
                chValue = this;
        }

        /// <summary>
        /// Rewrites the stored value as a char in place. Nulls and values already typed char are
        /// left alone. Convertible values are replaced, including a blank, which becomes
        /// CharDefault and stops being blank. Anything else becomes null through SetNull. Example:
        /// string "65" becomes char 'A'.
        /// </summary>
        public void SetChar()
        {
            if (IsNull) return;
            if (GetValueTypeCode() == TypeCode.Char) return;
            if (IsChar)
            {
                m_IsBlank = false;
                m_Value = this.CharValue;
            }
            else
            {
                SetNull();
            }

        }

        #endregion Char

        #region Int32

        #region int implicit conversion

        /// <summary>
        /// Narrowing to uint casts IntValue in the default unchecked context, so an IntValue of -1
        /// comes out as 4294967295. Blank or unreadable values give IntDefault.
        /// </summary>
        public static implicit operator uint(ValueAssistant va)
        {
            return (uint)(va.IntValue);
        }

        public static implicit operator int(ValueAssistant va)
        {
            return va.IntValue;
        }

        /// <summary>
        /// Both conversions into ValueAssistant rely on conversions declared on the IntValue type.
        /// </summary>
        public static implicit operator ValueAssistant(uint value)
        {
            return (IntValue)value;
        }
        public static implicit operator ValueAssistant(int value)
        {
            return (IntValue)value;
        }

        #endregion int implicit conversion

        /// <summary>
        /// Returned by IntValue for blanks and failed parses, and through it by the int and uint
        /// conversions, Read, SetInt and the int DisplayedAs members in those cases.
        /// </summary>
        public static int IntDefault { get; set; }

        /// <summary>
        /// A blank gives IntDefault without parsing. Any exception from ParseInt, OverflowException
        /// included, is caught and also gives IntDefault, so only IsInt tells a failure from a real
        /// default.
        /// </summary>
        public int IntValue
        {
            get
            {
                Init();
                try
                {
                    if (IsBlank)
                        return IntDefault;
                    return ParseInt();
                }
                catch (System.Exception)
                {
                    return IntDefault;
                }
            }
        }
        /// <summary>
        /// Blanks count as ints; otherwise this is true exactly when ParseInt finishes without
        /// throwing.
        /// </summary>
        public bool IsInt
        {
            get
            {
                Init();
                try
                {
                    if (IsBlank)
                        return true;
                    ParseInt();
                    return true;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Non-string IConvertible values such as double, decimal, long or byte go through
        /// Convert.ToInt32. It rounds fractions to the nearest even integer (2.5 gives 2, 3.5 gives
        /// 4) and throws OverflowException for values out of range. Only FormatException is mapped
        /// to InvalidCastException here, but every caller catches all exceptions. Strings and
        /// non-IConvertible objects are parsed from TextValue by the fallback chain below.
        /// </summary>
        private int ParseInt()
        {
            if ((m_Value == null) ||
                (m_Value is byte[]) ||
                (m_Value is Guid) ||
                (m_Value is bool) ||
                (m_Value is DateTime) ||
                (m_Value is TimeSpan))
                throw new System.InvalidCastException("Value is not int");
            int d;
            if (m_Value is int)
                d = (int)m_Value;
            else if ((m_Value is IConvertible) && (!(m_Value is string)))
            {
                try
                {
                    d = Convert.ToInt32(m_Value);
                }
                catch (FormatException)
                {
                    throw new System.InvalidCastException("Value is not int");
                }
            }
            else
            {
                // The chain tries, in order: decimal text with sign, parentheses, thousands
                // separators and currency symbol in the current culture, then hexadecimal, binary
                // and octal, then percent text. The first success wins, so digit-only text within
                // int range is always decimal: "10" gives 10, not 16 or 2. "(1,234)" gives -1234
                // with ',' as the group separator. "1A" fails the decimal step and gives 26. "1.0"
                // fails every step, since no style here allows a decimal point.
                try
                {
                    d = Int32.Parse(this.TextValue, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowParentheses | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol);
                }
                catch
                {
                    try
                    {
                        // Convert.ToInt32 with base 16 reads up to eight hex digits and treats the
                        // top bit as the sign, so "FFFFFFFF" gives -1.
                        d = Convert.ToInt32(this.TextValue, 16);
                    }
                    catch
                    {
                        try
                        {
                            d = Int32.Parse(this.TextValue, NumberStyles.HexNumber);
                        }
                        catch
                        {
                            try
                            {
                                d = Int32.Parse(this.TextValue, NumberStyles.AllowHexSpecifier);
                            }
                            catch
                            {
                                try
                                {
                                    d = Int32.Parse(this.TextValue, NumberStyles.HexNumber);
                                }
                                catch
                                {
                                    try
                                    {
                                        d = Convert.ToInt32(this.TextValue, 2);
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            d = Convert.ToInt32(this.TextValue, 8);
                                        }
                                        catch
                                        {
                                            try
                                            {
                                                // Percent text such as "12 %" or "-5%" is stripped
                                                // by PreProcessPercent and parsed as 12 or -5. The
                                                // percent sign is dropped, not divided out.
                                                d = PercentToInt();
                                            }
                                            catch
                                            {
                                                throw new System.InvalidCastException("Value is not int");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// A null with TreatNullAsBlank off shows DefaultNullText. With the switch on, a null is
        /// still blank, so IntValue gives IntDefault and the text is "0" under the initial default.
        /// </summary>
        public string DisplayedAsInt32
        {
            get
            {
                Init();
                if (!TreatNullAsBlank && IsNull)
                    return DefaultNullText;
                return this.IntValue.ToString();
            }
        }

        /// <summary>
        /// An empty or null format falls back to DisplayedAsInt32. Otherwise the same null rule
        /// applies and IntValue is formatted in the current culture, for example "D5" turns 42 into
        /// "00042".
        /// </summary>
        public string DisplayedAsFormattedInt32(string format)
        {
            Init();
            if (String.IsNullOrEmpty(format))
                return DisplayedAsInt32;
            if (!TreatNullAsBlank && IsNull)
                return DefaultNullText;
            return this.IntValue.ToString(format);
        }

        /// <summary>
        /// Wraps IntValue through the conversion to AggregatedValue&lt;int&gt; declared on that
        /// type, so blanks and failures enter as IntDefault.
        /// </summary>
        public AggregatedValue<int> AccumulatedIntValue
        {
            get
            {
                return (AggregatedValue<int>)this.IntValue;
            }
        }
        /// <summary>
        /// Same rule as the char overload: a null leaves nValue as it was, while blank or
        /// unreadable values write IntDefault.
        /// </summary>
        public void Read(ref int nValue)
        {
            Init();
            if (!IsNull)
                nValue = this;
        }

        /// <summary>
        /// Stored int, short, ushort and uint values are kept as they are. GetTypeCode(Type) maps
        /// byte and sbyte to TypeCode.Object, so those are converted and stored as int. A blank
        /// becomes IntDefault and stops being blank, and text that is not an int makes the whole
        /// value null.
        /// </summary>
        public void SetInt()
        {
            Init();
            if (IsNull) return;
            TypeCode tc = GetValueTypeCode();
            if ((tc == TypeCode.Int32) ||
                (tc == TypeCode.Int16) ||
                (tc == TypeCode.UInt16) ||
                (tc == TypeCode.UInt32))
                return;
            if (IsInt)
            {
                m_IsBlank = false;
                m_Value = this.IntValue;
            }
            else
            {
                SetNull();
            }

        }

        #endregion Int

        #region Int64

        #region long implicit conversion

        /// <summary>
        /// Reading a long goes through LongValue, so blanks and failures give LongDefault instead
        /// of throwing.
        /// </summary>
        public static implicit operator long(ValueAssistant va)
        {
            return (va.LongValue);
        }

        /// <summary>
        /// The ulong conversion casts LongValue unchecked in the default context, so -1 becomes
        /// 18446744073709551615.
        /// </summary>
        public static implicit operator ulong(ValueAssistant va)
        {
            return (ulong)(va.LongValue);
        }
        public static implicit operator ValueAssistant(ulong value)
        {
            return (LongValue)value;
        }

        public static implicit operator ValueAssistant(long value)
        {
            return (LongValue)value;
        }

        #endregion long implicit conversion

        /// <summary>
        /// Returned by LongValue for blanks and failed parses.
        /// </summary>
        public static long LongDefault { get; set; }

        /// <summary>
        /// Same shape as IntValue: a blank gives the default, and every exception from ParseLong,
        /// overflow included, is caught.
        /// </summary>
        public long LongValue
        {
            get
            {
                Init();
                try
                {
                    if (IsBlank)
                        return LongDefault;
                    return ParseLong();
                }
                catch (System.Exception)
                {
                    return LongDefault;
                }
            }
        }
        public bool IsLong
        {
            get
            {
                Init();
                try
                {
                    if (IsBlank)
                        return true;
                    ParseLong();
                    return true;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Mirrors ParseInt for 64-bit values with two differences: the first text attempt does not
        /// allow a currency symbol, and there is no percent fallback. So "12%" reads as int 12 but
        /// is not a long, and IsInt and IsLong can disagree on the same text.
        /// </summary>
        private long ParseLong()
        {
            if ((m_Value == null) ||
                (m_Value is byte[]) ||
                (m_Value is Guid) ||
                (m_Value is bool) ||
                (m_Value is DateTime) ||
                (m_Value is TimeSpan))
                throw new System.InvalidCastException("Value is not long");
            long l;
            if (m_Value is long)
                l = (long)m_Value;
            else if ((m_Value is IConvertible) && (!(m_Value is string)))
            {
                try
                {
                    l = Convert.ToInt64(m_Value);
                }
                catch (FormatException)
                {
                    throw new System.InvalidCastException("Value is not long");
                }
            }
            else
            {
                try
                {
                    l = Int64.Parse(this.TextValue, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowParentheses | NumberStyles.AllowThousands);
                }
                catch
                {
                    try
                    {
                        // Base 16 here reads up to sixteen hex digits with the top bit as sign, so
                        // "FFFFFFFFFFFFFFFF" gives -1.
                        l = Convert.ToInt64(this.TextValue, 16);
                    }
                    catch
                    {
                        try
                        {
                            l = Int64.Parse(this.TextValue, NumberStyles.HexNumber);
                        }
                        catch
                        {
                            try
                            {
                                l = Int64.Parse(this.TextValue, NumberStyles.AllowHexSpecifier);
                            }
                            catch
                            {
                                try
                                {
                                    l = Int64.Parse(this.TextValue, NumberStyles.HexNumber);
                                }
                                catch
                                {
                                    try
                                    {
                                        l = Convert.ToInt64(this.TextValue, 2);
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            l = Convert.ToInt64(this.TextValue, 8);
                                        }
                                        catch
                                        {
                                            throw new System.InvalidCastException("Value is not long");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return l;
        }

        /// <summary>
        /// Null rule as in DisplayedAsInt32; a null with TreatNullAsBlank on prints LongDefault.
        /// </summary>
        public string DisplayedAsInt64
        {
            get
            {
                Init();
                if (!TreatNullAsBlank && IsNull)
                    return DefaultNullText;
                return this.LongValue.ToString();
            }
        }

        /// <summary>
        /// An empty format defers to DisplayedAsInt64; otherwise LongValue is formatted with the
        /// given numeric format in the current culture.
        /// </summary>
        public string DisplayedAsFormattedInt64(string format)
        {
            Init();
            if (String.IsNullOrEmpty(format))
                return DisplayedAsInt64;
            if (!TreatNullAsBlank && IsNull)
                return DefaultNullText;
            return this.LongValue.ToString(format);
        }

        public AggregatedValue<long> AccumulatedLongValue
        {
            get
            {
                return (AggregatedValue<long>)this.LongValue;
            }
        }
        /// <summary>
        /// A null leaves lValue untouched; a blank or unreadable value writes LongDefault.
        /// </summary>
        public void Read(ref long lValue)
        {
            Init();
            if (!IsNull)
                lValue = this;
        }

        /// <summary>
        /// Only long and ulong are kept as they are. Every other convertible value, an int
        /// included, is replaced by its LongValue, and a blank becomes LongDefault and stops being
        /// blank.
        /// </summary>
        public void SetLong()
        {
            Init();
            if (IsNull) return;
            TypeCode tc = GetValueTypeCode();
            if ((tc == TypeCode.Int64) ||
                (tc == TypeCode.UInt64))
                return;
            if (IsLong)
            {
                m_IsBlank = false;
                m_Value = this.LongValue;
            }
            else
            {
                SetNull();
            }

        }

        #endregion Int64

        #region Data and times

        /// <summary>
        /// Reading a DateTime goes through DateTimeValue, so unreadable values give DateTimeDefault
        /// instead of throwing.
        /// </summary>
        public static implicit operator DateTime(ValueAssistant va)
        {
            return va.DateTimeValue;
        }

        /// <summary>
        /// TimeValue returns a stored TimeSpan directly and otherwise derives the time from
        /// DateTimeValue.
        /// </summary>
        public static implicit operator TimeSpan(ValueAssistant va)
        {
            return va.TimeValue;
        }

        /// <summary>
        /// Relies on a conversion declared on the DateTimeValue type.
        /// </summary>
        public static implicit operator ValueAssistant(DateTime date)
        {
            return (DateTimeValue)date;
        }
        /// <summary>
        /// TimeSpan is wrapped by ObjectValue.Get rather than by a dedicated type.
        /// </summary>
        public static implicit operator ValueAssistant(TimeSpan value)
        {
            return ObjectValue.Get(value);
        }

        /// <summary>
        /// Reads the value by type. A DateTime is returned as is. A TimeSpan becomes a DateTime
        /// with the same tick count, so one hour thirty lands at 01:30 on the date of
        /// DateTime.MinValue. A double is an OLE Automation date, so 0.5 is noon of that scheme's
        /// day zero. A long is a raw tick count, and an int goes through
        /// DateTimeUtils.FromUNIXTime. Everything else, mostly strings, is parsed from its ToString
        /// text.
        /// </summary>
        private DateTime ParseDateTime()
        {
            // The small integer types, uint, ulong, float and decimal are refused. int, long and
            // double each have their own meaning below.
            if ((m_Value == null) ||
                (m_Value is byte[]) ||
                (m_Value is bool) ||
                (m_Value is float) ||
                (m_Value is decimal) ||
                (m_Value is byte) ||
                (m_Value is sbyte) ||
                (m_Value is short) ||
                (m_Value is ushort) ||
                (m_Value is uint) ||
                (m_Value is ulong) ||
                (m_Value is Guid))
                throw new System.InvalidCastException("Value is not DateTime");
            DateTime dt;
            if (m_Value is DateTime)
                dt = (DateTime)m_Value;
            else if (m_Value is TimeSpan)
                dt = new DateTime(((TimeSpan)m_Value).Ticks);
            else if (m_Value is double)
                dt = DateTime.FromOADate((double)m_Value);
            else if (m_Value is long)
                dt = new DateTime((long)m_Value);
            else if (m_Value is Int32)
                dt = DateTimeUtils.FromUNIXTime((int)m_Value);
            else
            {
                string str = m_Value.ToString();

                try
                {
                    // Exact patterns are tried with the invariant culture. They cover US
                    // month/day/year order with two- or four-digit years, 24-hour or 12-hour
                    // clocks with one-letter (t) or full (tt) designators, T-separated forms with
                    // offsets, compact yyyyMMdd and yyMMdd, time-only forms and abbreviated month
                    // names. The only date-only slash patterns use MM/dd, so a one-digit month
                    // without a time falls through to DateTime.Parse. NoCurrentDateDefault puts
                    // time-only text such as "14:30" on DateTime.MinValue's date rather than
                    // today.
                    dt = System.DateTime.ParseExact(str,
                        new string[] {
                            "MM/dd/yy",
                            "MM/dd/yyyy",
                            "MM/dd/yy HH:mm", 
                            "MM/dd/yyyy HH:mm",
                            "MM/dd/yy HH:m", 
                            "MM/dd/yyyy HH:m",
                            "MM/dd/yy H:mm", 
                            "MM/dd/yyyy H:mm",
                            "MM/dd/yy H:m", 
                            "MM/dd/yyyy H:m",
                            "MM/dd/yy HH:mm:ss", 
                            "MM/dd/yyyy HH:mm:ss",
                            "MM/dd/yy HH:m:ss", 
                            "MM/dd/yyyy HH:m:ss",
                            "MM/dd/yy H:mm:ss", 
                            "MM/dd/yyyy H:mm:ss",
                            "MM/dd/yy H:m:ss", 
                            "MM/dd/yyyy H:m:ss",
                            "MM/dd/yy hh:mm t", 
                            "MM/dd/yyyy hh:mm t",
                            "MM/dd/yy hh:m t", 
                            "MM/dd/yyyy hh:m t",
                            "MM/dd/yy h:mm t", 
                            "MM/dd/yyyy h:mm t",
                            "MM/dd/yy h:m t", 
                            "MM/dd/yyyy h:m t",
                            "MM/dd/yy hh:mm:ss t", 
                            "MM/dd/yyyy hh:mm:ss t",
                            "MM/dd/yy hh:m:ss t", 
                            "MM/dd/yyyy hh:m:ss t",
                            "MM/dd/yy h:mm:ss t", 
                            "MM/dd/yyyy h:mm:ss t",
                            "MM/dd/yy h:m:ss t", 
                            "MM/dd/yyyy h:m:ss t",
                            "MM/dd/yy hh:mm tt", 
                            "MM/dd/yyyy hh:mm tt",
                            "MM/dd/yy hh:m tt", 
                            "MM/dd/yyyy hh:m tt",
                            "MM/dd/yy h:mm tt", 
                            "MM/dd/yyyy h:mm tt",
                            "MM/dd/yy h:m tt", 
                            "MM/dd/yyyy h:m tt",
                            "MM/dd/yy hh:mm:ss tt", 
                            "MM/dd/yyyy hh:mm:ss tt",
                            "MM/dd/yy hh:m:ss tt", 
                            "MM/dd/yyyy hh:m:ss tt",
                            "MM/dd/yy h:mm:ss tt", 
                            "MM/dd/yyyy h:mm:ss tt",
                            "MM/dd/yy h:m:ss tt", 
                            "MM/dd/yyyy h:m:ss tt",
                            "MM/d/yy HH:mm", 
                            "MM/d/yyyy HH:mm",
                            "MM/d/yy HH:m", 
                            "MM/d/yyyy HH:m",
                            "MM/d/yy H:mm", 
                            "MM/d/yyyy H:mm",
                            "MM/d/yy H:m", 
                            "MM/d/yyyy H:m",
                            "MM/d/yy HH:mm:ss", 
                            "MM/d/yyyy HH:mm:ss",
                            "MM/d/yy HH:m:ss", 
                            "MM/d/yyyy HH:m:ss",
                            "MM/d/yy H:mm:ss", 
                            "MM/d/yyyy H:mm:ss",
                            "MM/d/yy H:m:ss", 
                            "MM/d/yyyy H:m:ss",
                            "MM/d/yy hh:mm t", 
                            "MM/d/yyyy hh:mm t",
                            "MM/d/yy hh:m t", 
                            "MM/d/yyyy hh:m t",
                            "MM/d/yy h:mm t", 
                            "MM/d/yyyy h:mm t",
                            "MM/d/yy h:m t", 
                            "MM/d/yyyy h:m t",
                            "MM/d/yy hh:mm:ss t", 
                            "MM/d/yyyy hh:mm:ss t",
                            "MM/d/yy hh:m:ss t", 
                            "MM/d/yyyy hh:m:ss t",
                            "MM/d/yy h:mm:ss t", 
                            "MM/d/yyyy h:mm:ss t",
                            "MM/d/yy h:m:ss t", 
                            "MM/d/yyyy h:m:ss t",
                            "MM/d/yy hh:mm tt", 
                            "MM/d/yyyy hh:mm tt",
                            "MM/d/yy hh:m tt", 
                            "MM/d/yyyy hh:m tt",
                            "MM/d/yy h:mm tt", 
                            "MM/d/yyyy h:mm tt",
                            "MM/d/yy h:m tt", 
                            "MM/d/yyyy h:m tt",
                            "MM/d/yy hh:mm:ss tt", 
                            "MM/d/yyyy hh:mm:ss tt",
                            "MM/d/yy hh:m:ss tt", 
                            "MM/d/yyyy hh:m:ss tt",
                            "MM/d/yy h:mm:ss tt", 
                            "MM/d/yyyy h:mm:ss tt",
                            "MM/d/yy h:m:ss tt", 
                            "MM/d/yyyy h:m:ss tt",
                            "M/dd/yy HH:mm", 
                            "M/dd/yyyy HH:mm",
                            "M/dd/yy HH:m", 
                            "M/dd/yyyy HH:m",
                            "M/dd/yy H:mm", 
                            "M/dd/yyyy H:mm",
                            "M/dd/yy H:m", 
                            "M/dd/yyyy H:m",
                            "M/dd/yy HH:mm:ss", 
                            "M/dd/yyyy HH:mm:ss",
                            "M/dd/yy HH:m:ss", 
                            "M/dd/yyyy HH:m:ss",
                            "M/dd/yy H:mm:ss", 
                            "M/dd/yyyy H:mm:ss",
                            "M/dd/yy H:m:ss", 
                            "M/dd/yyyy H:m:ss",
                            "M/dd/yy hh:mm t", 
                            "M/dd/yyyy hh:mm t",
                            "M/dd/yy hh:m t", 
                            "M/dd/yyyy hh:m t",
                            "M/dd/yy h:mm t", 
                            "M/dd/yyyy h:mm t",
                            "M/dd/yy h:m t", 
                            "M/dd/yyyy h:m t",
                            "M/dd/yy hh:mm:ss t", 
                            "M/dd/yyyy hh:mm:ss t",
                            "M/dd/yy hh:m:ss t", 
                            "M/dd/yyyy hh:m:ss t",
                            "M/dd/yy h:mm:ss t", 
                            "M/dd/yyyy h:mm:ss t",
                            "M/dd/yy h:m:ss t", 
                            "M/dd/yyyy h:m:ss t",
                            "M/dd/yy hh:mm tt", 
                            "M/dd/yyyy hh:mm tt",
                            "M/dd/yy hh:m tt", 
                            "M/dd/yyyy hh:m tt",
                            "M/dd/yy h:mm tt", 
                            "M/dd/yyyy h:mm tt",
                            "M/dd/yy h:m tt", 
                            "M/dd/yyyy h:m tt",
                            "M/dd/yy hh:mm:ss tt", 
                            "M/dd/yyyy hh:mm:ss tt",
                            "M/dd/yy hh:m:ss tt", 
                            "M/dd/yyyy hh:m:ss tt",
                            "M/dd/yy h:mm:ss tt", 
                            "M/dd/yyyy h:mm:ss tt",
                            "M/dd/yy h:m:ss tt", 
                            "M/dd/yyyy h:m:ss tt",
                            "M/d/yy HH:mm", 
                            "M/d/yyyy HH:mm",
                            "M/d/yy HH:m", 
                            "M/d/yyyy HH:m",
                            "M/d/yy H:mm", 
                            "M/d/yyyy H:mm",
                            "M/d/yy H:m", 
                            "M/d/yyyy H:m",
                            "M/d/yy HH:mm:ss", 
                            "M/d/yyyy HH:mm:ss",
                            "M/d/yy HH:m:ss", 
                            "M/d/yyyy HH:m:ss",
                            "M/d/yy H:mm:ss", 
                            "M/d/yyyy H:mm:ss",
                            "M/d/yy H:m:ss", 
                            "M/d/yyyy H:m:ss",
                            "M/d/yy hh:mm t", 
                            "M/d/yyyy hh:mm t",
                            "M/d/yy hh:m t", 
                            "M/d/yyyy hh:m t",
                            "M/d/yy h:mm t", 
                            "M/d/yyyy h:mm t",
                            "M/d/yy h:m t", 
                            "M/d/yyyy h:m t",
                            "M/d/yy hh:mm:ss t", 
                            "M/d/yyyy hh:mm:ss t",
                            "M/d/yy hh:m:ss t", 
                            "M/d/yyyy hh:m:ss t",
                            "M/d/yy h:mm:ss t", 
                            "M/d/yyyy h:mm:ss t",
                            "M/d/yy h:m:ss t", 
                            "M/d/yyyy h:m:ss t",
                            "M/d/yy hh:mm tt", 
                            "M/d/yyyy hh:mm tt",
                            "M/d/yy hh:m tt", 
                            "M/d/yyyy hh:m tt",
                            "M/d/yy h:mm tt", 
                            "M/d/yyyy h:mm tt",
                            "M/d/yy h:m tt", 
                            "M/d/yyyy h:m tt",
                            "M/d/yy hh:mm:ss tt", 
                            "M/d/yyyy hh:mm:ss tt",
                            "M/d/yy hh:m:ss tt", 
                            "M/d/yyyy hh:m:ss tt",
                            "M/d/yy h:mm:ss tt", 
                            "M/d/yyyy h:mm:ss tt",
                            "M/d/yy h:m:ss tt", 
                            "M/d/yyyy h:m:ss tt",
                            "MM/dd/yyyyTHH:mm:sszz",
                            "MM/dd/yyyyTHH:mm:ssK",
                            "MM/dd/yyyyTHH:mm:sszzz",
                            "MM/dd/yyyyTHH:mm:ss",
                            "MM/dd/yyyyTHH:mm",
                            "yyyyMMdd",
                            "yyMMdd",
                            "yyyy-MM-dd",
                            "yyyy-MM-ddTHH:mm:ss",
                            "yyyy-MM-dd HH:mm:ss",
                            "yyyy-MM-ddTHH:mm",
                            "yyyy-MM-dd HH:mm",
                            "HHmm",
                            "HHmmss",
                            "HHmmssfff",
                            "HH:mm",
                            "HH:mm:ss",
                            "HH:mm:ss:fff",
                            "HH:mm:ss.fff",
                            "MMM dd HH:mm",
                            "MMM dd yyyy",
                        }, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.NoCurrentDateDefault);
                }
                catch
                {
                    // Text no exact pattern matches falls back to DateTime.Parse with the current
                    // culture, so the forms accepted and the day/month order then depend on the
                    // machine's settings. A failure there becomes InvalidCastException.
                    try
                    {
                        dt = DateTime.Parse(str);
                    }
                    catch
                    {
                        throw new System.InvalidCastException("Value is not DateTime");
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Unlike ParseDateTime, this accepts only DateTime, TimeSpan and text-like values. Every
        /// numeric type, including int, long and double, throws InvalidCastException. Text that
        /// does not match format returns DateTimeDefault instead of throwing. Parsing uses the
        /// invariant culture and exactly the given format, for example "dd.MM.yyyy".
        /// </summary>
        public DateTime ParseDateTimeExact(string format)
        {
            Init();
            if ((m_Value == null) ||
                (m_Value is byte[]) ||
                (m_Value is bool) ||
                (m_Value is float) ||
                (m_Value is double) ||
                (m_Value is decimal) ||
                (m_Value is byte) ||
                (m_Value is sbyte) ||
                (m_Value is short) ||
                (m_Value is ushort) ||
                (m_Value is int) ||
                (m_Value is uint) ||
                (m_Value is ulong) ||
                (m_Value is long) ||
                (m_Value is Guid))
                throw new System.InvalidCastException("Value is not DateTime");
            if (m_Value is DateTime)
            {
                return (DateTime)m_Value;
            }
            else if (m_Value is TimeSpan)
            {
                return new System.DateTime(((TimeSpan)m_Value).Ticks);
            }
            else
                try
                {
                    string str = m_Value.ToString();

                    return System.DateTime.ParseExact(str, format, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.None);
                }
                catch
                {
                    return DateTimeDefault;
                }
        }

        /// <summary>
        /// True for anything ParseDateTime or ParseDouble accepts, and for blanks, because both
        /// IsDate and IsDouble return true for a blank.
        /// </summary>
        public bool IsExcelDate { get { return IsDate || IsDouble; } }

        /// <summary>
        /// Tries DateTimeValue first and only falls back to DoubleValue, read as an OLE Automation
        /// date, when that result equals DateTimeDefault. So text no date parser accepts but which
        /// reads as a number still yields a date. A double equal to DoubleDefault gives
        /// DateTimeDefault. DateTime.FromOADate throws for numbers outside its range, and this
        /// getter does not catch that.
        /// </summary>
        public DateTime ExcelDateTimeValue
        {
            get
            {
                DateTime dt = DateTimeValue;
                if (dt != DateTimeDefault)
                    return dt;
                double val = DoubleValue;
                if (val != DoubleDefault)
                    return DateTime.FromOADate(val);
                return DateTimeDefault;
            }
        }


        /// <summary>
        /// A stored TimeSpan is not a date here, even though ParseDateTime would accept it. Blanks
        /// count as dates, and otherwise the result is whether ParseDateTime succeeds.
        /// </summary>
        public bool IsDate
        {
            get
            {
                Init();
                if (m_Value is TimeSpan)
                    return false;
                try
                {
                    if (IsBlank)
                        return true;
                    ParseDateTime();
                    return true;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// A stored TimeSpan is always a time. Otherwise the value must parse as a date whose time
        /// part is set and whose date part is not, as judged by the HasTime and HasDate extensions.
        /// </summary>
        public bool IsTime
        {
            get
            {
                Init();
                if (m_Value is TimeSpan)
                    return true;
                return
                    IsDate &&
                    HasTime &&
                    !HasDate;
            }
        }

        /// <summary>
        /// Returns false without calling the extension when the value does not parse as a date. A
        /// blank passes IsDate, so for a blank the extension judges DateTimeDefault.
        /// </summary>
        public bool HasDate
        {
            get
            {
                Init();
                if (!IsDate)
                    return false;
                return this.DateTimeValue.HasDate();
            }
        }
        /// <summary>
        /// Same guard as HasDate, applied to the time part.
        /// </summary>
        public bool HasTime
        {
            get
            {
                Init();
                if (!IsDate)
                    return false;
                return this.DateTimeValue.HasTime();
            }
        }
        /// <summary>
        /// Unlike HasDate and HasTime there is no IsDate guard, so a value that is not a date is
        /// judged on DateTimeDefault.
        /// </summary>
        public bool HasDateTime
        {
            get
            {
                return this.DateTimeValue.HasDateTime();
            }
        }
        /// <summary>
        /// Returned for blanks and failures by DateTimeValue and ParseDateTimeExact, and compared
        /// against in ExcelDateTimeValue. Its initial value DateTime.MinValue is also one
        /// IsNullValue treats as null, which is why SetDateTime turns a blank into null while this
        /// default is unchanged.
        /// </summary>
        public static DateTime DateTimeDefault
        {
            get
            {
                return ValueAssistant.s_DefaultDate;
            }
            set
            {
                ValueAssistant.s_DefaultDate = value;
            }
        }
        public static TimeSpan TimeSpanDefault
        {
            get
            {
                return ValueAssistant.s_DefaultTimeSpan;
            }
            set
            {
                ValueAssistant.s_DefaultTimeSpan = value;
            }
        }

        /// <summary>
        /// A blank or unparseable value gives DateTimeDefault. Catching every exception also covers
        /// out-of-range results, such as a negative long tick count or a double outside the OLE
        /// Automation range.
        /// </summary>
        public DateTime DateTimeValue
        {
            get
            {
                Init();
                try
                {
                    if (IsBlank)
                        return DateTimeDefault;
                    return ParseDateTime();
                }
                catch (System.Exception)
                {
                    return DateTimeDefault;
                }
            }
        }
        /// <summary>
        /// Date part through the DateValue() extension applied to DateTimeValue, so failures start
        /// from DateTimeDefault.
        /// </summary>
        public DateTime DateValue
        {
            get
            {
                Init();
                DateTime dtVal = DateTimeValue;
                return dtVal.DateValue();
            }
        }
        /// <summary>
        /// A stored TimeSpan is returned as is. Anything else takes the time of day from
        /// DateTimeValue through the TimeValue() extension.
        /// </summary>
        public TimeSpan TimeValue
        {
            get
            {
                Init();
                if (m_Value is TimeSpan)
                    return (TimeSpan)m_Value;
                DateTime dtVal = DateTimeValue;
                return dtVal.TimeValue();
            }
        }

        /// <summary>
        /// A null leaves dtValue untouched; other values write DateTimeValue, which may be
        /// DateTimeDefault.
        /// </summary>
        public void Read(ref DateTime dtValue)
        {
            Init();
            if (!IsNull)
                dtValue = this;
        }
        /// <summary>
        /// A null leaves the TimeSpan untouched; other values write TimeValue.
        /// </summary>
        public void Read(ref TimeSpan dtValue)
        {
            Init();
            if (!IsNull)
                dtValue = this;
        }


        /// <summary>
        /// Replaces the value with its date part, and a result IsNullValue treats as null makes the
        /// value null. GetTypeCode(Type) reports TypeCode.DateTime for both DateTime and TimeSpan,
        /// so a stored value of either type is kept unchanged.
        /// </summary>
        public void SetDate()
        {
            Init();
            if (IsNull) return;
            if (GetValueTypeCode() == TypeCode.DateTime) return;
            if (IsDate)
            {
                m_IsBlank = false;
                m_Value = DateValue;
                if (IsNullValue(m_Value))
                    SetNull();
            }
            else
            {
                SetNull();
            }

        }
        /// <summary>
        /// Same as SetDate but keeps the time. Trace: a blank passes IsDate, DateTimeValue returns
        /// DateTimeDefault (initially DateTime.MinValue), IsNullValue reports null, and the value
        /// becomes null rather than a blank date.
        /// </summary>
        public void SetDateTime()
        {
            Init();
            if (IsNull) return;
            if (GetValueTypeCode() == TypeCode.DateTime) return;
            if (IsDate)
            {
                m_IsBlank = false;
                m_Value = this.DateTimeValue;
                if (IsNullValue(m_Value))
                    SetNull();
            }
            else
            {
                SetNull();
            }
        }
        /// <summary>
        /// Only a stored TimeSpan is kept as is. Values IsTime accepts are replaced by the TimeSpan
        /// from TimeValue. Anything else becomes null, including a DateTime for which HasDate is
        /// true.
        /// </summary>
        public void SetTime()
        {
            Init();
            if (IsNull) return;
            if (m_Value is TimeSpan) return;
            if (IsTime)
            {
                m_IsBlank = false;
                m_Value = TimeValue;
            }
            else
            {
                SetNull();
            }

        }
        /// <summary>
        /// Stored DateTime or TimeSpan values are kept. Otherwise ParseDateTimeExact runs, and it
        /// can still throw InvalidCastException for numeric values. A failed text parse returns
        /// DateTimeDefault, while the test below compares with DateTime.MinValue, so a failure
        /// makes the value null only while DateTimeDefault keeps its initial value.
        /// </summary>
        public void SetDateTimeExact(string format)
        {
            Init();
            if (IsNull) return;
            if (GetValueTypeCode() == TypeCode.DateTime) return;
            DateTime dt = ParseDateTimeExact(format);
            if (dt == DateTime.MinValue)
            {
                SetNull();
            }
            else
            {
                m_IsBlank = false;
                m_Value = dt;
                if (IsNullValue(m_Value))
                    SetNull();
            }
        }

        /// <summary>
        /// Fixed pattern through DisplayedAsFormattedDate, so blank or non-date values give
        /// DefaultText.
        /// </summary>
        public string DisplayedAsXMLDate()
        {
            return DisplayedAsFormattedDate("yyyy-MM-ddTHH:mm:ss");
        }
        /// <summary>
        /// "zz" writes the UTC offset hours with a sign and two digits, such as "+02", taken from
        /// the DateTime's kind and the local zone.
        /// </summary>
        public string DisplayedAsISODateTime()
        {
            return DisplayedAsFormattedDate("yyyy-MM-ddTHH:mm:sszz");
        }

        /// <summary>
        /// In a custom pattern "/" is the current culture's date separator, so this text can show
        /// '.' or '-' on some machines.
        /// </summary>
        public string DisplayedAsDateTime
        {
            get
            {
                return DisplayedAsFormattedDate("MM/dd/yyyy HH:mm:ss");
            }
        }
        public string DisplayedAsDate
        {
            get
            {
                return DisplayedAsFormattedDate("MM/dd/yyyy");
            }
        }

        /// <summary>
        /// An empty format falls back to DisplayedAsDate. Unlike the numeric DisplayedAs members, a
        /// null always gives DefaultText here, whatever TreatNullAsBlank says, because IsBlank
        /// covers nulls. A value that is not a date also gives DefaultText.
        /// </summary>
        public string DisplayedAsFormattedDate(string format)
        {
            Init();
            if (format.IsNullOrEmpty())
                return DisplayedAsDate;
            if (IsBlank)
                return DefaultText;
            if (!IsDate)
                return DefaultText;
            return this.DateTimeValue.ToString(format);
        }
        /// <summary>
        /// The numbered placeholders of this composite pattern are filled by the TimeSpan extension
        /// DisplayedAsFormattedTime, which decides what each index holds.
        /// </summary>
        public string DisplayedAsTime
        {
            get
            {
                return DisplayedAsFormattedTime("{2:00}:{4:00}:{7:00}.{9:000}");
            }
        }
        /// <summary>
        /// Null, blank and values IsTime rejects give DefaultText; an empty format defers to
        /// DisplayedAsTime.
        /// </summary>
        public string DisplayedAsFormattedTime(string format)
        {
            Init();
            if (format.IsNullOrEmpty())
                return DisplayedAsTime;
            if (IsBlank)
                return DefaultText;
            if (!IsTime)
                return DefaultText;
            TimeSpan ts = TimeValue;
            return ts.DisplayedAsFormattedTime(format);
        }
        public string DisplayedAsFloatingTime
        {
            get
            {
                return DisplayedAsFloatingTimeEx(null, null, null, null, null);
            }
        }
        /// <summary>
        /// Same guards as DisplayedAsFormattedTime. The five precision strings, which may be null
        /// as DisplayedAsFloatingTime passes them, go straight to the TimeSpan extension.
        /// </summary>
        public string DisplayedAsFloatingTimeEx(string daysPrecision, string hrsPrecision, string minPrecision, string secPrecision, string msecPrecision)
        {
            Init();
            if (IsBlank)
                return DefaultText;
            if (!IsTime)
                return DefaultText;
            TimeSpan ts = TimeValue;
            return ts.DisplayedAsFloatingTime(daysPrecision, hrsPrecision, minPrecision, secPrecision, msecPrecision);
        }
        #endregion Datetime

        #region Double

        #region double implicit conversion

        /// <summary>
        /// Reading a double goes through DoubleValue, so blanks and failures give DoubleDefault.
        /// </summary>
        public static implicit operator double(ValueAssistant va)
        {
            return va.DoubleValue;
        }
        public static implicit operator ValueAssistant(double value)
        {
            return (DoubleValue)value;
        }

        #endregion double implicit conversion

        /// <summary>
        /// Returned by DoubleValue for blanks and failures; PercentageDefault is an alias for it.
        /// </summary>
        public static double DoubleDefault { get; set; }

        /// <summary>
        /// Non-string IConvertible values convert directly, so a long of 2^53+1 loses its last bit.
        /// Text tries three readers in turn: double.Parse with sign, parentheses, thousands,
        /// exponent and currency symbol but no decimal point, then TryMoney, then percent text.
        /// Because the first style set lacks AllowDecimalPoint, "1.5" fails it and TryMoney reads
        /// it as decimal 1.5, which is cast to double. "2e3" passes the first step as 2000.
        /// </summary>
        private double ParseDouble()
        {
            if ((m_Value == null) ||
                (m_Value is byte[]) ||
                (m_Value is Guid) ||
                (m_Value is bool) ||
                (m_Value is DateTime) ||
                (m_Value is TimeSpan))
                throw new System.InvalidCastException("Value is not double");
            double d;
            if (m_Value is double)
                d = (double)m_Value;
            else if ((m_Value is IConvertible) && (!(m_Value is string)))
            {
                try
                {
                    d = Convert.ToDouble(m_Value);
                }
                catch (FormatException)
                {
                    throw new System.InvalidCastException("Value is not double");
                }
            }
            else
            {
                try
                {
                    d = double.Parse(this.TextValue, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowParentheses | NumberStyles.AllowThousands | NumberStyles.AllowExponent | NumberStyles.AllowCurrencySymbol);
                }
                catch
                {
                    try
                    {
                        d = (double)TryMoney();
                    }
                    catch
                    {
                        try
                        {
                            // Percent text reads as its number with the sign removed, so "25%"
                            // gives 25, not 0.25.
                            d = PercentToDouble();
                        }
                        catch
                        {
                            throw new System.InvalidCastException("Value is not double");
                        }
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// The blank check sits outside the try, and any exception from ParseDouble gives
        /// DoubleDefault.
        /// </summary>
        public double DoubleValue
        {
            get
            {
                Init();
                if (IsBlank)
                    return DoubleDefault;
                try
                {
                    return ParseDouble();
                }
                catch
                {
                    return DoubleDefault;
                }

            }
        }
        /// <summary>
        /// Blanks count as doubles; otherwise true exactly when ParseDouble succeeds.
        /// </summary>
        public bool IsDouble
        {
            get
            {
                Init();
                if (IsBlank)
                    return true;
                try
                {
                    ParseDouble();
                    return true;
                }
                catch
                {
                    return false;
                }

            }
        }

        /// <summary>
        /// Default double ToString in the current culture. A null with TreatNullAsBlank on prints
        /// DoubleDefault.
        /// </summary>
        public string DisplayedAsDouble
        {
            get
            {
                Init();
                if (!TreatNullAsBlank && IsNull)
                    return DefaultNullText;
                return this.DoubleValue.ToString();
            }
        }

        /// <summary>
        /// An empty format defers to DisplayedAsDouble; otherwise DoubleValue is formatted, for
        /// example "F2" turns 1.5 into "1.50" in cultures with '.' as decimal separator.
        /// </summary>
        public string DisplayedAsFormattedDouble(string format)
        {
            Init();
            if (String.IsNullOrEmpty(format))
                return DisplayedAsDouble;
            if (!TreatNullAsBlank && IsNull)
                return DefaultNullText;
            return this.DoubleValue.ToString(format);
        }

        public AggregatedValue<double> AccumulatedDoubleValue
        {
            get
            {
                return (AggregatedValue<double>)this.DoubleValue;
            }
        }
        /// <summary>
        /// A null leaves dValue untouched; a blank or unreadable value writes DoubleDefault.
        /// </summary>
        public void Read(ref double dValue)
        {
            Init();
            if (!IsNull)
                dValue = this;
        }

        /// <summary>
        /// float and double are both kept as they are, so a stored float is not widened. Every
        /// other convertible value becomes a double, and a blank becomes DoubleDefault.
        /// </summary>
        public void SetDouble()
        {
            Init();
            if (IsNull) return;
            TypeCode tc = GetValueTypeCode();
            if ((tc == TypeCode.Single) ||
                (tc == TypeCode.Double))
                return;
            if (IsDouble)
            {
                m_IsBlank = false;
                m_Value = this.DoubleValue;
            }
            else
            {
                SetNull();
            }

        }


        #endregion Double

        #region Decimal

        #region decimal implicit conversion

        /// <summary>
        /// Reading a decimal goes through DecimalValue, so blanks and failures give DecimalDefault.
        /// </summary>
        public static implicit operator decimal(ValueAssistant va)
        {
            return va.DecimalValue;
        }
        public static implicit operator ValueAssistant(decimal value)
        {
            return (DecimalValue)value;
        }

        #endregion decimal implicit conversion

        /// <summary>
        /// Returned by DecimalValue for blanks and failures; MoneyDefault reads and writes this
        /// same property.
        /// </summary>
        public static decimal DecimalDefault { get; set; }

        /// <summary>
        /// Same path as ParseDouble with decimal results. Convert.ToDecimal handles non-string
        /// IConvertible values: a double NaN or one beyond decimal range throws OverflowException,
        /// which callers treat as failure. Text then goes through decimal.Parse without a decimal
        /// point, TryMoney, and percent text cast to decimal. Example: "1.25" goes through TryMoney
        /// and gives 1.25m, and "(3)" gives -3m from the first step.
        /// </summary>
        private decimal ParseDecimal()
        {
            if ((m_Value == null) ||
                (m_Value is byte[]) ||
                (m_Value is Guid) ||
                (m_Value is bool) ||
                (m_Value is DateTime) ||
                (m_Value is TimeSpan))
                throw new System.InvalidCastException("Value is not decimal");
            decimal dc;
            if (m_Value is decimal)
                dc = (decimal)m_Value;
            else if ((m_Value is IConvertible) && (!(m_Value is string)))
            {
                try
                {
                    dc = Convert.ToDecimal(m_Value);
                }
                catch (FormatException)
                {
                    throw new System.InvalidCastException("Value is not decimal");
                }
            }
            else
            {
                try
                {
                    dc = decimal.Parse(this.TextValue, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowParentheses | NumberStyles.AllowThousands | NumberStyles.AllowExponent | NumberStyles.AllowCurrencySymbol);
                }
                catch
                {
                    try
                    {
                        dc = TryMoney();
                    }
                    catch
                    {
                        try
                        {
                            dc = (decimal)PercentToDouble();
                        }
                        catch
                        {
                            throw new System.InvalidCastException("Value is not decimal");
                        }
                    }
                }
            }
            return dc;
        }

        /// <summary>
        /// A blank gives DecimalDefault, and any exception from ParseDecimal gives it too.
        /// </summary>
        public decimal DecimalValue
        {
            get
            {
                Init();
                if (IsBlank)
                    return DecimalDefault;
                try
                {
                    return ParseDecimal();
                }
                catch
                {
                    return DecimalDefault;
                }

            }
        }
        public bool IsDecimal
        {
            get
            {
                Init();
                if (IsBlank)
                    return true;
                try
                {
                    ParseDecimal();
                    return true;
                }
                catch
                {
                    return false;
                }

            }
        }

        /// <summary>
        /// Default decimal ToString, which keeps trailing zeros the value carries, so 1.50m prints
        /// as "1.50".
        /// </summary>
        public string DisplayedAsDecimal
        {
            get
            {
                Init();
                if (!TreatNullAsBlank && IsNull)
                    return DefaultNullText;
                return this.DecimalValue.ToString();
            }
        }

        public string DisplayedAsFormattedDecimal(string format)
        {
            Init();
            if (String.IsNullOrEmpty(format))
                return DisplayedAsDecimal;
            if (!TreatNullAsBlank && IsNull)
                return DefaultNullText;
            return this.DecimalValue.ToString(format);
        }

        public AggregatedValue<decimal> AccumulatedDecimalValue
        {
            get
            {
                return (AggregatedValue<decimal>)this.DecimalValue;
            }
        }
        /// <summary>
        /// A null leaves dValue untouched; a blank or unreadable value writes DecimalDefault.
        /// </summary>
        public void Read(ref decimal dValue)
        {
            Init();
            if (!IsNull)
                dValue = this;
        }

        /// <summary>
        /// Only a stored decimal is kept. A double or float is converted to decimal here, unlike
        /// SetMoney, which keeps them.
        /// </summary>
        public void SetDecimal()
        {
            Init();
            if (IsNull) return;
            TypeCode tc = GetValueTypeCode();
            if (tc == TypeCode.Decimal)
                return;
            if (IsDecimal)
            {
                m_IsBlank = false;
                m_Value = this.DecimalValue;
            }
            else
            {
                SetNull();
            }

        }


        #endregion Decimal

        #region Money
        /// <summary>
        /// MoneyDefault is an alias of DecimalDefault, so setting either changes both. MoneyValue
        /// and IsMoney likewise forward to the decimal members.
        /// </summary>
        public static decimal MoneyDefault { get { return DecimalDefault; } set { DecimalDefault = value; } }
        public decimal MoneyValue
        {
            get
            {
                return DecimalValue;
            }
        }

        public bool IsMoney
        {
            get
            {
                return IsDecimal;
            }
        }
        /// <summary>
        /// Second reader for the double, decimal and float parsers. A null gives DecimalDefault,
        /// and a decimal is returned as is. Other values go through Convert.ToDecimal, which for
        /// text uses the current culture's number rules and so accepts a decimal point. If that
        /// throws, spaces are removed and decimal.Parse tries the currency style, which also allows
        /// currency symbols and parentheses. Example: "( 12.50 )" fails the first attempt and gives
        /// -12.50 from the second.
        /// </summary>
        private decimal TryMoney()
        {
            if (IsNull)
                return DecimalDefault;
            if (m_Value != null && m_Value is decimal)
            {
                return (decimal)m_Value;
            }
            else
            {
                TypeCode tc = GetValueTypeCode();
                if ((tc == TypeCode.Single) ||
                    (tc == TypeCode.Double) ||
                    (tc == TypeCode.Decimal))
                    return Convert.ToDecimal(m_Value);
                try
                {
                    return Convert.ToDecimal(m_Value);
                }
                catch
                {
                    return decimal.Parse(TextValue.Replace(" ", ""), NumberStyles.Currency);
                }
            }
        }

        /// <summary>
        /// The standard "C" format takes the currency symbol, separators and number of decimals
        /// from the current culture.
        /// </summary>
        public string DisplayedAsMoney
        {
            get
            {
                Init();
                if (!TreatNullAsBlank && IsNull)
                    return DefaultNullText;
                return MoneyValue.ToString("C");
            }
        }

        /// <summary>
        /// Keeps float, double and decimal as stored; other convertible values become decimal
        /// through MoneyValue, and a blank becomes DecimalDefault.
        /// </summary>
        public void SetMoney()
        {
            Init();
            if (IsNull) return;
            TypeCode tc = GetValueTypeCode();
            if ((tc == TypeCode.Single) ||
                (tc == TypeCode.Double) ||
                (tc == TypeCode.Decimal))
                return;
            if (IsMoney)
            {
                m_IsBlank = false;
                m_Value = MoneyValue;
            }
            else
            {
                SetNull();
            }

        }


        #endregion Money

        #region Float

        #region float implicit conversion

        /// <summary>
        /// Reading a float goes through FloatValue, so blanks and failures give FloatDefault.
        /// </summary>
        public static implicit operator float(ValueAssistant va)
        {
            return va.FloatValue;
        }

        public static implicit operator ValueAssistant(float value)
        {
            return (FloatValue)value;
        }

        #endregion float implicit conversion

        /// <summary>
        /// Returned by FloatValue for blanks and failures.
        /// </summary>
        public static float FloatDefault { get; set; }

        /// <summary>
        /// Same readers as ParseDouble at single precision. Convert.ToSingle of a large double
        /// gives infinity rather than throwing. TryMoney's decimal is cast to float, so "1.1"
        /// becomes the float nearest 1.1.
        /// </summary>
        private float ParseFloat()
        {
            if ((m_Value == null) ||
                (m_Value is byte[]) ||
                (m_Value is Guid) ||
                (m_Value is bool) ||
                (m_Value is DateTime) ||
                (m_Value is TimeSpan))
                throw new System.InvalidCastException("Value is not float");
            float d;
            if (m_Value is float)
                d = (float)m_Value;
            else if ((m_Value is IConvertible) && (!(m_Value is string)))
            {
                try
                {
                    d = Convert.ToSingle(m_Value);
                }
                catch (FormatException)
                {
                    throw new System.InvalidCastException("Value is not float");
                }
            }
            else
            {
                try
                {
                    d = float.Parse(this.TextValue, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowParentheses | NumberStyles.AllowThousands | NumberStyles.AllowExponent | NumberStyles.AllowCurrencySymbol);
                }
                catch
                {
                    try
                    {
                        d = (float)TryMoney();
                    }
                    catch
                    {
                        try
                        {
                            d = PercentToFloat();
                        }
                        catch
                        {
                            throw new System.InvalidCastException("Value is not float");
                        }
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// A blank gives FloatDefault, and any exception from ParseFloat gives it too.
        /// </summary>
        public float FloatValue
        {
            get
            {
                Init();
                if (IsBlank)
                    return FloatDefault;
                try
                {
                    return ParseFloat();
                }
                catch
                {
                    return FloatDefault;
                }

            }
        }
        public bool IsFloat
        {
            get
            {
                Init();
                if (IsBlank)
                    return true;
                try
                {
                    ParseFloat();
                    return true;
                }
                catch
                {
                    return false;
                }

            }
        }

        /// <summary>
        /// Default float ToString in the current culture; a null with TreatNullAsBlank on prints
        /// FloatDefault.
        /// </summary>
        public string DisplayedAsFloat
        {
            get
            {
                Init();
                if (!TreatNullAsBlank && IsNull)
                    return DefaultNullText;
                return this.FloatValue.ToString();
            }
        }

        public string DisplayedAsFormattedFloat(string format)
        {
            Init();
            if (String.IsNullOrEmpty(format))
                return DisplayedAsFloat;
            if (!TreatNullAsBlank && IsNull)
                return DefaultNullText;
            return this.FloatValue.ToString(format);
        }

        public AggregatedValue<Single> AccumulatedFloatValue
        {
            get
            {
                return (AggregatedValue<Single>)this.FloatValue;
            }
        }
        /// <summary>
        /// A null leaves fValue untouched; a blank or unreadable value writes FloatDefault.
        /// </summary>
        public void Read(ref Single fValue)
        {
            Init();
            if (!IsNull)
                fValue = this;
        }

        /// <summary>
        /// A stored double is kept as well as a float, so after SetFloat the value may still be a
        /// double. Other convertible values become float.
        /// </summary>
        public void SetFloat()
        {
            Init();
            if (IsNull) return;
            TypeCode tc = GetValueTypeCode();
            if ((tc == TypeCode.Single) ||
                (tc == TypeCode.Double))
                return;
            if (IsFloat)
            {
                m_IsBlank = false;
                m_Value = this.FloatValue;
            }
            else
            {
                SetNull();
            }

        }


        #endregion Float

        #region Percentage
        /// <summary>
        /// Percentage members are aliases of the double ones: PercentageValue is DoubleValue with
        /// no division by 100, and PercentageDefault is DoubleDefault.
        /// </summary>
        public static double PercentageDefault { get { return DoubleDefault; } set { DoubleDefault = value; } }
        public double PercentageValue
        {
            get
            {
                return DoubleValue;
            }
        }

        public bool IsPercentage
        {
            get
            {
                return IsDouble;
            }
        }

        /// <summary>
        /// The "P" format multiplies by 100 and adds the culture's percent symbol. A stored 0.25
        /// shows as 25 percent, while text "25%", read back as 25, shows as 2,500 percent.
        /// </summary>
        public string DisplayedAsPercentage
        {
            get
            {
                return this.DisplayedAsFormattedDouble("P");
            }
        }

        /// <summary>
        /// The stripped text is parsed in the current culture with each type's default styles, so
        /// PercentToInt rejects "12.5%" while PercentToDouble reads it as 12.5.
        /// </summary>
        private double PercentToDouble()
        {
            return double.Parse(this.PreProcessPercent());
        }
        private float PercentToFloat()
        {
            return float.Parse(this.PreProcessPercent());
        }
        private int PercentToInt()
        {
            return int.Parse(this.PreProcessPercent());
        }
        /// <summary>
        /// Copies TextValue into a buffer of equal length, dropping '%' and spaces, and treats any
        /// '-' anywhere as a negative sign instead of copying it; two minus signs still give one.
        /// The unused tail is filled with '\0' and the sign is put back in front. Example: " -12.5
        /// %" keeps "12.5", pads the rest with '\0', and returns "-12.5" followed by that padding,
        /// which .NET number parsing accepts as trailing nulls.
        /// </summary>
        private string PreProcessPercent()
        {
            char[] old = this.TextValue.ToCharArray();
            int ln = old.Length;
            char[] cb = new char[ln];
            int sign = 1;
            int j = 0;
            foreach (char c in old)
            {
                if ((c != '%') && (c != ' '))
                {
                    if (c == '-')
                        sign = -1;
                    else
                        cb[j++] = c;
                }
            }
            while (j < ln)
                cb[j++] = '\0';
            return (sign == 1 ? "" : "-") + new string(cb);
        }

        #endregion Percentage

        #region Bool

        #region bool implicit conversion

        #region implicit conversion

        /// <summary>
        /// Reading a bool goes through BoolValue, so blanks and unreadable values give
        /// DefaultBoolean.
        /// </summary>
        public static implicit operator bool(ValueAssistant va)
        {
            return va.BoolValue;
        }
        /// <summary>
        /// Relies on a conversion declared on the BoolValue type.
        /// </summary>
        public static implicit operator ValueAssistant(bool b)
        {
            return (BoolValue)b;
        }

        #endregion implicit conversion

        #endregion bool implicit conversion

        /// <summary>
        /// Returned by BoolValue for blanks and failed parses.
        /// </summary>
        public static bool DefaultBoolean { get; set; }

        /// <summary>
        /// Numbers are read by value: whole non-zero numbers are true and zero is false, so 2 and
        /// -1 are true, 0.0 is false, and a positive fraction such as 1.5 is refused. Integer types
        /// other than ulong go through Convert.ToInt64 and a cast to ulong, which keeps non-zero
        /// values non-zero. Text is trimmed, upper-cased and matched against fixed keywords: " yes
        /// ", "On" and "-1" are true, "f", "OFF" and "0" are false, and "2" or "maybe" are refused.
        /// </summary>
        private bool ParseBoolean()
        {
            if ((m_Value == null) ||
                (m_Value is byte[]) ||
                (m_Value is Guid) ||
                (m_Value is DateTime) ||
                (m_Value is TimeSpan))
                throw new System.InvalidCastException("Value is not bool");
            bool bVal;
            if (m_Value is bool)
                bVal = (bool)m_Value;
            else if (m_Value is double)
            {
                double d = (double)m_Value;
                long l = (long)(d);
                // Subtracting the truncated value leaves the fractional part, and Epsilon is the
                // smallest positive double, so any positive fraction fails this test.
                if (d - l > double.Epsilon)
                    throw new System.InvalidCastException("Value is not bool");
                bVal = l != 0;
            }
            else if (m_Value is float)
            {
                float d = (float)m_Value;
                long l = (long)(d);
                if (d - l > float.Epsilon)
                    throw new System.InvalidCastException("Value is not bool");
                bVal = l != 0;
            }
            else if (m_Value is decimal)
            {
                decimal d = (decimal)m_Value;
                long l = (long)(d);
                if (d - l > (decimal)0.0)
                    throw new System.InvalidCastException("Value is not bool");
                bVal = l != 0;
            }
            else if (
				(m_Value is int) ||
                (m_Value is short) ||
                (m_Value is byte) ||
                (m_Value is sbyte) ||
                (m_Value is long) ||
                (m_Value is ushort) ||
                (m_Value is uint) ||
                (m_Value is ulong))
            {
				ulong ul = (m_Value is ulong) ? (ulong)m_Value : (ulong)Convert.ToInt64(m_Value);
                bVal = ul != 0;
            }
            else
            {
                string str = this.TextValue.ToUpper().Trim();
                switch (str)
                {
                    case "T":
                    case "TRUE":
                    case "Y":
                    case "YES":
                    case "1":
                    case "-1":
                    case "ON":
                        bVal = true;
                        break;
                    case "F":
                    case "FALSE":
                    case "N":
                    case "NO":
                    case "0":
                    case "OFF":
                        bVal = false;
                        break;
                    default:
                        throw new System.InvalidCastException("Value is not bool");
                }
            }
            return bVal;
        }

        /// <summary>
        /// A blank gives DefaultBoolean without parsing, and any exception from ParseBoolean gives
        /// it too.
        /// </summary>
        public bool BoolValue
        {
            get
            {
                Init();
                try
                {
                    if (IsBlank)
                        return DefaultBoolean;
                    return ParseBoolean();
                }
                catch (System.Exception)
                {
                    return DefaultBoolean;
                }
            }
        }
        /// <summary>
        /// Blanks count as bools; otherwise true exactly when ParseBoolean succeeds.
        /// </summary>
        public bool IsBool
        {
            get
            {
                Init();
                try
                {
                    if (IsBlank)
                        return true;
                    ParseBoolean();
                    return true;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Each DisplayedAsBoolean variant renders BoolValue through a bool extension with its own
        /// wording, and nulls follow the usual DefaultNullText rule. DisplayedAsBooleanKeyword and
        /// DisplayedAsBooleanTF skip the explicit Init call, but IsNull performs it.
        /// </summary>
        public string DisplayedAsBooleanTrueFalse
        {
            get
            {
                Init();
                if (!TreatNullAsBlank && IsNull)
                    return DefaultNullText;
                return this.BoolValue.DisplayedAsBooleanTrueFalse();
            }
        }
        public string DisplayedAsBooleanKeyword
        {
            get
            {
                if (!TreatNullAsBlank && IsNull)
                    return DefaultNullText;
                return this.BoolValue.DisplayedAsBooleanKeyword();
            }
        }
        public string DisplayedAsBooleanTF
        {
            get
            {
                if (!TreatNullAsBlank && IsNull)
                    return DefaultNullText;
                return this.BoolValue.DisplayedAsBooleanTF();
            }
        }

        public string DisplayedAsBooleanYesNo
        {
            get
            {
                Init();
                if (!TreatNullAsBlank && IsNull)
                    return DefaultNullText;
                return this.BoolValue.DisplayedAsBooleanYesNo();
            }
        }

        public string DisplayedAsBooleanYN
        {
            get
            {
                Init();
                if (!TreatNullAsBlank && IsNull)
                    return DefaultNullText;
                return this.BoolValue.DisplayedAsBooleanYN();
            }
        }
        public string DisplayedAsBoolean10
        {
            get
            {
                Init();
                if (!TreatNullAsBlank && IsNull)
                    return DefaultNullText;
                return this.BoolValue.DisplayedAsBoolean10();
            }
        }
        public string DisplayedAsBooleanOnOff
        {
            get
            {
                Init();
                if (!TreatNullAsBlank && IsNull)
                    return DefaultNullText;
                return this.BoolValue.DisplayedAsBooleanOnOff();
            }
        }


        /// <summary>
        /// A null leaves bValue untouched; a blank or unreadable value writes DefaultBoolean.
        /// </summary>
        public void Read(ref bool bValue)
        {
            Init();
            if (!IsNull)
                bValue = this;
        }

        /// <summary>
        /// Any readable value is replaced by a bool, including a blank, which becomes
        /// DefaultBoolean. Text like "maybe" makes the value null.
        /// </summary>
        public void SetBool()
        {
            Init();
            if (IsNull) return;
            if (GetValueTypeCode() == TypeCode.Boolean) return;
            if (IsBool)
            {
                m_IsBlank = false;
                m_Value = this.BoolValue;
            }
            else
            {
                SetNull();
            }

        }


        #endregion Bool

        #region GUID

        #region guid conversion implicit

        /// <summary>
        /// Reading a Guid goes through GuidValue, so blanks and failures give DefaultGuid.
        /// </summary>
        public static implicit operator Guid(ValueAssistant va)
        {
            return va.GuidValue;
        }

        /// <summary>
        /// Relies on a conversion declared on the GuidValue type.
        /// </summary>
        public static implicit operator ValueAssistant(Guid b)
        {
            return (GuidValue)b;
        }

        #endregion guid conversion implicit

        /// <summary>
        /// Initially Guid.Empty, which IsNullValue counts as null.
        /// </summary>
        public static Guid DefaultGuid { get { return ValueAssistant.s_DefaultGuid; } set { ValueAssistant.s_DefaultGuid = value; } }

        /// <summary>
        /// Every numeric, boolean, date, time and byte[] value is refused, and a stored Guid passes
        /// through. Anything else is read from TextValue by the Guid string constructor, which
        /// accepts the standard 32-digit forms with or without hyphens, braces or parentheses.
        /// </summary>
        private Guid ParseGuid()
        {
            if ((m_Value == null) ||
                (m_Value is byte[]) ||
                (m_Value is bool) ||
                (m_Value is float) ||
                (m_Value is double) ||
                (m_Value is decimal) ||
                (m_Value is DateTime) ||
                (m_Value is TimeSpan) ||
                (m_Value is byte) ||
                (m_Value is sbyte) ||
                (m_Value is short) ||
                (m_Value is ushort) ||
                (m_Value is int) ||
                (m_Value is uint) ||
                (m_Value is long) ||
                (m_Value is ulong))
                throw new System.InvalidCastException("Value is not GUID");
            if (m_Value is Guid)
                return (Guid)m_Value;
            try
            {
                return new Guid(this.TextValue);
            }
            catch
            {
                throw new System.InvalidCastException("Value is not GUID");
            }
        }

        /// <summary>
        /// A blank gives DefaultGuid, and any exception from ParseGuid gives it too.
        /// </summary>
        public Guid GuidValue
        {
            get
            {
                Init();
                try
                {
                    if (IsBlank)
                        return DefaultGuid;
                    return ParseGuid();
                }
                catch (System.Exception)
                {
                    return DefaultGuid;
                }
            }
        }
        /// <summary>
        /// Blanks count as Guids; otherwise true exactly when ParseGuid succeeds.
        /// </summary>
        public bool IsGuid
        {
            get
            {
                Init();
                try
                {
                    if (IsBlank)
                        return true;
                    ParseGuid();
                    return true;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Standard Guid format letters: N is 32 digits, D adds hyphens, B wraps D in braces, P in
        /// parentheses, and X writes the hexadecimal structure form. DisplayedAsGuid uses D.
        /// </summary>
        public string DisplayedAsGuid
        {
            get
            {
                return DisplayedAsGuidD;
            }
        }

        public string DisplayedAsGuidN
        {
            get
            {
                return _DisplayedAsGuid("N");
            }
        }
        public string DisplayedAsGuidD
        {
            get
            {
                return _DisplayedAsGuid("D");
            }
        }
        public string DisplayedAsGuidB
        {
            get
            {
                return _DisplayedAsGuid("B");
            }
        }
        public string DisplayedAsGuidP
        {
            get
            {
                return _DisplayedAsGuid("P");
            }
        }

        public string DisplayedAsGuidX
        {
            get
            {
                return _DisplayedAsGuid("X");
            }
        }

        /// <summary>
        /// A null with TreatNullAsBlank off gives DefaultNullText; a blank or unreadable value
        /// formats DefaultGuid instead.
        /// </summary>
        private string _DisplayedAsGuid(string fmt)
        {
            Init();
            if (!TreatNullAsBlank && IsNull)
                return DefaultNullText;
            return this.GuidValue.ToString(fmt);
        }

        /// <summary>
        /// A null leaves bValue untouched; a blank or unreadable value writes DefaultGuid.
        /// </summary>
        public void Read(ref Guid bValue)
        {
            Init();
            if (!IsNull)
                bValue = this;
        }

        /// <summary>
        /// A stored Guid is kept. Readable values, blanks included (which become DefaultGuid), are
        /// replaced, and anything else becomes null.
        /// </summary>
        public void SetGuid()
        {
            Init();
            if (IsNull) return;
            if (m_Value is Guid) return;
            if (IsGuid)
            {
                m_IsBlank = false;
                m_Value = this.GuidValue;
            }
            else
            {
                SetNull();
            }

        }


        #endregion GUID

        #region byte[]
        /// <summary>
        /// True only for a stored byte[]; text that could be decoded does not count here, see
        /// IsConvertibleToByteArray.
        /// </summary>
        public bool IsByteArray
        {
            get
            {
                Init();
                if (m_Value == null)
                    return false;
                return m_Value is byte[];
            }
        }
        /// <summary>
        /// Returns the stored array itself through a cast, so changes the caller makes to it are
        /// changes to the stored value.
        /// </summary>
        public byte[] ByteArrayValue
        {
            get
            {
                Init();
                if (IsByteArray)
                    return (byte[])m_Value;
                return null;
            }
        }

        /// <summary>
        /// A value that is not a stored byte[] gives an empty string; text is not decoded first.
        /// </summary>
        public string DisplayByteArray(string format)
        {
            byte[] ba = ByteArrayValue;
            if (ba == null)
                return "";
            return ByteArray.DisplayByteArray(ba, format);
        }

        /// <summary>
        /// Only a stored byte[] or a non-blank string qualifies; other types such as a Guid are
        /// never converted. A string qualifies when ParseByteArray returns a non-null array.
        /// </summary>
        public bool IsConvertibleToByteArray
        {
            get
            {
                if (IsNull)
                    return false;
                if (IsByteArray)
                    return true;
                if (!(m_Value is string))
                    return false;
                if (IsBlank)
                    return false;
                try
                {
                    byte[] bRes = ParseByteArray();
                    return (bRes != null);
                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Same rules as IsConvertibleToByteArray, returning the decoded array or null instead of a
        /// flag.
        /// </summary>
        public byte[] ByteArrayValueWithConversion
        {
            get
            {
                Init();
                if (IsNull)
                    return null;
                if (IsByteArray)
                    return ByteArrayValue;
                if (!(m_Value is string))
                    return null;
                if (IsBlank)
                    return null;
                try
                {
                    return ParseByteArray();
                }
                catch
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Base64 is tried before hex, so text that Base64.StringToBuffer accepts is never read as
        /// hex, even when it consists only of hex digits.
        /// </summary>
        private byte[] ParseByteArray()
        {
            string str = m_Value as string;
            byte[] data;
            try
            {
                data = Base64.StringToBuffer(str);
            }
            catch
            {
                try
                {
                    data = ByteArray.FromHex(str);
                }
                catch
                {
                    throw new System.InvalidCastException("Value is not byte[]");
                }
            }
            return data;
        }
        /// <summary>
        /// A stored byte[] is kept, decodable text is replaced by its bytes, and anything else,
        /// including blank text, becomes null.
        /// </summary>
        public void SetByteArray()
        {
            Init();
            if (IsNull) return;
            if (m_Value is byte[]) return;
            byte[] data = this.ByteArrayValueWithConversion;
            if (data == null)
            {
                SetNull();
            }
            else
            {
                m_IsBlank = false;
                m_Value = data;
            }
        }
        #endregion byte[]

        #region String

        #region string implicit conversion

        /// <summary>
        /// Reading a string goes through TextValue, so nulls and blanks appear as DefaultNullText
        /// or DefaultText.
        /// </summary>
        public static implicit operator string(ValueAssistant va)
        {
            return va.TextValue;
        }
        /// <summary>
        /// Relies on a conversion declared on the StringValue type.
        /// </summary>
        public static implicit operator ValueAssistant(string txt)
        {
            return (StringValue)txt;
        }

        #endregion string implicit conversion

        /// <summary>
        /// Text for values that count as effectively null in TextValue, and for nulls in the
        /// DisplayedAs members unless TreatNullAsBlank is set.
        /// </summary>
        public static string DefaultNullText
        {
            get
            {
                return ValueAssistant.s_DefaultNullText;
            }
            set
            {
                ValueAssistant.s_DefaultNullText = value;
            }
        }
        /// <summary>
        /// Text for effectively blank values in TextValue, for nulls in TreatedValue, and for every
        /// failed DisplayedAsFormattedDate or time display.
        /// </summary>
        public static string DefaultText
        {
            get
            {
                return ValueAssistant.s_DefaultText;
            }
            set
            {
                ValueAssistant.s_DefaultText = value;
            }
        }

        public string DisplayedAsString
        {
            get
            {
                return TextValue;
            }
        }

        /// <summary>
        /// Non-blank values are converted with Convert.ToString, which uses the current culture for
        /// numbers and dates, so a double 1.5 can come out as "1,5".
        /// </summary>
        public string TextValue
        {
            get
            {
                Init();
                if (IsEffectiveNull)
                    return DefaultNullText;
                if (IsEffectiveBlank)
                    return DefaultText;
                return Convert.ToString(Value);
            }
        }
        /// <summary>
        /// Returns a real null for every blank or null value regardless of the treatment switches;
        /// otherwise the same text as TextValue.
        /// </summary>
        public string NullIfBlank
        {
            get
            {
                Init();
                if (IsBlank)
                    return null;
                return TextValue;
            }
        }

        /// <summary>
        /// The parameterless form attempts no conversions; string content comes back as TextValue.
        /// </summary>
        public override string ToString()
        {
            return ToString(false);
        }
        /// <summary>
        /// Typed numbers, dates and times print with their own ToString in the current culture, a
        /// bool prints through DisplayedAsBooleanKeyword, and a byte[] prints its type name from
        /// Object.ToString. For any other value with conversionRequired, readers run in the order
        /// bool, date, int, long, float, double, decimal, Guid, and the first success decides the
        /// text. So "1" prints as the boolean keyword, not as a number. Without conversion, or if
        /// every reader fails, TextValue is used.
        /// </summary>
        public string ToString(bool conversionRequired)
        {
            Init();
            string txt;
            if (IsNull || IsBlank)
                txt = DisplayedAsString;
            else if (IsByteArray)
            {
                txt = m_Value.ToString();
            }
            else if (
                (m_Value is float) ||
                (m_Value is double) ||
                (m_Value is decimal) ||
                (m_Value is long) ||
                (m_Value is ulong) ||
                (m_Value is sbyte) || (m_Value is byte) || (m_Value is short) || (m_Value is ushort) || (m_Value is int) || (m_Value is uint) ||
                (m_Value is DateTime) ||
                (m_Value is TimeSpan))
            {
                txt = m_Value.ToString();
            }
            else if (m_Value is bool)
                txt = ((bool)m_Value).DisplayedAsBooleanKeyword();
            else
            {
                if (conversionRequired)
                {
                    try
                    {
                        bool b = ParseBoolean();
                        txt = b.DisplayedAsBooleanKeyword();
                        return txt;
                    }
                    catch
                    {
                    }
                    // A parsed date prints as date and time, date only, or time only, depending on
                    // which parts the extensions report. If none applies, control falls through to
                    // the numeric readers.
                    try
                    {
                        DateTime dt = ParseDateTime();
                        if (dt.HasDateTime())
                            return dt.ToString("MM/dd/yyyy HH:mm:ss");
                        else if (dt.HasDate())
                            return dt.ToString("MM/dd/yyyy");
                        else if (dt.HasTime())
                            return DateTimeUtils.DisplayUsingTimeFormat(dt.TimeValue(), "{2:00}:{4:00}:{7:00}.{9:000}");
                    }
                    catch
                    {
                    }
                    try
                    {
                        txt = ParseInt().ToString();
                        return txt;
                    }
                    catch
                    {
                    }
                    try
                    {
                        txt = ParseLong().ToString();
                        return txt;
                    }
                    catch
                    {
                    }
                    try
                    {
                        txt = ParseFloat().ToString();
                        return txt;
                    }
                    catch
                    {
                    }
                    try
                    {
                        txt = ParseDouble().ToString();
                        return txt;
                    }
                    catch
                    {
                    }
                    try
                    {
                        txt = ParseDecimal().ToString();
                        return txt;
                    }
                    catch
                    {
                    }
                    try
                    {
                        txt = ParseGuid().ToString("D");
                        return txt;
                    }
                    catch
                    {
                    }
                }
                txt = DisplayedAsString;
            }
            return txt;
        }
        /// <summary>
        /// An empty format defers to the parameterless ToString, and nulls and blanks give
        /// TextValue. Stored numbers use .NET numeric formats, with signed small types widened to
        /// int and unsigned ones to uint. DateTime, TimeSpan and bool use their helper formatters,
        /// and a byte[] uses DisplayByteArray. Other values try the same reader order as
        /// ToString(bool). If every reader fails, or conversion is off, StringUtils.Transform is
        /// applied to TextValue with the format.
        /// </summary>
        public string ToString(string format, bool conversionRequired = true)
        {
            Init();
            string txt;
            if (format.IsNullOrEmpty())
                txt = ToString();
            else if (IsBlank)
                txt = DisplayedAsString;
            else if (IsByteArray)
            {
                txt = DisplayByteArray(format);
            }
            else if (m_Value is float)
            {
                txt = ((float)m_Value).ToString(format);
            }
            else if (m_Value is double)
            {
                txt = ((double)m_Value).ToString(format);
            }
            else if (m_Value is decimal)
            {
                txt = ((decimal)m_Value).ToString(format);
            }
            else if (m_Value is long)
            {
                txt = ((long)m_Value).ToString(format);
            }
            else if (m_Value is ulong)
            {
                txt = ((ulong)m_Value).ToString(format);
            }
            else if ((m_Value is sbyte) ||
                (m_Value is short) ||
                (m_Value is int))
            {
                txt = Convert.ToInt32(m_Value).ToString(format);
            }
            else if ((m_Value is byte) ||
                (m_Value is ushort) ||
                (m_Value is uint))
            {
                txt = Convert.ToUInt32(m_Value).ToString(format);
            }
            else if (m_Value is DateTime)
            {
                txt = DateTimeUtils.DisplayUsingDateTimeFormat((DateTime)m_Value, format);
            }
            else if (m_Value is TimeSpan)
            {
                txt = DateTimeUtils.DisplayUsingTimeFormat((TimeSpan)m_Value, format);
            }
            else if (m_Value is bool)
            {
                txt = BoolExtenders.DisplayUsingBooleanFormat((bool)m_Value, format);
            }
            else
            {
                if (conversionRequired)
                {
                    try
                    {
                        bool b = ParseBoolean();
                        txt = BoolExtenders.DisplayUsingBooleanFormat(b, format);
                        return txt;
                    }
                    catch
                    {
                    }
                    try
                    {
                        DateTime dt = ParseDateTime();
                        // A date with any date part uses the date-time formatter; anything else,
                        // including a pure time, formats only its time of day.
                        if (dt.HasDateTime() || dt.HasDate())
                        {
                            txt = DateTimeUtils.DisplayUsingDateTimeFormat(dt, format);
                            return txt;
                        }
                        else
                        {
                            txt = DateTimeUtils.DisplayUsingTimeFormat(dt.TimeValue(), format);
                            return txt;
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        txt = ParseInt().ToString(format);
                        return txt;
                    }
                    catch
                    {
                    }
                    try
                    {
                        txt = ParseLong().ToString(format);
                        return txt;
                    }
                    catch
                    {
                    }
                    try
                    {
                        txt = ParseFloat().ToString(format);
                        return txt;
                    }
                    catch
                    {
                    }
                    try
                    {
                        txt = ParseDouble().ToString(format);
                        return txt;
                    }
                    catch
                    {
                    }
                    try
                    {
                        txt = ParseDecimal().ToString(format);
                        return txt;
                    }
                    catch
                    {
                    }
                    try
                    {
                        txt = ParseGuid().ToString(format);
                        return txt;
                    }
                    catch
                    {
                    }
                }
                txt = StringUtils.Transform(TextValue, format);
            }
            return txt;
        }
        /// <summary>
        /// The caller's texts replace DefaultNullText and DefaultText, chosen by the effective null
        /// and blank rules. Example: ToString("n/a", "-") gives "n/a" for a null while
        /// TreatNullAsBlank is off and "-" once it is on.
        /// </summary>
        public string ToString(string strNull, string strBlank, bool conversionRequired = true)
        {
            Init();
            if (IsEffectiveNull)
                return strNull;
            if (IsEffectiveBlank)
                return strBlank;
            return ToString(conversionRequired);
        }

        /// <summary>
        /// A null leaves strValue untouched; any other value writes TextValue.
        /// </summary>
        public void Read(ref string strValue)
        {
            Init();
            if (!IsNull)
                strValue = this;
        }
        /// <summary>
        /// Null stays null and a stored string stays as is. A blank non-string becomes "" and stays
        /// blank. Other values become their TextValue, and the value is marked blank only if that
        /// text is empty. m_IsNull is not touched.
        /// </summary>
        public void SetText()
        {
            Init();
            if (IsNull) return;
            if (GetValueTypeCode() == TypeCode.String) return;
            if (IsBlank)
            {
                m_Value = "";
            }
            else
            {
                m_Value = TextValue;
                m_IsBlank = m_Value.ToString().Length == 0;
            }

        }


        #endregion String
        #endregion Exported methods

        #region IConvertible members

        /// <summary>
        /// Switches GetTypeCode from trusting the stored type to always guessing from the content
        /// with GetProbableTypeCode.
        /// </summary>
        public static bool UseProbableTypeCode { get; set; }

        /// <summary>
        /// A null reports String. By default the stored type decides whenever GetTypeCode(Type)
        /// knows it, so text "42" reports String. Types mapped to Object (byte, sbyte, Guid, byte[]
        /// and others), and every value when UseProbableTypeCode is on, are classified by
        /// GetProbableTypeCode, where "42" reports Int32.
        /// </summary>
        public TypeCode GetTypeCode()
        {
            Init();
            if (IsNull)
                return TypeCode.String;
            if (!UseProbableTypeCode)
            {
                TypeCode tc = GetValueTypeCode();
                if (tc != TypeCode.Object)
                {
                    return tc;
                }
            }
            return GetProbableTypeCode();
        }

        /// <summary>
        /// Classifies by the first reader that accepts the value, in the order written, and blanks
        /// report String. IsDate runs before IsInt, so a six-digit string such as "101010" matches
        /// yyMMdd and reports DateTime. A stored non-negative long or an in-range double reports
        /// DateTime too. A byte[] reports Object, and values no reader accepts report String.
        /// </summary>
        public TypeCode GetProbableTypeCode()
        {
            Init();
            if (IsBlank)
                return TypeCode.String;
            else if (IsDate)
                return TypeCode.DateTime;
            else if (IsByteArray)
                return TypeCode.Object;
            else if (IsInt)
                return TypeCode.Int32;
            else if (IsLong)
                return TypeCode.Int64;
            else if (IsFloat)
                return TypeCode.Single;
            else if (IsDouble)
                return TypeCode.Double;
            else if (IsDecimal)
                return TypeCode.Decimal;
            else if (IsChar)
                return TypeCode.Char;
            else if (IsBool)
                return TypeCode.Boolean;
            else
                return TypeCode.String;
        }

        /// <summary>
        /// ToBool forwards to ToBoolean, so both give BoolValue with its DefaultBoolean fallback.
        /// </summary>
        public bool ToBool(IFormatProvider provider)
        {
            return ToBoolean(provider);
        }
        public bool ToBoolean(IFormatProvider provider)
        {
            return this.BoolValue;
        }
        /// <summary>
        /// Converts m_Value directly with Convert.ToByte instead of using a typed property. A null
        /// gives 0, but a blank string or an out-of-range number throws rather than falling back to
        /// a default.
        /// </summary>
        public byte ToByte(IFormatProvider provider)
        {
            Init();
            if (IsNull)
                return 0;
            return Convert.ToByte(m_Value);
        }
        public char ToChar(IFormatProvider provider)
        {
            return this.CharValue;
        }
        public DateTime ToDateTime(IFormatProvider provider)
        {
            return this.DateTimeValue;
        }
        /// <summary>
        /// ToTimeSpan and ToGuid are not IConvertible members. ToType finds them by the name "To"
        /// plus the target type's Name, which makes TimeSpan and Guid targets work.
        /// </summary>
        public TimeSpan ToTimeSpan(IFormatProvider provider)
        {
            return TimeValue;
        }
        public decimal ToDecimal(IFormatProvider provider)
        {
            return this.DecimalValue;
        }
        public double ToDouble(IFormatProvider provider)
        {
            return this.DoubleValue;
        }
        /// <summary>
        /// Goes through IntValue, so failures give IntDefault, and then Convert.ToInt16 throws
        /// OverflowException outside -32768 to 32767.
        /// </summary>
        public short ToInt16(IFormatProvider provider)
        {
            return Convert.ToInt16(this.IntValue);
        }
        public int ToInt32(IFormatProvider provider)
        {
            return this.IntValue;
        }
        public long ToInt64(IFormatProvider provider)
        {
            return this.LongValue;
        }
        /// <summary>
        /// A null gives -128, which is sbyte.MinValue. Other values convert directly, and failures
        /// throw.
        /// </summary>
        public sbyte ToSByte(IFormatProvider provider)
        {
            Init();
            if (IsNull)
                return -128;
            return Convert.ToSByte(m_Value);
        }
        public Single ToSingle(IFormatProvider provider)
        {
            return this.FloatValue;
        }
        public Single ToFloat(IFormatProvider provider)
        {
            return this.FloatValue;
        }
        public string ToString(IFormatProvider provider)
        {
            return TextValue;
        }
        /// <summary>
        /// Passes through ToInt16 first, so only 0 to 32767 come through: 40000 overflows in
        /// ToInt16 and -1 fails in Convert.ToUInt16. ToUInt32 and ToUInt64 likewise accept only the
        /// non-negative range of int and long.
        /// </summary>
        public ushort ToUInt16(IFormatProvider provider)
        {
            return Convert.ToUInt16(ToInt16(provider));
        }
        public uint ToUInt32(IFormatProvider provider)
        {
            return Convert.ToUInt32(ToInt32(provider));
        }
        public ulong ToUInt64(IFormatProvider provider)
        {
            return Convert.ToUInt64(ToInt64(provider));
        }
        public Guid ToGuid(IFormatProvider provider)
        {
            return this.GuidValue;
        }

        /// <summary>
        /// Uses the current culture as the format provider.
        /// </summary>
        public Object ToType(Type conversionType)
        {
            return ToType(conversionType, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Resolution order: a ValueAssistant target returns this, and a null returns null. An
        /// object target or the stored type returns m_Value unchanged. Enums go through ToEnum and
        /// byte[] through ByteArrayValueWithConversion. Anything else goes through reflection on a
        /// public method named "To" plus the type's Name taking one IFormatProvider, so Int32 finds
        /// ToInt32 and TimeSpan finds ToTimeSpan. A type without such a method, such as Uri, throws
        /// InvalidCastException.
        /// </summary>
        public Object ToType(Type conversionType, IFormatProvider provider)
        {
            Init();
            if (conversionType.Equals(typeof(ValueAssistant)))
                return this;
            if (IsNull)
                return null;
            if (conversionType.Equals(typeof(object)))
                return m_Value;
            Type tpThis = GetValueType();
            if (tpThis.Equals(conversionType))
                return m_Value;
            if (conversionType.IsEnum)
                return ToEnum(conversionType);
            if (conversionType.Equals(typeof(byte[])))
                return ByteArrayValueWithConversion;
            string tpName = conversionType.Name;
            string name = "To" + tpName;
            MethodInfo mdInfo = this.GetType().GetMethod(name, new Type[] { typeof(IFormatProvider) });
            if (mdInfo == null)
            {
                throw new System.InvalidCastException("Conversion to type " + tpName + " is not supported by " + this.GetType().Name);
            }
            return mdInfo.Invoke(this, new object[] { provider });
        }

        /// <summary>
        /// int, short, uint and ushort ask IsInt; long and ulong ask IsLong; string is always
        /// accepted. Types not listed, byte and sbyte included, pass only when they equal the
        /// stored type. Blank values pass most checks, because the Is properties treat blank as
        /// convertible.
        /// </summary>
        public bool CanConvertToType(Type tp)
        {
            Init();
            Type tpThis = GetValueType();
            if (tpThis.Equals(tp))
                return true;
            if (tp.IsEnum)
                return IsEnumable;
            if (tp.Equals(typeof(byte[])))
                return IsConvertibleToByteArray;
            if (
                (tp.Equals(typeof(int))) ||
                (tp.Equals(typeof(short))) ||
                (tp.Equals(typeof(uint))) ||
                (tp.Equals(typeof(ushort)))
                )
                return IsInt;
            if (
                (tp.Equals(typeof(long))) ||
                (tp.Equals(typeof(ulong)))
                )
                return IsLong;
            if (tp.Equals(typeof(bool)))
                return IsBool;
            if (tp.Equals(typeof(char)))
                return IsChar;
            if (tp.Equals(typeof(float)))
                return IsFloat;
            if (tp.Equals(typeof(double)))
                return IsDouble;
            if (tp.Equals(typeof(decimal)))
                return IsDecimal;
            if (tp.Equals(typeof(DateTime)))
                return IsDate;
            if (tp.Equals(typeof(TimeSpan)))
                return IsTime;
            if (tp.Equals(typeof(Guid)))
                return IsGuid;
            if (tp.Equals(typeof(string)))
                return true;
            return false;
        }

        #endregion IConvertible

        #region Type

        /// <summary>
        /// Uses the local GetTypeCode(Type) table rather than Type.GetTypeCode, so some codes
        /// differ: TimeSpan reports DateTime, and byte and sbyte report Object.
        /// </summary>
        public TypeCode GetValueTypeCode()
        {
            return GetTypeCode(GetValueType());
        }

        /// <summary>
        /// Types not listed, including byte, sbyte, Guid, byte[] and enums, map to TypeCode.Object.
        /// </summary>
        public static TypeCode GetTypeCode(Type tp)
        {
            if (tp.Equals(typeof(int))) return TypeCode.Int32;
            else if (tp.Equals(typeof(long))) return TypeCode.Int64;
            else if (tp.Equals(typeof(short))) return TypeCode.Int16;
            else if (tp.Equals(typeof(ulong))) return TypeCode.UInt64;
            else if (tp.Equals(typeof(uint))) return TypeCode.UInt32;
            else if (tp.Equals(typeof(ushort))) return TypeCode.UInt16;
            else if (tp.Equals(typeof(bool))) return TypeCode.Boolean;
            else if (tp.Equals(typeof(char))) return TypeCode.Char;
            else if (tp.Equals(typeof(float))) return TypeCode.Single;
            else if (tp.Equals(typeof(double))) return TypeCode.Double;
            else if (tp.Equals(typeof(decimal))) return TypeCode.Decimal;
            else if (tp.Equals(typeof(DateTime))) return TypeCode.DateTime;
            else if (tp.Equals(typeof(TimeSpan))) return TypeCode.DateTime;
            else if (tp.Equals(typeof(string))) return TypeCode.String;
            else
                return TypeCode.Object;
        }

        /// <summary>
        /// Inverse table for the TypeCode members. Empty, Object and unknown codes give
        /// typeof(object), so GetDefaultValue(TypeCode.Object) is null.
        /// </summary>
        public static Type GetType(TypeCode tc)
        {
            switch (tc)
            {
                case TypeCode.Empty:
                case TypeCode.Object:
                    return typeof(object);
                case TypeCode.DBNull:
                    return typeof(DBNull);
                case TypeCode.Boolean:
                    return typeof(bool);
                case TypeCode.Char:
                    return typeof(char);
                case TypeCode.Byte:
                    return typeof(byte);
                case TypeCode.SByte:
                    return typeof(sbyte);
                case TypeCode.Int16:
                    return typeof(short);
                case TypeCode.UInt16:
                    return typeof(ushort);
                case TypeCode.Int32:
                    return typeof(int);
                case TypeCode.UInt32:
                    return typeof(uint);
                case TypeCode.Int64:
                    return typeof(long);
                case TypeCode.UInt64:
                    return typeof(ulong);
                case TypeCode.Single:
                    return typeof(float);
                case TypeCode.Double:
                    return typeof(double);
                case TypeCode.Decimal:
                    return typeof(decimal);
                case TypeCode.DateTime:
                    return typeof(DateTime);
                case TypeCode.String:
                    return typeof(string);
                default:
                    return typeof(object);
            }
        }
        public static object GetDefaultValue(TypeCode tc)
        {
            return GetDefaultValue(GetType(tc));
        }

        /// <summary>
        /// Zero or default for the value types listed, string.Empty for string and Guid.Empty for
        /// Guid; every other type, DBNull included, gives null.
        /// </summary>
        public static object GetDefaultValue(Type tp)
        {
            if (tp.Equals(typeof(int))) return default(int);
            else if (tp.Equals(typeof(long))) return default(long);
            else if (tp.Equals(typeof(short))) return default(short);
            else if (tp.Equals(typeof(ulong))) return default(ulong);
            else if (tp.Equals(typeof(uint))) return default(uint);
            else if (tp.Equals(typeof(ushort))) return default(ushort);
            else if (tp.Equals(typeof(byte))) return default(byte);
            else if (tp.Equals(typeof(sbyte))) return default(sbyte);
            else if (tp.Equals(typeof(bool))) return default(bool);
            else if (tp.Equals(typeof(char))) return default(char);
            else if (tp.Equals(typeof(float))) return default(float);
            else if (tp.Equals(typeof(double))) return default(double);
            else if (tp.Equals(typeof(decimal))) return default(decimal);
            else if (tp.Equals(typeof(DateTime))) return default(DateTime);
            else if (tp.Equals(typeof(TimeSpan))) return default(TimeSpan);
            else if (tp.Equals(typeof(string)))
                return string.Empty;
            else if (tp.Equals(typeof(Guid)))
                return Guid.Empty;
            else
                return null;
        }
        /// <summary>
        /// A null m_Value reports typeof(object), so GetValueTypeCode gives TypeCode.Object for it.
        /// </summary>
        public Type GetValueType()
        {
            Init();
            if (m_Value == null)
                return typeof(object);
            return m_Value.GetType();
        }

        /// <summary>
        /// Dispatches to the matching SetX. Integer types up to 32 bits go to SetInt: a stored byte
        /// ends up as int, while short, ushort and uint already stored stay as they are. 64-bit
        /// types go to SetLong, DateTime to SetDateTime and TimeSpan to SetTime. Types outside the
        /// list, other than enums and byte[], leave the value unchanged.
        /// </summary>
        public void SetType(Type tp)
        {
            Init();
            if (tp.Equals(typeof(int))) SetInt();
            else if (tp.Equals(typeof(byte))) SetInt();
            else if (tp.Equals(typeof(sbyte))) SetInt();
            else if (tp.Equals(typeof(short))) SetInt();
            else if (tp.Equals(typeof(ushort))) SetInt();
            else if (tp.Equals(typeof(int))) SetInt();
            else if (tp.Equals(typeof(uint))) SetInt();

            else if (tp.Equals(typeof(long))) SetLong();
            else if (tp.Equals(typeof(ulong))) SetLong();

            else if (tp.Equals(typeof(bool))) SetBool();

            else if (tp.Equals(typeof(char))) SetChar();

            else if (tp.Equals(typeof(float))) SetFloat();

            else if (tp.Equals(typeof(double))) SetDouble();

            else if (tp.Equals(typeof(decimal))) SetDecimal();

            else if (tp.Equals(typeof(DateTime))) SetDateTime();
            else if (tp.Equals(typeof(TimeSpan))) SetTime();

            else if (tp.Equals(typeof(string))) SetText();

            else if (tp.Equals(typeof(Guid))) SetGuid();

            else if (tp.IsEnum) SetEnum(tp);
            else if (tp.Equals(typeof(byte[]))) SetByteArray();
        }

        #endregion Type

        #region Enum

        /// <summary>
        /// True for a stored enum value or EnumElement; blanks are never enums.
        /// </summary>
        public bool IsEnum
        {
            get
            {
                Init();
                if (IsBlank)
                    return false;
                return (m_Value is EnumElement) || (m_Value.GetType().IsEnum);
            }
        }
        /// <summary>
        /// Accepts blanks, enums, and stored integers, chars and strings by their type alone.
        /// Whether the actual value fits a given enum is decided later by EnumElement.ToEnum.
        /// </summary>
        public bool IsEnumable
        {
            get
            {
                Init();
                if (IsBlank)
                    return true;
                if (IsEnum)
                    return true;
                TypeCode tc = GetValueTypeCode();
                if ((tc == TypeCode.Byte) ||
                    (tc == TypeCode.SByte) ||
                    (tc == TypeCode.Char) ||
                    (tc == TypeCode.String) ||
                    (tc == TypeCode.Int16) ||
                    (tc == TypeCode.UInt16) ||
                    (tc == TypeCode.Int32) ||
                    (tc == TypeCode.UInt32) ||
                    (tc == TypeCode.Int64) ||
                    (tc == TypeCode.UInt64)
                    )
                    return true;
                return false;
            }
        }

        /// <summary>
        /// A blank first gets the enum's default value and is no longer blank; ToEnum then sees a
        /// value already of the target type and returns it unchanged. A non-blank value goes
        /// straight to ToEnum. If EnumElement.ToEnum reports it cannot convert, the value becomes
        /// null.
        /// </summary>
        public void SetEnum(Type tpEnum)
        {
            Init();
            if (IsNull) return;
            if (!IsEnumable)
            {
                SetNull();
                return;
            }
            if (IsBlank)
            {
                m_IsBlank = false;
                m_Value = EnumElement.DefaultEnumValue(tpEnum);
            }
            m_IsBlank = false;
            bool bConvertable;
            m_Value = ToEnum(tpEnum, out bConvertable);
            if (!bConvertable)
                SetNull();
        }

        /// <summary>
        /// Discards the convertibility flag, so a failed conversion still returns whatever
        /// EnumElement supplied, such as the enum's default.
        /// </summary>
        public object ToEnum(Type tpEnum)
        {
            bool bConvertable;
            return ToEnum(tpEnum, out bConvertable);
        }

        /// <summary>
        /// A blank yields the enum's default and counts as convertible, and a value that is not
        /// enumable yields the default with bConvertable false. An EnumElement is unwrapped to its
        /// Value. A value whose type has the same full name as the target is returned unchanged,
        /// and anything else is handed to EnumElement.ToEnum.
        /// </summary>
        private object ToEnum(Type tpEnum, out bool bConvertable)
        {
            Init();
            if (IsBlank)
            {
                bConvertable = true;
                return EnumElement.DefaultEnumValue(tpEnum);
            }
            if (!IsEnumable)
            {
                bConvertable = false;
                return EnumElement.DefaultEnumValue(tpEnum);
            }
            object valVal = m_Value;
            if (valVal is EnumElement)
                valVal = ((EnumElement)valVal).Value;
            if (valVal.GetType().FullName == tpEnum.FullName)
            {
                bConvertable = true;
                return valVal;
            }
            object objRes;
            bConvertable = EnumElement.ToEnum(tpEnum, valVal, out objRes);
            return objRes;
        }

        /// <summary>
        /// The cast unboxes, so T must be the enum type itself or object.
        /// </summary>
        public T ToEnum<T>()
        {
            return (T)ToEnum(typeof(T));
        }

        /// <summary>
        /// Returns null for a null value and for anything that is neither an EnumElement nor an
        /// enum value; strings and numbers need the typed overload.
        /// </summary>
        public EnumElement ToEnumElement()
        {
            Init();
            if (m_Value == null)
                return null;
            EnumElement ee = m_Value as EnumElement;
            if (ee != null)
                return ee;
            return m_Value.GetType().IsEnum ? ToEnumElement(m_Value.GetType()) : null;
        }

        /// <summary>
        /// A stored EnumElement is returned as is, even when it belongs to a different enum than
        /// tpEnum.
        /// </summary>
        public EnumElement ToEnumElement(Type tpEnum)
        {
            Init();
            EnumElement ee = m_Value as EnumElement;
            if (ee != null)
                return ee;
            return EnumElement.ToEnumElement(this.ToEnum(tpEnum));
        }

        public EnumElement ToEnumElement<T>()
        {
            return ToEnumElement(typeof(T));
        }

        public  string DisplayedAsEnum(Type tpEnum)
        {
            return DisplayedAsEnum(tpEnum, true, false);
        }

        public string DisplayedAsEnumElement(Type tpEnum)
        {
            EnumElement ee = ToEnumElement(tpEnum);
            return ee.ToString();
        }

        /// <summary>
        /// Builds the name, the numeric value, or both as "Name(1)", and both flags off give an
        /// empty string. The numeric part unboxes the result as int, so it needs an enum whose
        /// underlying type is int.
        /// </summary>
        public string DisplayedAsEnum(Type tpEnum, bool bEnum, bool bNumericValue)
        {
            Init();
            object objVal = ToEnum(tpEnum);
            string txt = "";
            if (bEnum)
                txt = objVal.ToString();
            if (bNumericValue)
            {
                if (bEnum)
                    txt += "(";
                txt += ((int)objVal).ToString();
                if (bEnum)
                    txt += ")";
            }
            return txt;
        }

        #endregion Enum

        #region static methods

        /// <summary>
        /// Returns the first argument IsNullValue does not treat as null, scanning in order, or
        /// default(T) when all are null-like. Example: Coalesce("", null, "x") returns "x", since
        /// an empty string counts as null.
        /// </summary>
        public static object Coalesce(params object[] values)
        {
            return Coalesce<object>(values);
        }
        public static T Coalesce<T>(params T[] values)
        {
            List<T> lst = new List<T>(values);
            T val = Coalesce((IEnumerable<T>)lst);
            return val;
        }
        public static T Coalesce<T>(IEnumerable<T> values)
        {
            foreach (T val in values)
            {
                if (!IsNullValue(val))
                    return val;
            }
            return default(T);
        }
        public static ValueAssistant Coalesce(params ValueAssistant[] values)
        {
            List<ValueAssistant> lst = new List<ValueAssistant>(values);
            ValueAssistant val = Coalesce((IEnumerable<ValueAssistant>)lst);
            return val;
        }
        /// <summary>
        /// For ValueAssistant arguments IsNullValue means IsBlank, so blank wrappers are skipped.
        /// When nothing qualifies, a NullValue is returned instead of a null reference.
        /// </summary>
        public static ValueAssistant Coalesce(IEnumerable<ValueAssistant> values)
        {
            ValueAssistant val = Coalesce<ValueAssistant>(values) ?? new NullValue();
            return val;
        }
        public static bool IsNullValue(object value)
        {
            return IsNullValue<object>(value);
        }
        internal class DateTimeValueWorkaround : DateTimeValue
        {
            private DateTimeValueWorkaround() : base(DateTime.MinValue) { }
        }
        /// <summary>
        /// Checks run in a fixed order. Guid comes before the IConvertible test because Guid does
        /// not implement IConvertible: Guid.Empty is null, while any other non-IConvertible object,
        /// such as a TimeSpan or byte[], is not. DBNull, the '\0' char, empty strings,
        /// DateTime.MinValue and the other sentinel dates compared below count as null. A
        /// ValueAssistant is null when blank. Remaining IConvertible values, numbers included, are
        /// judged by the IsBlank of the wrapper ObjectValue.Get builds for them.
        /// </summary>
        public static bool IsNullValue<T>(T value)
        {
            if (value == null)
                return true;
            // Interface membership comes from scanning GetInterfaces; ValueAssistant implements
            // IConvertible, so a wrapped value gets past this test and reaches its own branch
            // below.
            bool bIsConvertible = (Array.IndexOf(value.GetType().GetInterfaces(), typeof(IConvertible)) != -1);
            if (value is Guid)
                return ((Guid)(object)value).Equals(Guid.Empty);
            else if (!bIsConvertible)
                return false;
            else if (value is System.DBNull)
                return true;
            else if (value is System.Char)
                return ((char)(object)value).Equals('\0');
            else if (value is System.String)
                return (value as String).IsNullOrEmpty();
            else if (value is DateTime)
            {
                DateTime dt = (DateTime)(object)value;
                return
                    (dt == DateTime.MinValue) ||
                    (dt == new DateTime(100, 1, 1)) ||
                    (dt == EVRIVIK.Common.DateTimeValue._MySqlMinDate) ||
                    (dt == EVRIVIK.Common.DateTimeValue._SQLServerMinDate);
            }
            else if (value is ValueAssistant)
                return (value as ValueAssistant).IsBlank;
            var va = ObjectValue.Get(value);
            return va.IsBlank;
        }

        #endregion static methods
    }
}
