/*
 * Encodes strings as CSV fields and lines. EncodeField escapes one value according to a
 * QuotingOptions setting, EncodeLine encodes each token of a list that way, and _Line joins the
 * results with the delimiter. Overloads that omit the delimiter use a comma, and those that omit
 * the options read the static FieldValueQuotingOptions, so assigning that field changes every such
 * call; left unassigned it holds Default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using EVRIVIK.Common;

namespace EVRIVIK.IO.CSV
{
    public class CSVRendering
    {
        /// <summary>
        /// Global default options use when rendering DataTable and other data into CSV.
        /// </summary>
        public static CSVRendering.QuotingOptions FieldValueQuotingOptions;

        public static string EncodeField(string fieldValue)
        {
            return EncodeField(fieldValue, ',', FieldValueQuotingOptions);
        }

        public static string EncodeField(string fieldValue, char delim)
        {
            return EncodeField(fieldValue, delim, FieldValueQuotingOptions);
        }

        /// <summary>
        /// Returns an empty string when IsNotEmpty rejects the value. Otherwise it copies each
        /// character, doubling quote characters, and wraps the result in double quotes when
        /// QuoteAlways is set or some character triggers quoting. With Default and ',', a,b becomes
        /// "a,b", and say "hi" becomes "say ""hi""" because the space and the quotes both trigger.
        /// </summary>
        public static string EncodeField(string fieldValue, char delim, CSVRendering.QuotingOptions options)
        {
            char quote = '"';

            if (fieldValue.IsNotEmpty())
            {
                bool quoting = options == CSVRendering.QuotingOptions.QuoteAlways;

                char[] chars = fieldValue.ToCharArray();
                StringBuilder sb = new StringBuilder(chars.Length + 10);

                // Delimiter and quote characters trigger quoting unless the option is NeverQuote;
                // CR and LF also stop triggering under QuoteIfDelimiterOnly; spaces and tabs
                // trigger only under Default, QuoteAlways or QuoteWithWhiteSpace.
                bool quoteWithWhiteSpace = options.NotIn(CSVRendering.QuotingOptions.NeverQuote);
                bool quoteWithDoubleQuotes = options.NotIn(CSVRendering.QuotingOptions.NeverQuote);
                bool quoteWithDelimeter = options.NotIn(CSVRendering.QuotingOptions.NeverQuote);
                bool QuoteWithCRLF = options.NotIn(CSVRendering.QuotingOptions.NeverQuote, CSVRendering.QuotingOptions.QuoteIfDelimiterOnly);
                bool quoteWithMoreOptions = options.In(CSVRendering.QuotingOptions.Default, CSVRendering.QuotingOptions.QuoteAlways, CSVRendering.QuotingOptions.QuoteWithWhiteSpace);

                foreach (char ch in chars)
                {
                    if ((Char.IsWhiteSpace(ch) && quoteWithMoreOptions)
                     || (ch.Equals('\t') && quoteWithMoreOptions)
                     || (ch.Equals('\r') && QuoteWithCRLF)
                     || (ch.Equals('\n') && QuoteWithCRLF)
                     || (ch.Equals(delim) && quoteWithDelimeter))
                    {
                        quoting = true;
                    }
                    if (ch.Equals(quote))
                    {
                        if (quoteWithDoubleQuotes)
                        {
                            sb.Append(ch);
                        }
                        // This assigns rather than ORs, but quoteWithWhiteSpace is false only
                        // under NeverQuote, where nothing else sets quoting. A quote character
                        // therefore forces quoting under every other option, and under NeverQuote
                        // it is neither doubled nor quoted.
                        quoting = quoteWithWhiteSpace;
                    }
                    sb.Append(ch);
                }
                // A value equal to ID in any case, such as id, is quoted even under NeverQuote.
                if (sb.ToString().Equals("ID", StringComparison.InvariantCultureIgnoreCase))
                {
                    quoting = true;
                }

                if (quoting)
                {
                    sb.Insert(0, quote);
                    sb.Append(quote);
                }

                fieldValue = sb.ToString();
            }
            else
            {
                fieldValue = "";
            }
            return fieldValue;
        }


        public static string EncodeLine(List<string> tokens)
        {
            return EncodeLine(tokens, ',');
        }

        public static string EncodeLine(List<string> tokens, char delim)
        {
            return EncodeLine(tokens, delim, FieldValueQuotingOptions);
        }

        public static string EncodeLine(List<string> tokens, char delim, CSVRendering.QuotingOptions options)
        {
            List<string> fields = new List<string>();
            foreach (string field in tokens)
            {
                fields.Add(EncodeField(field, delim, options));
            }
            return _Line(fields, delim);
        }

        /// <summary>
        /// Puts the delimiter before every token after the first, so a, b, c gives a,b,c and an
        /// empty list gives an empty string.
        /// </summary>
        internal static string _Line(List<string> tokens, char delim)
        {
            StringBuilder sb = new StringBuilder();

            bool first = false;
            foreach (string token in tokens)
            {
                if (first) { sb.Append(delim); }
                sb.Append(token);
                first = true;
            }
            return sb.ToString();
        }

        /// <summary>
        /// QuoteIfMultiLine and QuoteIfDelimiterOnly differ only in that CR or LF triggers quoting
        /// under the first; neither quotes for spaces or tabs.
        /// </summary>
        public enum QuotingOptions
        {
            Default,
            NeverQuote,
            QuoteIfDelimiterOnly,
            QuoteIfMultiLine,
            QuoteWithWhiteSpace,
            QuoteAlways
        }
        
    }


}
