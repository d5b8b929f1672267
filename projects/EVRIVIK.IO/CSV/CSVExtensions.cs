/*
 * Extension methods that turn a string list, or a token collection's field names and values, into
 * delimited CSV text through CSVRendering.EncodeLine with the shared default quoting options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EVRIVIK.IO.CSV
{
    public static class CSVExtensions
    {
        public static String ToCSV(this List<String> strings, Char delim = ',')
        {
            return CSVRendering.EncodeLine(strings, delim);
        }

        public static String ToCSV(this Common.TokensCollectionAssistant tokens, Boolean firstLineAsHeader = false, Char delim = ',') 
        {
            var fields = tokens.Fields;
            var vals = tokens.Values;

            var sb = new StringBuilder();
            if (firstLineAsHeader)
            {
                sb.AppendLine(fields.ToCSV(delim));
            }
            // Without a header the result is one line with no trailing newline; with a header,
            // both lines end in a newline.
            sb.Append(vals.ToCSV(delim));
            if (firstLineAsHeader)
            {
                sb.AppendLine();
            }

            return sb.ToString();
        }
    }
}
