/*
 * Escapes a string for use inside a double-quoted JavaScript string literal.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;


namespace EVRIVIK.Web
{
    public static class Utilities
    {
        public static string QuoteJScriptString(string s)
        {
            // Null or empty gives an empty string; a string with nothing to escape is returned as
            // the same instance, with no builder allocated.
            if(String.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            StringBuilder builder = null;
            // startIndex and count mark the current run of plain characters still to be copied;
            // each escaped character flushes that run first.
            int startIndex = 0;
            int count = 0;
            for(int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if(c == '\r' || c == '\t' || c == '"' || c == '\\' || c == '\n' || (c < ' ' || c > '\x7f') || (c == '\b' || c == '\f'))
                {
                    if(builder == null)
                    {
                        builder = new StringBuilder(s.Length + 6);
                    }
                    if(count > 0)
                    {
                        builder.Append(s, startIndex, count);
                    }
                    startIndex = i + 1;
                    count = 0;
                }
                // builder is non-null in every case below, because each of those characters
                // matched the test above.
                switch (c)
                {
                    case '\r':
                        builder.Append(@"\r");
                        continue;

                    case '\t':
                        builder.Append(@"\t");
                        continue;

                    case '"':
                        builder.Append("\\\"");
                        continue;

                    case '\\':
                        builder.Append(@"\\");
                        continue;

                    case '\n':
                        builder.Append(@"\n");
                        continue;

                    case '\b':
                        builder.Append(@"\b");
                        continue;

                    case '\f':
                        builder.Append(@"\f");
                        continue;

                    case '\v':
                        break;
                }
                if (c < ' ' || c > '\x7f')
                {
                    builder.AppendFormat(CultureInfo.InvariantCulture, @"\u{0:x4}", (int) c);
                }
                else
                {
                    count++;
                }
            }

            // Example: for a"b, 'a' starts a run, the quote flushes "a" and appends \", and 'b' is
            // copied below as the final run, giving a\"b.
            string strConvertedStr = s;
            if(builder != null)
            {
                if(count > 0)
                {
                    builder.Append(s, startIndex, count);
                }

                strConvertedStr = builder.ToString();
            }

            return strConvertedStr;
        }
    }
}
