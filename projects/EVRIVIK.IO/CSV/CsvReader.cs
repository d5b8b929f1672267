/*
 * Splits character input into rows of string fields, one row per Read call. It handles quoted
 * fields, doubled quotes inside quotes, a configurable delimiter and quote character, and CR, LF
 * or CR+LF line ends. The constructors only choose the source: a local file or web response, a
 * stream, a TextReader, or a single string held entirely in the buffer. ReadChar refills the
 * buffer from the TextReader on demand, and Read walks those characters through a small state
 * machine, filling Values and OriginalLine for the row it ends on.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Collections.Generic;
using System.Linq;

namespace EVRIVIK.IO.CSV
{
    public class CsvReader
    {

        #region Constructor

        private TextReader _r;
        private char[] _buffer;
        private int _pos;
        private int _used;
        private const int EOF = 0xffff;
        private char _colDelim = ',';
        private char _quoteChar = '\"';
        private List<string> _values;
        private StringBuilder _originalInput;
        
        /// <summary>
        /// Sets a static flag on Token, so it changes trimming for every reader in the process:
        /// compliant mode keeps spaces around unquoted values, non-compliant mode trims them.
        /// </summary>
        public static void SetExcelCompliantMode(bool bCompliant)
        {
            CsvReader.Token.s_bSkipLeadingSpaces = !bCompliant;
        }
        public CsvReader(Uri location, string proxy, int bufsize)
            : this(location, null, proxy, bufsize)
        {
        }

        /// <summary>
        /// A file URI is opened directly. Any other URI is fetched with WebRequest, which uses the
        /// proxy only when it is non-empty and sends the process's default credentials. A null
        /// encoding makes StreamReader detect it from a byte order mark.
        /// </summary>
        public CsvReader(Uri location, Encoding encoding, string proxy, int bufsize)
        {
            if (location.IsFile)
            {
                if (encoding == null)
                    _r = new StreamReader(location.LocalPath, true);
                else
                    _r = new StreamReader(location.LocalPath, encoding);                    
            }
            else
            {
                System.Net.WebRequest req = System.Net.WebRequest.Create(location);
                if (proxy != null && proxy != "")
                {
                    req.Proxy = new System.Net.WebProxy(proxy);
                }
                req.Credentials = System.Net.CredentialCache.DefaultCredentials;
                Stream strm = req.GetResponse().GetResponseStream();
                if (encoding == null)
                    _r = new StreamReader(strm, true);
                else
                    _r = new StreamReader(strm, encoding);
            }
            // bufsize sets how many characters each refill in ReadChar asks the TextReader for.
            _buffer = new char[bufsize];
        }

        public CsvReader(Stream stm, Encoding encoding, int bufsize)
        {
            if (encoding == null)
                _r = new StreamReader(stm, true);
            else
                _r = new StreamReader(stm, encoding);
            _buffer = new char[bufsize];
        }

        public CsvReader(Stream stm, int bufsize)
            :this(stm, null, bufsize)
        {            
        }
        public CsvReader(TextReader stm, int bufsize)
        {
            _r = stm;
            _buffer = new char[bufsize];            
        }
        /// <summary>
        /// The whole string becomes the buffer and _used marks it full, so with no TextReader
        /// ReadChar just walks the array and reports end of input at its end; Close has nothing to
        /// release.
        /// </summary>
        public CsvReader(string strLine)
        {
            _r = null;
            _buffer = strLine.ToCharArray();
            _used = _buffer.Length;         
        }

        #endregion





        public TextReader Reader
        {
            get
            {
                return _r;
            }
        }
        public char QuoteChar
        {
            get
            {
                return _quoteChar;
            }
            set
            {
                _quoteChar = value;
            }
        }
        public char Delimiter
        {
            get
            {
                return _colDelim;
            }
            set
            {
                _colDelim = value;
            }
        }
        /// <summary>
        /// FieldCount, Values and OriginalLine come from the last Read, and their backing fields
        /// are null before the first one. Read builds a new list each time, so a list kept from one
        /// row is not changed by the next.
        /// </summary>
        public int FieldCount
        {
            get
            {
                return _values.Count;
            }
        }
        public List<string> Values
        {
            get
            {
                return _values;
            }
        }
        public string OriginalLine
        {
            get
            {
                return _originalInput.ToString();
            }
        }
        public string this[int i]
        {
            get
            {
                return (_values[i]);
            }
        }
        public void Close()
        {
            if (_r == null)
                return;
            _r.Close();
            _r = null;
        }

        /// <summary>
        /// Accumulates the characters of one field. Quoted marks a field opened by a quote; only
        /// unquoted values are trimmed, and only while s_bSkipLeadingSpaces is set.
        /// </summary>
        class Token
        {
            public static bool s_bSkipLeadingSpaces = false;
            private StringBuilder m_value;
            public bool Quoted;

            public Token(string val, bool quoted)
            {
                m_value = new StringBuilder(val);
                Quoted = quoted;
            }
            public Token()
            {
                m_value = new StringBuilder("");
                Quoted = false;
            }

            public void Append(char ch)
            {
                m_value.Append(ch);
            }

            public string Value
            {
                get
                {
                    string s = m_value.ToString();
                    if (!Quoted && s_bSkipLeadingSpaces)
                        return s.Trim();
                    return s;
                }
            }

            public void FinishToken(List<string> values)
            {
                values.Add(this.Value);
                m_value = new StringBuilder();
            }
            /// <summary>
            /// True when Value is empty. With trimming on, that includes a token of only spaces, so
            /// a quote after a delimiter and spaces still opens a quoted field; with trimming off,
            /// the spaces make this false and the quote is kept as text.
            /// </summary>
            public bool IsWhiteSpaceOnly
            {
                get
                {
                    return Value.Length == 0;
                }
            }
        }

        /// <summary>
        /// Reads one line into Values and returns true when the line ended on an LF outside quotes.
        /// At end of input it returns false, but a final line without a line end is still left in
        /// Values, so callers check Values after a false result too. Example with commas: "a""b",c
        /// then LF gives a"b and c.
        /// </summary>
        public bool Read()
        {
            _values = new List<string>();
            _originalInput = new StringBuilder();
            // The row starts with an open unquoted token, so a line beginning with a delimiter
            // yields an empty first field and a bare LF yields one empty field.
            Token tok = new Token();
            // Set by the first non-null character, so an empty remainder of input adds no field at
            // the end.
            bool bTokenStarted = false;

            bool bInsideQuote = false;
            // bQuoteJustEnded is set by a quote inside a quoted field, and the next character
            // decides whether it was an escaped quote or the closing one. bTokenizing turns false
            // after a closing quote, so text between that quote and the next delimiter is dropped:
            // "ab"c,d reads as ab and d.
            bool bQuoteJustEnded = false;
            bool bSawCR = false;
            bool bTokenizing = true;

            bool bEOF = false;

            for (char ch = ReadChar(ref bEOF); !bEOF; ch = ReadChar(ref bEOF))
            {
                // Null characters are skipped and do not appear in OriginalLine.
                if (ch == 0)
                    continue;

                _originalInput.Append(ch);
                bTokenStarted = true;
                // A CR is held back until the next character. Before an LF outside quotes it is
                // dropped as part of the line end; inside quotes it is restored ahead of the LF;
                // before anything else it is kept as data in the current token.
                if (bSawCR)
                {
                    bSawCR = false;
                    if (ch != '\n')
                    {
                        if (tok != null)
                            tok.Append('\r');
                    }
                    else if (bInsideQuote)
                    {
                        // Had CR+LF inside a quoted value, so restore state and keep accumulating
                        tok.Append('\r');
                    }
                }
                else if (bQuoteJustEnded)
                {
                    bQuoteJustEnded = false;
                    // Two quotes in a row inside a quoted field stand for one literal quote; the
                    // second one is consumed here.
                    if (ch == _quoteChar)
                    {
                        tok.Append(ch);
                        continue;
                    }
                    // Any other character after a closing quote ends the field, and that character
                    // is then handled below; a delimiter, for example, finds tok null and only
                    // starts the next token.
                    bInsideQuote = false;
                    bTokenizing = false;
                    tok.FinishToken(_values);
                    tok = null;
                }

                if (ch == _quoteChar)
                {
                    if (bInsideQuote)
                    {
                        bQuoteJustEnded = true;
                    }
                    else if (bTokenizing)
                    {
                        if (tok == null)
                        {
                            tok = new Token();
                            tok.Quoted = true;
                            bInsideQuote = true;
                        }
                        else if (tok.IsWhiteSpaceOnly)
                        {
                            // A quote after a delimiter, or after spaces that trimming removes,
                            // discards those spaces and opens a quoted field.
                            tok = new Token();
                            tok.Quoted = true;
                            bInsideQuote = true;
                        }
                        else
                        {
                            // A quote in the middle of unquoted text is kept literally.
                            tok.Append(ch);
                        }
                    }
                }
                else if (ch == _colDelim)
                {
                    if (bInsideQuote)
                    {
                        tok.Append(ch);
                    }
                    else
                    {
                        if (tok != null)
                        {
                            tok.FinishToken(_values);
                            tok = null;
                        }
                        bTokenizing = true;
                        tok = new Token();
                    }
                }
                else if (ch == '\r')
                {
                    bSawCR = true;
                }
                else if (ch == '\n')
                {
                    if (bInsideQuote)
                    {
                        tok.Append(ch);
                    }
                    else
                    {
                        // tok is null here when the line ended right after a closing quote,
                        // because that field was already added.
                        if (tok != null)
                            tok.FinishToken(_values);
                        return true;
                    }
                }
                else if (Char.IsWhiteSpace(ch))
                {
                    // Whitespace between a closing quote and the next delimiter is dropped, since
                    // tok is null there.
                    if (tok != null)
                        tok.Append(ch);
                }
                else if (bTokenizing)
                {
                    if (tok == null)
                        tok = new Token();
                    tok.Append(ch);
                }
            }
            // At end of input the unfinished token is added, and a CR that was still pending is
            // kept as data.
            if (tok != null && bTokenStarted)
            {
                if (bSawCR)
                    tok.Append('\r');
                tok.FinishToken(_values);
                tok = null;
            }
            return false;
        }

        /// <summary>
        /// Refills the buffer only when it is fully consumed. A zero-character read from the
        /// TextReader, or reaching the end of a string buffer, sets bEOF and returns a null
        /// character, which ends Read's loop.
        /// </summary>
        private char ReadChar(ref bool bEOF)
        {
            if (_r != null)
            {
                if (_pos == _used)
                {
                    _pos = 0;
                    _used = _r.Read(_buffer, 0, _buffer.Length);
                }
            }
            if (_used == _pos)
            {
                bEOF = true;
                return '\0';
            }
            return _buffer[_pos++];
        }
    }
}
