using System;
using System.Text;
using EVRIVIK.Common;

namespace EVRIVIK.Logging.Output
{
    /// <summary>
    /// The text form of a log entry shared by the text targets (files, console, trace, event log,
    /// e-mail, string buffers): a prefix of time, thread, principal and identity as the log's
    /// prefix options ask, the level, the headline (category and subject), an optional context line
    /// and the details, wrapped in the given details prefix and suffix.
    /// </summary>
    public static class CommonPrefixing
    {
        public class TextOutputElements
        {
            public string Prefix = "";
            public string Level = "";
            public string Headline = "";
            public string Details = "";
            public string ExtraContextLine = "";
        }

        public static TextOutputElements PrepareOutputLineElements(WriteRequest req, string strDetailsPrefix, string strDetailsSuffix)
        {
            req.NormalizeContent();
            TextOutputElements elements = new TextOutputElements();

            StringBuilder sb = new StringBuilder();
            if (req.UseTimestamp)
                sb.Append(req.RequestTime.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ');
            if (req.UseThread)
                sb.Append('[').Append(req.RequestThread.ToString("X8")).Append("] ");
            if (req.UsePrincipal && req.PrincipalWidth > 0 && req.RequestThreadPrincipal.IsNotEmpty())
                sb.Append(req.RequestThreadPrincipal.PadRight(req.PrincipalWidth)).Append(' ');
            if (req.IdentityWidth > 0 && req.RequestThreadIdentity.IsNotEmpty())
                sb.Append(req.RequestThreadIdentity.PadRight(req.IdentityWidth)).Append(' ');
            elements.Prefix = sb.ToString().TrimEnd();

            if (req.Level != LoggingLevel.Undefined)
                elements.Level = req.Level.ToString().PadRight(Math.Max(req.LevelPadding, 0));

            elements.Headline = req.Category.IsNotEmpty() ? req.Category + ": " + req.Subject : req.Subject;

            if (req.Details.IsNotEmpty())
                elements.Details = strDetailsPrefix + req.Details + strDetailsSuffix;

            if (req.Context != null && (req.Context.Type.IsNotEmpty() || req.Context.Ref.IsNotEmpty()))
                elements.ExtraContextLine = "Context: " + req.Context.Type + " " + req.Context.Ref;

            return elements;
        }

        public static string PrepareOutputLineForTextOutput(WriteRequest req, string strDetailsPrefix, string strDetailsSuffix)
        {
            TextOutputElements elements = PrepareOutputLineElements(req, strDetailsPrefix, strDetailsSuffix);

            StringBuilder sb = new StringBuilder();
            foreach (string part in new[] { elements.Prefix, elements.Level, elements.Headline })
            {
                if (part.IsNullOrEmpty()) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(part);
            }
            if (elements.ExtraContextLine.IsNotEmpty())
                sb.Append(Environment.NewLine).Append(elements.ExtraContextLine);
            if (elements.Details.IsNotEmpty())
                sb.Append(Environment.NewLine).Append(elements.Details);
            return sb.ToString();
        }
    }
}
