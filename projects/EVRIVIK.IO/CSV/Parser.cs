/*
 * Streams rows from a file, a stream or in-memory text through CsvReader and hands each row that
 * has fields to OnReadNewRow, along with the raw line text. Constructors configure the delimiter
 * and buffer size, then build the reader through InitReader. DoParse drives Read to the end and
 * closes the reader afterwards, while Read, ReadSingle and the indexer allow pulling rows by hand.
 * Two static switches, blank-line skipping and Excel-compliant trimming, apply to every parser in
 * the process.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace EVRIVIK.IO.CSV
{
    public class Parser : IDisposable
    {
        public delegate bool ReadNewRow(string originalLine, List<string> values);
        public event Parser.ReadNewRow OnReadNewRow;

        public static void SetExcelCompliantMode(bool bCompliant)
        {
            CsvReader.SetExcelCompliantMode(bCompliant);
        }
        /// <summary>
        /// Static, so it applies to all parsers, including ones already running.
        /// </summary>
        static bool s_bIgnoreBlankLines = false;
        public static void IgnoreBlankLines(bool bIgnoreBlankLines)
        {
            s_bIgnoreBlankLines = bIgnoreBlankLines;
        }

        #region Constructor
        private int _buffer_size = 10000;
        private char _delimiter = ',';
        private CsvReader _reader;
        
        public Parser(string fileName, char delimiter, int read_buffer_size)
            : this(fileName, null, delimiter, read_buffer_size)
        {
        }
        public Parser(string fileName, Encoding encoding, char delimiter, int read_buffer_size)
        {
            // These fields are set before InitReader, because it passes _buffer_size and
            // _delimiter to the new CsvReader.
            _delimiter = delimiter;
            _buffer_size = read_buffer_size;
            InitReader(fileName, encoding);
        }

        /// <summary>
        /// Overloads without a delimiter or size use a comma and 10000 characters.
        /// </summary>
        public Parser(string FileName)
        {
            InitReader(FileName);
        }
        public Parser(string fileName, Encoding encoding)
        {
            InitReader(fileName, encoding);
        }
        public Parser(Stream stream)
        {
            InitReader(stream);
        }
        public Parser(Stream stream, Encoding encoding)
        {
            InitReader(stream, encoding);
        }
        public Parser(Stream stream, char delimiter, int read_buffer_size)
            : this(stream, null, delimiter, read_buffer_size)
        {
        }
        public Parser(Stream stream, Encoding encoding, char delimiter, int read_buffer_size)
        {
            _delimiter = delimiter;
            _buffer_size = read_buffer_size;
            InitReader(stream, encoding);
        }
        public Parser(StringBuilder sb)
        {
            InitReader(sb);
        }
        public Parser(StringBuilder sb, char delimiter)
        {
            _delimiter = delimiter;
            InitReader(sb);
        }
        /// <summary>
        /// The whole text is held as the reader's buffer, so no refills occur.
        /// </summary>
        public static Parser FromText(string largeText, char delim = ',')
        {
            return new Parser(new StringBuilder(largeText), delim);
        }
        /// <summary>
        /// The reader keeps its own delimiter; _delimiter stays a comma until Separator is set.
        /// </summary>
        public Parser(CsvReader rdr)
        {
            _reader = rdr;
        }
        #endregion

        #region Reader Initialize
        private void InitReader(string fileName)
        {
            InitReader(fileName, null);
        }
        private void InitReader(string fileName, Encoding encoding)
        {
            StreamReader sr = null;
            // A null encoding lets StreamReader detect it from a byte order mark.
            if (encoding == null)
                sr = new StreamReader(fileName, true);
            else
                sr = new StreamReader(fileName, encoding);
            InitReader(sr);
        }
        private void InitReader(Stream stream)
        {
            InitReader(stream, null);
        }
        private void InitReader(Stream stream, Encoding encoding)
        {
            StreamReader sr = null;
            if (encoding == null)
                sr = new StreamReader(stream, true);
            else
                sr = new StreamReader(stream, encoding);
            _reader = new CsvReader(sr, _buffer_size);
            _reader.Delimiter = _delimiter;
        }
        private void InitReader(StreamReader sr)
        {
            _reader = new CsvReader(sr, _buffer_size);
            _reader.Delimiter = _delimiter;            
        }
        private void InitReader(StringBuilder sb)
        {
            _reader = new CsvReader(sb.ToString());
            _reader.Delimiter = _delimiter;
        }
        #endregion

        /// <summary>
        /// Returns the fields of the first line only; later lines are ignored, and an empty string
        /// gives an empty list. Example: a,"b,c" then LF then d gives a and b,c.
        /// </summary>
        public static List<String> ParseSingleLine(string line, char delimiter = ',')
        {            
            CsvReader CSVReader = new CsvReader(line);
            CSVReader.Delimiter = delimiter;
            CSVReader.Read();
            return CSVReader.Values;
        }


        /// <summary>
        /// Returns the next line's fields; at end of input this may be a final line without a line
        /// end, or an empty list.
        /// </summary>
        public List<String> ReadSingle()
        {
            _reader.Read();
            return _reader.Values;
        }

        /// <summary>
        /// Read returns false for the last line when that line has no line end, yet Values may
        /// still hold it. The values are therefore handled after every Read, including the last.
        /// </summary>
        public void DoParse()
        {            
            bool bEOF = true;
            try
            {
                do
                {
                    bEOF = Read();
                    // A bare line end yields one empty field, so it passes this check and is
                    // delivered unless blank lines are ignored.
                    if (_reader.Values.Count > 0)
                    {
                        // With blank lines ignored, a row is skipped only when every field is
                        // empty.
                        if (!s_bIgnoreBlankLines || _reader.Values.Exists(v => !string.IsNullOrEmpty(v)))
                        {
                            if (OnReadNewRow != null)
                                if (!OnReadNewRow(_reader.OriginalLine, _reader.Values))
                                    return;
                        }
                    }
                } while (bEOF);
            }
            finally
            {
                // Runs also when the handler stops the parse or throws, so the source is released
                // on every exit path.
                Close();
            }
        }
        public bool Read()
        {
            if (_reader == null)
                return false;
            return _reader.Read();
        }
        /// <summary>
        /// Once the reader is gone, further calls do nothing, and Read returns false.
        /// </summary>
        public void Close()
        {
            if (_reader == null)
                return;
            _reader.Close();
            _reader = null;            
        }
        public void Dispose()
        {
            Close();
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
    }
}
