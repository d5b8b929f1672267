/*
 * Replaces placeholder keywords in a source value with the current date or time, the row's
 * position, the user name or a new GUID, choosing by the destination column type. The public
 * Resolve returns blank values untouched and otherwise wraps the row, type and value in a
 * KeywordContext. Numeric destinations recognise only $ROW$ as the whole value, and DateTime
 * destinations only $DATETIME$, $DATE$ or $TIME$ as the whole value, ignoring case in both. String
 * destinations have each keyword replaced wherever it appears. Other types, and values that are
 * not keywords, come back as given.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Data;
using EVRIVIK.Common;

namespace DaltaLio.DL.DataAccess
{
    /// <summary>
    /// Special source keywords factory.
    /// </summary>
    public class KeywordsFactory
    {
        public const string KWD_DATE = "$DATE$";
        public const string KWD_TIME = "$TIME$";
        public const string KWD_DATETIME = "$DATETIME$";
        public const string KWD_ROW = "$ROW$";
        public const string KWD_USER = "$USER$";
        public const string KWD_GUID = "$GUID$";

        /// <summary>
        /// Holds one resolution request so that the regex callback _EvaluateKeyword can reach the
        /// row.
        /// </summary>
        class KeywordContext
        {
            public DataRow drSrc;
            public Type tpDst;
            public ValueAssistant vaSrc;

            public ValueAssistant Resolve()
            {
                string str = (string)vaSrc;
                // The upper-cased copy is used only for whole-value comparisons in the numeric and
                // DateTime branches; the string branch works on the original text.
                string src = str.ToUpper();

                if (tpDst.Equals(typeof(System.Int32)) ||
                    tpDst.Equals(typeof(System.Int16)) ||
                    tpDst.Equals(typeof(System.Int64)) ||
                    tpDst.Equals(typeof(System.UInt32)) ||
                    tpDst.Equals(typeof(System.UInt16)) ||
                    tpDst.Equals(typeof(System.UInt64)) ||
                    tpDst.Equals(typeof(System.Double)) ||
                    tpDst.Equals(typeof(System.Single)) ||
                    tpDst.Equals(typeof(System.Decimal)))
                {
                    if (src == KWD_ROW)
                    {
                        return AssistedValueExtenders.AssistedObjectValue(EvaluateRow(drSrc));
                    }
                    else
                        return vaSrc;
                }
                else if (tpDst.Equals(typeof(System.DateTime)))
                {
                    if (src == KWD_DATETIME)
                        return AssistedValueExtenders.AssistedObjectValue(EvaluateDateTime());
                    else if (src == KWD_DATE)
                        return AssistedValueExtenders.AssistedObjectValue(EvaluateDate());
                    else if (src == KWD_TIME)
                        return AssistedValueExtenders.AssistedObjectValue(EvaluateTime());
                    else
                        return vaSrc;
                }
                else if (tpDst.Equals(typeof(System.String)))
                {
                    // Regex matching here is case-sensitive, so "$row$" inside text stays as it
                    // is. Example: "Item $ROW$" on the third row of its table becomes "Item 3".
                    string result = str;
                    string[] keywords = new string[] {
                            KWD_DATE,
                            KWD_DATETIME,
                            KWD_TIME,
                            KWD_ROW,
                            KWD_USER,
                            KWD_GUID
                        };
                    foreach (string keyword in keywords)
                    {
                        result = ReplaceKeyword(result, keyword);
                    }
                    return AssistedValueExtenders.AssistedObjectValue(result);
                }
                else
                {
                    return vaSrc;
                }
            }

            private string ReplaceKeyword(string strSrc, string strKeyword)
            {
                // Escapes the dollar signs, which a regex reads as an end anchor, so each keyword
                // matches literally. Because a MatchEvaluator produces the replacement, a $ in the
                // produced text is not read as a substitution pattern.
                string keyword = strKeyword.Replace("$", @"\$");

                return System.Text.RegularExpressions.Regex.Replace(strSrc, keyword, _EvaluateKeyword);
            }

            private string _EvaluateKeyword(System.Text.RegularExpressions.Match match)
            {
                switch (match.Value)
                {
                    case KWD_DATE:
                        return EvaluateDate().ToShortDateString();
                    case KWD_TIME:
                        return EvaluateTime().ToShortTimeString();
                    case KWD_DATETIME:
                        // Short date and short time in the current culture, joined by one space.
                        DateTime val = EvaluateDateTime();
                        return val.ToShortDateString() + " " + val.ToShortTimeString();
                    case KWD_ROW:
                        return EvaluateRow(drSrc).ToString();
                    case KWD_USER:
                        return EvaluateUser();
                    case KWD_GUID:
                        return EvaludateGUID();
                    default:
                        return match.Value;
                }
            }
        }

        /// <summary>
        /// One-based position of the row in its table's Rows; a row not found in that collection
        /// gives 0, because IndexOf returns -1.
        /// </summary>
        private static int EvaluateRow(DataRow drSrc)
        {
            return drSrc.Table.Rows.IndexOf(drSrc) + 1;
        }
        private static DateTime EvaluateDateTime()
        {
            return System.DateTime.Now;
        }
        private static DateTime EvaluateDate()
        {
            return System.DateTime.Today;
        }
        /// <summary>
        /// Keeps only the current hour, minute and second on a fixed date, dropping milliseconds;
        /// at 14:05:09.730 the result's time of day is 14:05:09.
        /// </summary>
        private static DateTime EvaluateTime()
        {
            DateTime nw = DateTime.Now;
            return new DateTime(1980, 1, 1, nw.Hour, nw.Minute, nw.Second);
        }
        private static string EvaluateUser()
        {
            return Environment.UserName;
        }

        private static string EvaludateGUID()
        {
            return Guid.NewGuid().ToString();
        }
        /// <summary>
        /// Resolves a keyword from source into actual value.
        /// </summary>
        /// <param name="drSrc"></param>
        /// <param name="tpDst"></param>
        /// <param name="vaSrc"></param>
        /// <returns></returns>
        public static ValueAssistant Resolve(DataRow drSrc, Type tpDst, ValueAssistant vaSrc)
        {
            // Blank values skip keyword handling entirely.
            if (vaSrc.IsBlank)
                return vaSrc;
            return new KeywordContext() { drSrc = drSrc, tpDst = tpDst, vaSrc = vaSrc }.Resolve();
        }
    }
}
