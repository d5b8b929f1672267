/*
 * Loads delimited text into an ADO.NET DataTable, either a new table in a new DataSet or a table
 * the caller supplies. ProcessFile and ProcessFileLegacy reset the per-read state, map any
 * existing columns by position, and then run Parser or LegacyParser. Their row callback, ReadLine,
 * builds columns from the first row and copies each later row's values into a new DataRow.
 * CollectColumn decides which input position feeds which column, and SetDataValue converts each
 * value to the column's type. The target table and append flag stay on the instance between calls.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using EVRIVIK.Common;

namespace EVRIVIK.IO.CSV
{
    public class DataSetReader
    {        
        #region Constructor
        public DataSetReader(bool bFirstRowAsHeader) : this(',', bFirstRowAsHeader)
        {
            
        }
        public DataSetReader(System.Text.Encoding encoding, bool bFirstRowAsHeader) : this(encoding, ',', bFirstRowAsHeader)
        {
            
        }
        /// <summary>
        /// When only the schema is read, true keeps sample data rows in the result; ReadLine
        /// applies this.
        /// </summary>
        bool m_bReadSampleLineWithSchema = true;



        public DataSetReader(char chDelimiter, bool bFirstRowAsHeader)
        {

            m_Delimiter = chDelimiter;
            m_bFirstRowAsHeader = bFirstRowAsHeader;
            // With a header row, schema reads stop after the first data row by default. Without
            // one, every row is read, so FieldN columns for wider later rows are also found.
            m_bGatherSchemaBasedOnAllRows = !bFirstRowAsHeader;
        }
        public DataSetReader(System.Text.Encoding encoding, char chDelimiter, bool bFirstRowAsHeader) : this(chDelimiter, bFirstRowAsHeader)
        {
            m_Encoding = encoding;            
        }

        public void FineTuneSchemaReading(bool bReadSampleLineWithSchema, bool bGatherSchemaBasedOnAllRows)
        {
            m_bReadSampleLineWithSchema = bReadSampleLineWithSchema;
            m_bGatherSchemaBasedOnAllRows = bGatherSchemaBasedOnAllRows;
        }

        #endregion

        private System.Text.Encoding m_Encoding;
        private DataSet m_ds;
        private DataTable m_dt;

        private char m_Delimiter;
        private bool m_bFirstRowAsHeader;
        private bool m_bGatherSchemaBasedOnAllRows;

        bool _bFirstRowProcessed;
        bool _bSchemaMode;
        List<string> _lstSourceColumns;

        Dictionary<int, string> _mapInputOrdinalToColumnName;
        DataTable _dtPopulate = null;
        bool _appendColumns = false;

        #region Reader Methods

        /// <summary>
        /// Overloads returning a DataSet clear _dtPopulate first, so they build a new table. The
        /// overloads taking a table fill that table and return nothing.
        /// </summary>
        public DataSet ReadFile(string strFileName)
        {
            _dtPopulate = null;
            return ProcessFile(strFileName, null);
        }
        public void ReadFile(string strFileName, System.Data.DataTable dt)
        {
            ReadFile(strFileName, dt, false);
        }

        public void ReadFile(string strFileName, System.Data.DataTable dt, bool bAppendColumns)
        {
            // These settings stay on the instance; a later call without a table clears the table,
            // so it reads into a new DataSet.
            _dtPopulate = dt;
            // With bAppendColumns false, input columns that dt lacks are not added, and their
            // values are dropped.
            _appendColumns = bAppendColumns;
            ProcessFile(strFileName, null);
        }

        /// <summary>
        /// A schema read still stores rows as ReadLine's schema rules allow, so the returned
        /// DataSet may hold sample data.
        /// </summary>
        public DataSet ReadFileSchema(string strFileName)
        {
            _dtPopulate = null;
            return ProcessFile(strFileName, null, true);
        }
        public DataSet ReadFile(Stream inStream)
        {
            _dtPopulate = null;
            return ProcessFile("", inStream);
        }
        public void ReadFile(Stream inStream, System.Data.DataTable dt)
        {
            ReadFile(inStream, dt, false);
        }
        public void ReadFile(Stream inStream, System.Data.DataTable dt, bool bAppendColumns)
        {
            _dtPopulate = dt;
            _appendColumns = bAppendColumns;
            ProcessFile("", inStream);
        }

        public DataSet ReadFileSchema(Stream inStream)
        {
            _dtPopulate = null;
            return ProcessFile("", inStream, true);
        }

        #endregion

        #region Private Methods

        private DataSet ProcessFile(string fileName, Stream inStream, bool bReadSchemaOnly = false)
        {
            // Per-read state is reset here, so the column map and the list of source names reflect
            // only this input.
            _bFirstRowProcessed = false;
            _bSchemaMode = bReadSchemaOnly;
            _mapInputOrdinalToColumnName = new Dictionary<int, string>();
            _lstSourceColumns = new List<string>();

            if (_dtPopulate == null)
            {
                m_ds = new System.Data.DataSet("Incoming");
                m_dt = new System.Data.DataTable("CSV Table");
                m_ds.Tables.Add(m_dt);
            }
            else
            {
                // When the supplied table is not in a DataSet, m_ds and the return value are null;
                // the void overloads discard the return value anyway.
                m_ds = _dtPopulate.DataSet;
                m_dt = _dtPopulate;
            }
            Parser.ReadNewRow del;
            // Existing columns are pre-mapped by position, so headerless input fills a supplied
            // table's columns in order. With a header row, ReadLine clears this map and matches
            // columns by name instead.
            for (int iCtr = 0; iCtr < m_dt.Columns.Count; iCtr++)
            {
                _mapInputOrdinalToColumnName.Add(iCtr, m_dt.Columns[iCtr].ColumnName);
            }
            // ReadLine's (string, List) overload matches Parser.ReadNewRow; when it returns false,
            // DoParse stops.
            del = new Parser.ReadNewRow(ReadLine);
            // The parser reads in chunks of 1,000,000 characters. Disposing it after DoParse,
            // which has already closed it, does nothing more, because Close returns early once the
            // reader is null.
            using (var parser = (inStream != null) ? new Parser(inStream, m_Encoding, m_Delimiter, 1000000) : new Parser(fileName, m_Encoding, m_Delimiter, 1000000))
            {
                parser.OnReadNewRow += del;

                parser.DoParse();

                // stop handling events
                parser.OnReadNewRow -= del;
            }

            // return to caller
            return m_ds;
        }

        #endregion



        #region Reader Methods Old

        public DataSet ReadFileLegacy(string strFileName)
        {
            _dtPopulate = null;
            return ProcessFileLegacy(strFileName);
        }
        public void ReadFileLegacy(string strFileName, System.Data.DataTable dt)
        {
            ReadFileLegacy(strFileName, dt, false);
        }

        public void ReadFileLegacy(string strFileName, System.Data.DataTable dt, bool bAppendColumns)
        {
            _dtPopulate = dt;
            _appendColumns = bAppendColumns;
            ProcessFileLegacy(strFileName);
        }

        public DataSet ReadFileSchemaLegacy(string strFileName)
        {
            _dtPopulate = null;
            return ProcessFileLegacy(strFileName, true);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Follows the same flow as ProcessFile, but through LegacyParser. That parser opens the
        /// file with Encoding.Default, so m_Encoding does not apply here, and a new table is named
        /// Table1.
        /// </summary>
        private DataSet ProcessFileLegacy(string fileName, bool bReadSchemaOnly = false)
        {
            _bFirstRowProcessed = false;
            _bSchemaMode = bReadSchemaOnly;
            _mapInputOrdinalToColumnName = new Dictionary<int, string>();
            _lstSourceColumns = new List<string>();

            if (_dtPopulate == null)
            {
                m_ds = new System.Data.DataSet("Incoming");
                m_dt = new System.Data.DataTable("Table1");
                m_ds.Tables.Add(m_dt);
            }
            else
            {
                m_ds = _dtPopulate.DataSet;
                m_dt = _dtPopulate;
            }                        
            
            LegacyParser.ReadNewRow del = new LegacyParser.ReadNewRow(this.ReadLine);
            LegacyParser parser = new LegacyParser(fileName, m_Delimiter, 1000000);
            
            // add our event handler
            parser.OnReadNewRow += del;

            parser.DoParse();

            // stop handling events
            parser.OnReadNewRow -= del;
            // return to caller
            return m_ds;
        }
        /// <summary>
        /// Registers input position iOrdinal under a name that is unique among this read's source
        /// names. A taken name gets _1, _2 and so on until it is free under OrdinalIgnoreCase
        /// comparison, so headers Id, id, Id become Id, id_1, Id_2.
        /// </summary>
        private void CollectColumn(string strColumnName, int iOrdinal)
        {
            // check for duplicate names
            string strTmp = strColumnName;
            int iCtrTmp = 0;
            while(_lstSourceColumns.Contains(strTmp, StringComparison.OrdinalIgnoreCase))
            {
                iCtrTmp++;
                strTmp = string.Format("{0}_{1}", strColumnName, iCtrTmp);
            }
            
            strColumnName = strTmp;

            // bCollectData is true when there is no header row, where the names are the generated
            // FieldN values.
            bool bCollectData = !m_bFirstRowAsHeader;
            // should we collect columns?
            bool bAddColumns = _dtPopulate == null || _appendColumns;
            // In header mode, an unmapped position maps to an existing column of the same name or,
            // when adding is allowed, to a new column. Otherwise it stays unmapped and its values
            // are dropped.
            if (!bCollectData)
            {
                if (!_mapInputOrdinalToColumnName.ContainsKey(iOrdinal))
                {
                    //already there, could be added as different name. so check if
                    //already exists.
                    if (m_dt.Columns.Contains(strColumnName))
                    {
                        _mapInputOrdinalToColumnName.Add(iOrdinal, strColumnName);
                        _lstSourceColumns.Add(strColumnName);
                    }
                    else if (bAddColumns)
                    {
                        _lstSourceColumns.Add(strColumnName);
                        strColumnName = m_dt.Columns.Add(strColumnName).ColumnName;
                        _mapInputOrdinalToColumnName.Add(iOrdinal, strColumnName);
                    }
                }
            }
            else
            {
                // Headerless mode only handles positions past the table's current columns; lower
                // positions keep the by-position mapping from ProcessFile. With a supplied table
                // and no append, extra values get no column.
                if (iOrdinal >= m_dt.Columns.Count)
                {
                    if (!_mapInputOrdinalToColumnName.ContainsKey(iOrdinal))
                    {
                        if (!m_dt.Columns.Contains(strColumnName) && bAddColumns)
                        {
                            _mapInputOrdinalToColumnName.Add(iOrdinal, strColumnName);
                            m_dt.Columns.Add(strColumnName);
                            _lstSourceColumns.Add(strColumnName);
                        }
                    }
                    else
                    {
                        _mapInputOrdinalToColumnName[iOrdinal] = strColumnName;
                        _lstSourceColumns.Add(strColumnName);
                    }
                }
            }
        }

        /// <summary>
        /// Columns are looked up by name, and a name missing from the row's table is ignored.
        /// Non-empty text is assigned directly; if the column type rejects it, the text is
        /// converted through EVRIVIK.Common's StringValue to the column's DataType, and a failure
        /// there propagates out of the parse.
        /// </summary>
        private void SetDataValue(DataRow dr, string strColumnName, string strValue)
        {
            if (!dr.Table.Columns.Contains(strColumnName))
                return;
            if (strValue.IsNotEmpty())
            {
                try
                {
                    dr[strColumnName] = strValue;
                }
                catch
                {
                    StringValue sValue = strValue.AssistedStringValue();
                    dr[strColumnName] =sValue.ToType(m_dt.Columns[strColumnName].DataType);
                }
            }
            else
            {
                // Empty input stays empty text in string columns but becomes DBNull in typed
                // columns, which reject an empty string.
                if (m_dt.Columns[strColumnName].DataType.Equals(typeof(System.String)))
                    dr[strColumnName] = strValue;
                else
                    dr[strColumnName] = System.DBNull.Value;
            }
        }

        private bool ReadLine(List<string> lstValues)
        {
            return ReadLine("", lstValues);
        }
        /// <summary>
        /// Row callback. The first row creates the columns (header names or Field1, Field2 and so
        /// on) and, when it is a header, is not stored. Later rows wider than the table add FieldN
        /// columns for the extra positions. The return value tells the parser whether to continue.
        /// </summary>
        private bool ReadLine(string originalLine, List<string> lstValues)
        {
            bool bAddRows = true;
            bool bContinueRead = true;
            if (_bFirstRowProcessed)
            {
                // Example: a table with two columns and a row of four values adds Field3 and
                // Field4 for positions 2 and 3.
                if (m_dt.Columns.Count < lstValues.Count)
                {
                    for (int iCtrColumn = m_dt.Columns.Count; iCtrColumn < lstValues.Count; iCtrColumn++)
                    {
                        string strColName = "Field" + (iCtrColumn + 1).ToString();
                        CollectColumn(strColName, iCtrColumn);
                    }
                }
            }
            else
            {
                if (m_bFirstRowAsHeader)
                {
                    // The header replaces ProcessFile's positional map, so a supplied table is
                    // matched by column name.
                    _mapInputOrdinalToColumnName.Clear();
                    for (int iCtrColumn = 0; iCtrColumn < lstValues.Count; iCtrColumn++)
                    {
                        string strColName = lstValues[iCtrColumn];
                        CollectColumn(strColName, iCtrColumn);
                    }
                    bAddRows = false;
                }
                else
                {
                    for (int iCtrColumn = 0; iCtrColumn < lstValues.Count; iCtrColumn++)
                    {
                        string strColName = "Field" + (iCtrColumn + 1).ToString();
                        CollectColumn(strColName, iCtrColumn);
                    }
                }
                _bFirstRowProcessed = true;
            }
            // Schema mode with a header and default flags: the header row returns true, and the
            // first data row is added and returns false, so the result holds the columns and one
            // sample row. With sample lines off, no rows are stored and reading stops after the
            // header.
            if (_bSchemaMode)
            {
                if (!m_bGatherSchemaBasedOnAllRows)
                    bContinueRead = false;

                if (!m_bReadSampleLineWithSchema)
                    bAddRows = false;
                else
                {
                    if (!bAddRows)
                        bContinueRead = true;
                }
            }
            if (bAddRows)
            {
                // pump data into dataTable
                DataRow dr = m_dt.NewRow();
                // Positions without a mapped column are skipped, so values beyond a supplied
                // table's columns are dropped unless columns are appended.
                for (int iCtr = 0; iCtr < lstValues.Count; iCtr++)
                {
                    if (_mapInputOrdinalToColumnName.ContainsKey(iCtr))
                        SetDataValue(dr, _mapInputOrdinalToColumnName[iCtr], lstValues[iCtr]);
                }
                m_dt.Rows.Add(dr);
            }

            return bContinueRead;
        }

        #endregion
    }
}
