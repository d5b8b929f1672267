using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EVRIVIK.Common
{
    /// <summary>
    /// A compiled pattern with helpers for named groups and substitution.
    /// </summary>
    public class RegexAssistant : IDisposable
    {
        public const RegexOptions MultiLine = RegexOptions.Multiline;

        public delegate string ResolveMatchHandler(Match m);

        private readonly Regex m_Regex;

        public RegexAssistant(string pattern) : this(pattern, RegexOptions.None) { }

        /// <summary>
        /// With matchComplete the pattern must match the whole input.
        /// </summary>
        public RegexAssistant(string pattern, bool matchComplete) : this(matchComplete ? "^(?:" + pattern + ")$" : pattern) { }

        /// <summary>
        /// Patterns are written spread over lines, with \x20 for a space, so white space in them is
        /// ignored.
        /// </summary>
        public RegexAssistant(string pattern, RegexOptions options) { m_Regex = new Regex(pattern, options | RegexOptions.IgnorePatternWhitespace); }

        public Match Match(string input) { return m_Regex.Match(input); }

        /// <summary>
        /// The values of the named groups, or null when the input does not match. A group that
        /// took no part in the match gives "".
        /// </summary>
        public Dictionary<string, string> Match(string input, params string[] groups)
        {
            Match m = m_Regex.Match(input);
            if (!m.Success) return null;
            var ret = new Dictionary<string, string>();
            foreach (string g in groups) ret[g] = m.Groups[g].Value;
            return ret;
        }

        public MatchCollection Matches(string input) { return m_Regex.Matches(input); }

        public bool IsMatch(string input) { return m_Regex.IsMatch(input); }

        /// <summary>
        /// Replaces every match with the text the resolver returns for it.
        /// </summary>
        public string Substitute(string input, ResolveMatchHandler resolver) { return m_Regex.Replace(input, new MatchEvaluator(resolver)); }

        /// <summary>
        /// Holds no unmanaged resources; kept so callers can scope it with using.
        /// </summary>
        public void Dispose() { }
    }
}
