/*
 * Parses a delimited file row by row with its own nested CsvReader. Inside this class, that reader
 * shadows the namespace's CsvReader and treats quotes, spaces and line ends differently. DoParse
 * calls Read until it returns false, copies each row's fields into one shared list and passes that
 * list to OnReadNewRow. It stops early when the handler returns false and closes the reader either
 * way. The file is opened with Encoding.Default and without byte order mark detection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace EVRIVIK.IO.CSV
{
    public class LegacyParser
    {
        public delegate bool ReadNewRow(List<string> values);
        public event LegacyParser.ReadNewRow OnReadNewRow;        

        private int _buffer_size = 10000;
        private char _delimiter = ',';
        private CsvReader _reader;
        private string m_FileName;

        /// <summary>
        /// One list is reused for every row and cleared before each one, so a handler that keeps it
        /// must copy it.
        /// </summary>
        List<string> values = new List<string>();

        public LegacyParser(string FileName, char delimiter, int read_buffer_size)
        {
            _delimiter = delimiter;
            _buffer_size = read_buffer_size;
            m_FileName = FileName;
            // read_buffer_size is used both for the StreamReader and for the nested reader's
            // character buffer.
            var sr = new StreamReader(m_FileName, Encoding.Default, false, _buffer_size);            

            _reader = new CsvReader(sr, _buffer_size);
            _reader.Delimiter  = _delimiter;
            
        }
        public LegacyParser(string FileName)
        {
            m_FileName = FileName;
            var sr = new StreamReader(m_FileName, Encoding.Default, false, _buffer_size);

            _reader = new CsvReader(sr, _buffer_size);
            _reader.Delimiter = _delimiter;
            
        }

        public void DoParse()
        {          
           try
           {
               while (_reader.Read())
               {
                   values.Clear();

                   for (int iCtr = 0; iCtr < _reader.FieldCount; iCtr++)
                        values.Add(_reader[iCtr]);
                    
                    // Rows with no fields are still passed on. A handler returning false ends the
                    // loop, and the finally block closes the file.
                    if (OnReadNewRow != null)
                        if (!OnReadNewRow(values))
                            return;
               }                
           }
           finally
           {
               _reader.Close();
           }
           
        }
        /// <summary>
        /// Read and the indexer work without DoParse; the indexer returns fields of the last row
        /// read.
        /// </summary>
        public bool Read()
        {
            return _reader.Read();
        }
        public void Close()
        {
            _reader.Close();
        }        
        public string this[int i]
        {
            get
            {
                return _reader[i];
            }
        }
        public char Separator
        {
            get
            {
                return _delimiter;
            }
            // The value is also pushed into the reader, so the next Read splits on it.
            set
            {
                _delimiter = value;
                _reader.Delimiter = _delimiter;
            }
        }
        public char QuoteChar
        {
            get
            {
                return _reader.QuoteChar;
            }
            set
            {
                _reader.QuoteChar = value;
            }
        }
        public int FieldCount
        {
            get
            {
                return _reader.FieldCount;
            }
        }
        private class CsvReader
        {
            private TextReader _r;
            private char[] _buffer;
            private int _pos;
            private int _used;
            private const int EOF = 0xffff;
            private char _colDelim = ',';
            private char _quoteChar = '\"';
            /// <summary>
            /// Each field is kept as its token's StringBuilder, and the indexer turns it into text.
            /// </summary>
            private List<StringBuilder> _values;
            /// <summary>
            /// Records what the previous character was: Initial at row start, Delimiter after a
            /// delimiter, Quote after a quote, Space after unquoted whitespace, and Text otherwise.
            /// The quote rules in Read depend on it.
            /// </summary>
            private ReaderState state;

            public CsvReader(Uri location, string proxy, int bufsize)
            {
                if (location.IsFile)
                {
                    _r = new StreamReader(location.LocalPath, true);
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
                    _r = new StreamReader(strm, true);
                }
                _buffer = new char[bufsize];
                _values = new List<StringBuilder>();
            }
            public CsvReader(Stream stm, int bufsize)
            {
                _r = new StreamReader(stm, true);
                _buffer = new char[bufsize];
                _values = new List<StringBuilder>();
            }
            public CsvReader(TextReader stm, int bufsize)
            {
                _r = stm;
                _buffer = new char[bufsize];
                _values = new List<StringBuilder>();
            }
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
            public int FieldCount
            {
                get
                {
                    return _values.Count;
                }
            }
            public string this[int i]
            {
                get
                {
                    return (_values[i]).ToString();
                }
            }
            public void Close()
            {
                _r.Close();
            }
            private enum ReaderState
            {
                Initial,
                Text,
                Quote,
                Space,
                Delimiter
            }
            private class Token
            {
                private StringBuilder m_value;
                public bool Quoted;
                /// <summary>
                /// Stays true until a non-whitespace character is appended. Read uses it to avoid
                /// adding an empty token at a line end or at end of input when the row has no
                /// fields yet.
                /// </summary>
                private bool m_WhiteSpacesOnly = true;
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
                    if (m_WhiteSpacesOnly)
                    {
                        if (!Char.IsWhiteSpace(ch))
                        {
                            m_WhiteSpacesOnly = false;
                        }
                    }
                    m_value.Append(ch);
                }
                public StringBuilder Value
                {
                    get
                    {
                        return m_value;
                    }
                }
                public bool WhiteSpacesOnly
                {
                    get
                    {
                        return m_WhiteSpacesOnly;
                    }
                }
            }
            /// <summary>
            /// Reads one row into _values and returns true, or returns false once no non-whitespace
            /// character is left. Leading whitespace, blank lines included, is skipped, a null
            /// character is treated like end of input, and unquoted values keep their spaces.
            /// Example with commas: "a""b",c then LF gives a"b and c.
            /// </summary>
            public bool Read()
            {
                // Counts quotes seen inside a quoted field since the last reset. A count of 1
                // right after a quote marks a possible closing quote; a count of 2 with the
                // previous character also a quote marks a doubled quote.
                int iQuoteCount = 0;
                state = ReaderState.Initial;

                _values.Clear();
                char ch = ReadChar();

                while (Char.IsWhiteSpace(ch))
                {
                    ch = ReadChar();
                }

                if (ch == 0)
                {
                    return false;
                }
                Token tok = new Token("", false);

                while (ch != 0)
                {
                    if (ch == _quoteChar)
                    {
                        iQuoteCount++;
                        // A quote opens a quoted field only at row start or right after a
                        // delimiter. After spaces or text it is kept as a literal, so in a, "b"
                        // the second field is a space, quote, b, quote.
                        if (!tok.Quoted && (state == ReaderState.Initial || state == ReaderState.Delimiter))
                        {
                            // The opening quote is neither counted nor stored.
                            iQuoteCount--;
                            tok.Quoted = true;
                        }
                        else if (state == ReaderState.Quote)
                        {
                            // Two quotes in a row store one literal quote and reset the count.
                            // This is the only place a quote is stored inside a quoted field.
                            if (tok.Quoted && iQuoteCount == 2)
                            {
                                tok.Append(ch);
                                iQuoteCount = 0;
                            }
                        }
                        if (!tok.Quoted)
                        {
                            tok.Append(ch);
                        }
                        state = ReaderState.Quote;
                    }
                    else if (ch == _colDelim)
                    {
                        if (tok.Quoted)
                        {
                            // Inside a quoted field, a delimiter ends the field only right after a
                            // single closing quote; otherwise it is part of the value.
                            if (state == ReaderState.Quote)
                            {
                                if (iQuoteCount == 1)
                                {
                                    iQuoteCount = 0;
                                    _values.Add(tok.Value);
                                    tok = new Token("", false);
                                }
                                else
                                {
                                    tok.Append(ch);
                                }
                            }
                            else
                            {
                                tok.Append(ch);
                            }
                            state = ReaderState.Delimiter;
                        }
                        else
                        {
                            if (!tok.Quoted)
                            {
                                // An unquoted field ends at every delimiter and keeps any spaces.
                                _values.Add(tok.Value);
                                tok = new Token("", false);
                                state = ReaderState.Delimiter;
                            }
                        }
                    }
                    else if (Char.IsWhiteSpace(ch))
                    {
                        if (tok.Quoted)
                        {
                            if ((state == ReaderState.Quote))
                            {
                                if (iQuoteCount == 1)
                                {
                                    // A CR or LF right after the closing quote ends both the field
                                    // and the row. Any other whitespace there, and line breaks
                                    // elsewhere inside the quotes, become part of the value.
                                    if (ch == '\r' || ch == '\n')
                                    {
                                        _values.Add(tok.Value);
                                        return true;
                                    }
                                }
                            }
                            tok.Append(ch);
                        }
                        else
                        {
                            // An unquoted CR or LF ends the row. With CR+LF, the LF is left for
                            // the next Read, which skips it as leading whitespace.
                            if (ch == '\r' || ch == '\n')
                            {
                                // An empty trailing field is kept only when the row already has
                                // fields, so a, then LF yields two fields, the second one empty.
                                if (_values.Count != 0 || !tok.WhiteSpacesOnly)
                                {
                                    _values.Add(tok.Value);
                                }
                                return true;
                            }
                            tok.Append(ch);
                            state = ReaderState.Space;
                        }
                    }
                    else
                    {
                        tok.Append(ch);
                        state = ReaderState.Text;
                    }
                    ch = ReadChar();
                }
                // At end of input the last field is added the same way. A row found here returns
                // true, and the next call returns false.
                if (_values.Count != 0 || !tok.WhiteSpacesOnly)
                {
                    _values.Add(tok.Value);
                }                
                if (ch == 0 && _values.Count == 0)
                {
                    return false;
                }
                
                return true;
            }
            /// <summary>
            /// Refills the buffer once it is consumed; an empty read yields a null character, which
            /// Read takes as end of input.
            /// </summary>
            private char ReadChar()
            {
                if (_pos == _used)
                {
                    _pos = 0;
                    _used = _r.Read(_buffer, 0, _buffer.Length);
                }
                if (_pos == _used)
                {
                    return '\0';
                }
                return _buffer[_pos++];
            }
        }
    }
}
