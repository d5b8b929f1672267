/*
 * Stores a delimited-file connection's settings as string attributes in the base connection info
 * under four keys, and exposes them as typed properties. The delimiter is stored as a
 * DelimiterCharacter name and mapped to and from its character. The encoding is stored as a key
 * into a fixed table of encodings. Validate adds file-name and delimiter checks on top of the base
 * checks, and Encoding resolves the stored key each time it is read.
 */
using System.Collections.Generic;
using System.Text;
using EVRIVIK.Common;
using DaltaLio.DL.DataAccess;


namespace DaltaLio.DL.CSV.DataAccess
{
	public class CSVConnectionInfo : DAConnectionInfo
	{
        /// <summary>
        /// Each property reads and writes the base indexer under one of these keys, so changing a
        /// key changes which stored value the property sees.
        /// </summary>
        private const string AttrFileName = "file_name";
        private const string AttrFirstRow = "first_row_as_header";
        private const string AttrDelimiter = "delimiter";
        private const string AttrEncoding = "encoding";

		internal CSVConnectionInfo()
		{
		}

        /// <summary>
        /// The delimiter is assigned through its property, so a character outside the four
        /// supported ones leaves the delimiter attribute unset.
        /// </summary>
        internal CSVConnectionInfo(string strFile, bool bFirstRowAsHeader, char chDelimiter, string encoding)
        {
            FileName = strFile;
            FirstRowAsHeader = bFirstRowAsHeader;
            Delimiter = chDelimiter;
            EncodingSelection = encoding;
        }

		internal CSVConnectionInfo(string strConnectionString) : base(strConnectionString)
		{
		}

        public string FileName
        {
            get { return base[AttrFileName]; }
            set { base[AttrFileName] = value; }
        }

        public string EncodingSelection
        {
            get { return base[AttrEncoding]; }
            set { base[AttrEncoding] = value; }
        }

        public bool FirstRowAsHeader
        {
            get { return (bool)(ValueAssistant)EVRIVIK.Common.StringValue.Get(base[AttrFirstRow]); }
            set { base[AttrFirstRow] = EVRIVIK.Common.ObjectValue.Get(value).TextValue; }
        }

        public enum DelimiterCharacter { Comma, Tab, Semicolon, Pipe };
        public char Delimiter
        {
            get
            {
                // A stored name that matches no case ends at (char)0 below, which Validate reports
                // as a missing delimiter.
                switch ((DelimiterCharacter)EVRIVIK.Common.StringValue.Get(base[AttrDelimiter]).ToEnum(typeof(DelimiterCharacter)))
                {
                    case DelimiterCharacter.Comma:
                        return ',';

                    case DelimiterCharacter.Tab:
                        return '\t';

                    case DelimiterCharacter.Pipe:
                        return '|';

                    case DelimiterCharacter.Semicolon:
                        return ';';
                }
                return (char)0;
            }
            set
            {
                DelimiterCharacter dc;

                switch (value)
                {
                    case ',':
                        dc = DelimiterCharacter.Comma;
                        break;

                    case '\t':
                        dc = DelimiterCharacter.Tab;
                        break;

                    case '|':
                        dc = DelimiterCharacter.Pipe;
                        break;

                    case ';':
                        dc = DelimiterCharacter.Semicolon;
                        break;

                    // An unsupported character returns without writing, so the previous delimiter
                    // stays in place; for example, setting ':' after ',' still reads back ','.
                    default:
                        return;
                }

                base[AttrDelimiter] = dc.ToString();
            }
        }

        public override bool Validate(ref string strErrorInfo)
        {
            if (!base.Validate(ref strErrorInfo))
            {
                return false;
            }

            if (FileName.Length == 0)
            {
                strErrorInfo = "File name is missing.";

                return false;
            }

            if (Delimiter == (char)0 || Delimiter == ' ')
            {
                strErrorInfo = "Delimier is missing.";

                return false;
            }

            if (Delimiter.NotIn(',', '|', ';', '\t'))
            {
                strErrorInfo = "Delimiter is not supported.";

                return false;
            }

            return true;
        }

        /// <summary>
        /// A new dictionary is built on each access, so changes a caller makes to it never affect
        /// later lookups. Its keys are the values the Encoding property looks up from
        /// EncodingSelection.
        /// </summary>
        public static Dictionary<string, Encoding> AvailableEncodings
        {
            get
            {
                return new Dictionary<string, Encoding>
                {
                    { "ASCII", Encoding.ASCII },
                    { "UTF7", Encoding.UTF7 },
                    { "UTF8", new UTF8Encoding(true) },
                    { "UTF8 No BOM", new UTF8Encoding(false) },
                    { "Unicode", Encoding.Unicode },
                };
            }
        }

        public Encoding Encoding
        {
            get
            {
                // With no selection the property returns null instead of a default encoding, and
                // that null goes on to the CSV library calls.
                if (EncodingSelection.IsNullOrEmpty())
                {
                    return null;
                }

                var encoding = AvailableEncodings;

                Encoding e = null;
                // TryGetValue leaves e null for an unknown key such as "UTF16", so an unrecognised
                // selection also yields null.
                encoding.TryGetValue(EncodingSelection, out e);

                return e;
            }
        }
    }
}
