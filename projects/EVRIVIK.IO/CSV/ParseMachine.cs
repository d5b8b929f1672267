/*
 * Parses text one line at a time into a reused TokensCollectionAssistant: each ReadLine splits the
 * line with Parser.ParseSingleLine and replaces the assistant's values. When header mode is on and
 * no assistant exists yet, the first line sets the field names and ReadLine returns null. Calling
 * InitFields first makes the first line data instead.
 */
using System.Collections.Generic;
using EVRIVIK.Common;

namespace EVRIVIK.IO.CSV
{
    public class ParseMachine
    {
        private bool m_FirstLineAsHeader = false;
        TokensCollectionAssistant m_TokensReader = null;
        private char m_Delimiter = ',';
        public ParseMachine()
        {

        }
        public ParseMachine(bool firstLineAsHeader, char delim = ',')
        {
            m_FirstLineAsHeader = firstLineAsHeader;
            m_Delimiter = delim;
        }

        public ParseMachine(char delim = ',')
        {
            m_Delimiter = delim;
        }

        public void InitFields(List<string> fields)
        {
            if (m_TokensReader == null)
                m_TokensReader = new TokensCollectionAssistant();
            m_TokensReader.InitFields(fields);
        }
        public void SetFirstLineAsHeader(bool firstLineAsHeader = true)
        {
            m_FirstLineAsHeader = firstLineAsHeader;
        }
        public void SetDelimiter(char delim = ',')
        {
            m_Delimiter = delim;
        }

        public TokensCollectionAssistant ReadLine(string line)
        {
            List<string> lstValues = EVRIVIK.IO.CSV.Parser.ParseSingleLine(line, m_Delimiter);

            if (m_TokensReader == null)
            {
                if (m_FirstLineAsHeader)
                {
                    InitFields(lstValues);
                    return null;
                }
                else
                {
                    m_TokensReader = new TokensCollectionAssistant();
                }
            }
            // The same assistant is returned on every call, so its values change with the next
            // line.
            m_TokensReader.SetValues(lstValues);
            return m_TokensReader;
        }

    }
}
