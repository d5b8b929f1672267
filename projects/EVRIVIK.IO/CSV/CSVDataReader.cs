/*
 * Reads delimited text line by line as a forward-only IDataReader in which every column is a
 * string. The constructor consumes the first line. With a header, that line becomes the column
 * names. Without one, it is held back as the first data row (flagged by skipRead) and the columns
 * are named Field1..FieldN. Each Read splits the next line with the ParseLine state machine, then
 * FixValues applies Lengths. When input runs out the reader closes itself. RowRead and
 * RowReadCancellable fire after every row that was read and can skip a row or stop reading.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using EVRIVIK.Common;

namespace EVRIVIK.IO.CSV
{
    public class CSVDataReader : IDataReader
    {
        /// <summary>
        /// Null means closed. It is set only when the source had at least one line and is cleared
        /// by Close; Read, IsClosed and the event firing all test it.
        /// </summary>
        private TextReader innerReader;

        /// <summary>
        /// Fields of the current row. Each line is split on its own, so a row can hold more or
        /// fewer entries than fields.
        /// </summary>
        private IList<String> values;
        private readonly IList<String> fields;

        /// <summary>
        /// True only between the constructor and the first Read in no-header mode. While it is set,
        /// GetValue and IsDBNull throw even though values is already filled.
        /// </summary>
        private bool skipRead;
        private readonly char sep;

        /// <summary>
        /// The field initializer is always overwritten by the constructor argument, whose default
        /// is true.
        /// </summary>
        private bool closeReader = false;

        public IList<String> Fields { get { return fields; } }
        public IList<String> Values { get { return values; } }

        /// <summary>
        /// Maximum lengths keyed by field name. A value of 0 or less means no limit. While this is
        /// null, FixValues returns rows untouched, so empty strings also stay "" instead of
        /// becoming null.
        /// </summary>
        public IDictionary<string, int> Lengths { get; set; }


        /// <summary>
        /// The states are: at a field start; inside quotes; just after a quote inside quotes (a
        /// closing quote or the first of a doubled pair); inside unquoted text; and just after a
        /// quote inside unquoted text.
        /// </summary>
        private enum Status
        {
            None,
            QuotedLine,
            QuoteQuotedLine,
            NonQuotedLine,
            QuoteNonQuotedLine
        }

        /// <summary>
        /// Walks the line one character at a time and emits a field at each separator outside
        /// quotes and at the appended sentinel. The result always has at least one entry. For
        /// example, "a""b",x, yields a"b, x and null. Each call sees a single line, so a quoted
        /// field still open at line end is closed by the sentinel.
        /// </summary>
        public static IList<String> ParseLine(String readLine, char sep)
        {
            Status _st = Status.None;
            String _word = null;
            String _joins = null;
            List<string> target = new List<string>();
            // extra char at the end for making either case handled in a same way
            String _line = readLine + "\0";

            for (int i = 0; i < _line.Length; i++)
            {
                char c = _line[i];

                // This is measured on the text collected before the current character. It decides
                // whether to trim, and whether a quote opens a quoted field (after only
                // whitespace) or is taken literally.
                bool nonempty = (_word ?? "").Trim().Length > 0;

                switch (_st)
                {
                    case Status.None:
                        _word = null;
                        _joins = null;
                        if (c == '"')
                        {
                            _st = Status.QuotedLine;
                        }
                        else if (c == sep || c == '\0')
                        {
                            // Nothing between separators gives null. The sentinel after a trailing
                            // separator adds a final null, so "a," yields two entries.
                            target.Add(null);
                        }
                        else
                        {
                            _st = Status.NonQuotedLine;
                            _word += c;
                        }
                        break;
                    case Status.NonQuotedLine:
                        if (c == sep || c == '\0')
                        {
                            // A whitespace-only unquoted field is neither trimmed nor nulled; in
                            // "a,  ,b" the middle entry is two spaces.
                            if (nonempty)
                            {
                                _word = _word.Trim();
                            }
                            target.Add(_word);
                            _joins = null;
                            _word = null;
                            _st = Status.None;
                        }
                        else if (c == '"')
                        {
                            // In ab"c the quote is kept as text. In ' "x"' the leading spaces are
                            // dropped and the field is read as quoted.
                            if (nonempty)
                            {
                                _st = Status.QuoteNonQuotedLine;
                                _joins = "\"";
                            }
                            else
                            {
                                _st = Status.QuotedLine;
                                _word = _word.Trim();
                            }
                        }
                        else
                        {
                            _st = Status.NonQuotedLine;
                            _word += c;
                        }
                        break;
                    case Status.QuoteNonQuotedLine:
                        // The pending quote is added first. A second quote straight after is
                        // swallowed, so a""b gives a"b while a"b stays as it is.
                        _word += _joins;
                        _joins = null;

                        if (c == sep || c == '\0')
                        {
                            _st = Status.None;
                            target.Add(_word);
                            _word = null;
                        }
                        else if (c == '"')
                        {
                            _st = Status.NonQuotedLine;
                        }
                        else
                        {
                            _st = Status.NonQuotedLine;
                            _word += c;
                        }
                        break;
                    case Status.QuotedLine:
                        if (c == '\0')
                        {
                            // Emits an unterminated quoted field as collected. The state is left
                            // unchanged because the sentinel is always the last character.
                            target.Add(_word);
                            _word = null;
                            continue;
                        }
                        if (c == '"')
                        {
                            _st = Status.QuoteQuotedLine;
                            _joins = "\"";
                        }
                        else
                        {
                            _word += c;
                        }
                        break;
                    case Status.QuoteQuotedLine:
                        // Whitespace after a quote is buffered in _joins. It is dropped with the
                        // quote if a separator or the end follows, and kept otherwise.
                        if (Char.IsWhiteSpace(c) && c != sep)
                        {
                            _joins += c;
                        }
                        else if (c == sep || c == '\0')
                        {
                            _st = Status.None;
                            target.Add(_word);
                            _joins = null;
                            _word = null;

                        }
                        else if (c == '"')
                        {
                            _word += _joins;

                            // If _joins is exactly one quote, two quotes were adjacent and one
                            // literal quote is kept. After whitespace, the quote and the spaces
                            // are kept and the new quote becomes pending.
                            if (_joins == "\"")
                            {
                                _st = Status.QuotedLine;
                            }
                            else
                            {
                                _joins = "\"";
                            }
                        }
                        else
                        {
                            // Any other character means the quote was not closing, so "ab"c"
                            // continues as the text ab"c.
                            _word = _word + _joins + c;
                            _joins = null;
                            _st = Status.QuotedLine;
                        }
                        break;
                }
            }
            return target;
        }

        /// <summary>
        /// Changes the list in place and returns it, touching only the first min(vals.Count,
        /// fields.Count) entries. For example, with Lengths["Name"]=3, "Alice" becomes "Ali" and ""
        /// becomes null.
        /// </summary>
        public IList<String> FixValues(IList<String> vals) {
            if (vals == null || Lengths == null) return vals;

            for (int i = 0; i < Math.Min(vals.Count, fields.Count); i++)
            {
                if (String.IsNullOrEmpty(vals[i]))
                {
                    vals[i] = null;
                }
                else if (Lengths.ContainsKey(fields[i]))
                {
                    int l = Lengths[fields[i]];
                    if (l > 0 && vals[i].Length > l) vals[i] = vals[i].Substring(0, l);
                }
            }

            return vals;
        }

        /// <summary>
        /// For an empty source innerReader and fields stay null, so FieldCount is 0 and Read
        /// returns false at once. A separ of 0 selects detection when there is a header and ','
        /// otherwise.
        /// </summary>
        public CSVDataReader(TextReader sr, bool headerLine, char separ, bool closeReader = true)
        {
            this.sep = separ;
            this.closeReader = closeReader;

            if (sr.Peek() >= 0)
            {
                String line = sr.ReadLine();

                if (headerLine)
                {
                    if (sep == 0) sep = DetectSeparator(line);
                    fields = ParseLine(line, sep);
                }
                else
                {
                    if (sep == 0) sep = ',';
                    values = ParseLine(line, sep);

                    fields = new List<string>();
                    // Makes the first Read return the line already parsed here instead of reading
                    // another.
                    skipRead = true;
                    for (int i = 0; i < values.Count; i++)
                    {
                        fields.Add("Field" + (i + 1).ToString());
                    }
                }

                innerReader = sr;
            }

        }

        /// <summary>
        /// Parses the header with each candidate and keeps the one that gives the most fields; ties
        /// keep the earlier candidate. For example, "a|b|c" picks '|'. ParseLine never returns an
        /// empty list, so a header with none of the candidates picks ';', and the repeated ';' can
        /// never win.
        /// </summary>
        public char DetectSeparator(string headerLine)
        {
            string sSep = ";,.;|\t";
            int n = -1;
            char ret = ',';

            foreach(char c in sSep)
            {
                var fields = ParseLine(headerLine ?? "", c);
                if (fields != null && fields.Count > n)
                {
                    n = fields.Count;
                    ret = c;
                }
            }

            return ret;
        }

        #region IDataReader Members

        public void Dispose()
        {
            this.Close();
        }

        public String GetName(int i)
        {
            if (fields == null) throw new IndexOutOfRangeException();
            return fields[i];
        }

        public String GetDataTypeName(int i)
        {
            return "nvarchar";
        }

        public Type GetFieldType(int i)
        {
            return typeof(String);
        }

        public object GetValue(int i)
        {
            // Also throws after end of input, when values is null. An index past a short row fails
            // in the list indexer.
            if (values == null || skipRead) throw new IndexOutOfRangeException();
            return values[i];
        }

        public int GetValues(object[] xvalues)
        {
            if (values == null || xvalues == null) return 0;

            int n = Math.Min(values.Count, xvalues.Length);
            for (int i = 0; i < n; i++) xvalues[i] = values[i];

            return n;
        }

        /// <summary>
        /// The match ignores case. A missing name returns -1, which the string indexer passes on to
        /// GetValue.
        /// </summary>
        public int GetOrdinal(String name)
        {
            if (fields != null)
                for (int i = 0; i < fields.Count; i++)
                {
                    if (String.Equals(name, fields[i], StringComparison.InvariantCultureIgnoreCase)) return i;
                }

            return -1;
        }

        public Boolean GetBoolean(int i)
        {
            // Convert turns a null field into the type's default (false, 0, DateTime.MinValue)
            // instead of throwing, and parses strings with the current culture.
            return Convert.ToBoolean(GetValue(i));
        }

        public Byte GetByte(int i)
        {
            return Convert.ToByte(GetValue(i));
        }

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            throw new NotImplementedException();
        }

        public Char GetChar(int i)
        {
            // Convert.ToChar on a string accepts exactly one character and rejects null.
            return Convert.ToChar((String)GetValue(i));
        }

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            throw new NotImplementedException();
        }

        public Guid GetGuid(int i)
        {
            throw new NotImplementedException();
        }

        public Int16 GetInt16(int i)
        {
            return Convert.ToInt16(GetValue(i));
        }

        public Int32 GetInt32(int i)
        {
            return Convert.ToInt32(GetValue(i));
        }

        public Int64 GetInt64(int i)
        {
            return Convert.ToInt64(GetValue(i));
        }

        public Single GetFloat(int i)
        {
            return Convert.ToSingle(GetValue(i));
        }

        public Double GetDouble(int i)
        {
            return Convert.ToDouble(GetValue(i));
        }

        public string GetString(int i)
        {
            return (String)GetValue(i);
        }

        public decimal GetDecimal(int i)
        {
            return Convert.ToDecimal(GetValue(i));
        }

        public DateTime GetDateTime(int i)
        {
            return Convert.ToDateTime(GetValue(i));
        }

        public IDataReader GetData(int i)
        {
            return null;
        }

        public bool IsDBNull(int i)
        {
            if (values == null || skipRead) throw new IndexOutOfRangeException();
            // True for fields that ParseLine returned as null, and for empty strings that
            // FixValues nulled.
            return values[i] == null;
        }

        public int FieldCount
        {
            get { return fields == null ? 0 : fields.Count; }
        }

        object IDataRecord.this[int i]
        {
            get { return GetValue(i); }
        }

        object IDataRecord.this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        #endregion

        #region IDataReader Members

        public void Close()
        {
            // Can be called more than once. It leaves values in place, but Read returns false
            // afterwards.
            if (innerReader != null)
            {
                if (closeReader) innerReader.Dispose();
                innerReader = null;
            }
        }

        public DataTable GetSchemaTable()
        {
            return null;
        }

        public bool NextResult()
        {
            return false;
        }

        /// <summary>
        /// The first call returns the row parsed in the constructor. At end of input the reader
        /// closes itself through Close, which disposes the source when closeReader is set.
        /// </summary>
        public bool Read()
        {
            if (innerReader != null)
            {
                // Delivers the header-less first row, which was parsed in the constructor.
                if (skipRead)
                {
                    values = FixValues(values);
                    skipRead = false;
                }
                else if (innerReader.Peek() >= 0) {
                    String line = innerReader.ReadLine();
                        values = FixValues(ParseLine(line, sep));
                }
                else
                {
                    Close();
                    values = null;
                }
            }

            if (innerReader != null)
            {
                // Copies the handlers to locals so the null checks and calls see the same
                // delegates.
                Action<IDataReader, int> ev = RowRead;
                System.Func<IDataReader, int, bool?> evc = RowReadCancellable;

                if (ev != null) ev(this, (values == null ? -1 : values.Count));
                if (evc != null)
                {


                    var retVal = evc(this, (values == null ? -1 : values.Count));
                    // A null result drops this row by reading the next one recursively, one stack
                    // frame per skipped row.
                    if (!retVal.HasValue)
                    {
                        return Read();
                    }

                    if (!retVal.Value)
                    {
                        // False ends the loop for the caller but leaves the reader open. True, or
                        // no handler, delivers the row.
                        return false;
                    }
                }
            }

            return (innerReader != null);
        }

        public int Depth
        {
            get { return 0; }
        }

        public bool IsClosed
        {
            get { return innerReader == null; }
        }

        public int RecordsAffected
        {
            get { return -1; }
        }

        #endregion

        /// <summary>
        /// Both events receive the reader and the number of values in the row just read.
        /// </summary>
        public event Action<IDataReader, int> RowRead;
        public event System.Func<IDataReader, int, bool?> RowReadCancellable;
    }
}
