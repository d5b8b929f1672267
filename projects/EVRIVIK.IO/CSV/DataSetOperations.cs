/*
 * Static entry points that write DataTables and IDataReaders as delimited text and read delimited
 * text into DataSets or existing tables. Export overloads fill in defaults and narrow step by
 * step: file name to FileStream, stream to StreamWriter, then one of two TextWriter writers that
 * choose columns, write an optional header and format each value through _ExportValue and
 * CSVRendering. Import, ImportSchema and Fill overloads each build a fresh DataSetReader from
 * encoding, delimiter and header flag and hand it the file or stream. A null encoding falls back
 * to DefaultOutputEncoding for output and to DefaultInputEncoding for input, and the delimiter
 * defaults to ','.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.IO;
using EVRIVIK.Common;
using EVRIVIK.DataAccess;

namespace EVRIVIK.IO.CSV
{
    public class DataSetOperations
    {
        /// <summary>
        /// Shared across the process. It is read when a StreamWriter is created, so changing it
        /// affects every later export that passes no encoding.
        /// </summary>
        public static Encoding DefaultOutputEncoding = TextIO.DefaultEncoding;
        /// <summary>
        /// Passed unchanged to DataSetReader by every import overload that takes no encoding.
        /// </summary>
        public static Encoding DefaultInputEncoding = null;


        /// <summary>
        /// File overloads without bOverwrite pass true, so an existing file is replaced; without a
        /// delimiter they use ','. All of them end in the full overload below.
        /// </summary>
        public static void Export(DataTable dt, string strFileName, bool bHeader) { Export(dt, strFileName, null, bHeader); }
        public static void Export(DataTable dt, string strFileName, Encoding encoding, bool bHeader) { Export(dt, strFileName, encoding, bHeader, true); }
        /// <summary>
        /// With bOverwrite false, rows are added to the end of an existing file.
        /// </summary>
        public static void Export(DataTable dt, string strFileName, bool bHeader, bool bOverwrite,List<string> lstColumns = null) { Export(dt, strFileName, null, bHeader, bOverwrite, lstColumns); }
        public static void Export(DataTable dt, string strFileName, Encoding encoding, bool bHeader, bool bOverwrite, List<string> lstColumns = null) { Export(dt, strFileName, encoding, bHeader, ',', bOverwrite, lstColumns); }
        /// <summary>
        /// Keeps overwrite on but lets the caller pick the delimiter.
        /// </summary>
        public static void Export(DataTable dt, string strFileName, bool bHeader, char delim, List<string> lstColumns = null) { Export(dt, strFileName, null, bHeader, delim, lstColumns); }
        public static void Export(DataTable dt, string strFileName, Encoding encoding, bool bHeader, char delim, List<string> lstColumns = null)
        {
            Export(dt, strFileName, encoding, bHeader, delim, true, lstColumns);
        }

        public static void Export(DataTable dt, string strFileName, bool bHeader, char delim, bool bOverwrite, List<string> lstColumns = null) 
        { 
            Export(dt, strFileName, null, bHeader, delim, bOverwrite, lstColumns); 
        }

        /// <summary>
        /// Chooses the file mode from whether the file exists. For example, an existing file with
        /// bOverwrite false opens in Append, while a missing file is created even when bOverwrite
        /// is false. Create truncates any existing content.
        /// </summary>
        public static void Export(DataTable dt, string strFileName, Encoding encoding, bool bHeader, char delim, bool bOverwrite, List<string> lstColumns = null)
        {
            string FullFileName = Path.GetFullPath(strFileName);
            bool isExists = File.Exists(FullFileName);
            FileMode fmOut = FileMode.Create;
            if (isExists && !bOverwrite) fmOut = FileMode.Append;

            // Keeps a second header out of the middle of the file. The appended columns are not
            // checked against what the file already holds.
            if (fmOut == FileMode.Append) { bHeader = false; } //header only for new files, not for appending

            // The inner call disposes its StreamWriter, which already closes this stream. This
            // block still releases the file if something fails before that writer exists.
            using (FileStream outFile = new FileStream(FullFileName, fmOut))
            {
                Export(dt, outFile, encoding, bHeader, delim, lstColumns);
            }
        }


        /// <summary>
        /// Uses the closing path, so the caller's stream is closed when this returns.
        /// </summary>
        public static void Export(DataTable dt, Stream output, bool bHeader, char delim = ',',List<string> lstColumns = null) 
        { 
            Export(dt, output, null, bHeader, delim, lstColumns); 
        }

        public static void Export(DataTable dt, Stream output, Encoding encoding,  bool bHeader, char delim = ',',List<string> lstColumns = null)
        {
            // Disposing the StreamWriter also closes output. Callers that need the stream
            // afterwards must use the bKeepOpen overload. A writer on a stream already past
            // position 0, as in Append mode, writes no byte-order mark.
            using (StreamWriter outTextStream = new StreamWriter(output, encoding ?? DefaultOutputEncoding))
            {
                Export(dt, outTextStream, bHeader, delim, lstColumns);
            }
        }
        /// <summary>
        /// With two bools the first is bKeepOpen and the second bHeader. Export(dt, s, true, false)
        /// therefore keeps the stream open and writes no header.
        /// </summary>
        public static void Export(DataTable dt, Stream output, bool bKeepOpen, bool bHeader, char delim = ',',List<string> lstColumns = null) 
        { 
            Export(dt, output, null, bKeepOpen, bHeader, delim, lstColumns); 
        }
        public static void Export(DataTable dt, Stream output, Encoding encoding, bool bKeepOpen, bool bHeader, char delim = ',',List<string> lstColumns = null)
        {
            // Without keep-open, the writer disposes and closes the stream.
            if (!bKeepOpen)
            {
                Export(dt, output, encoding, bHeader, delim,lstColumns);
                return;
            }

            // The writer is flushed but never disposed, so the stream stays open with its position
            // after the written text.
            StreamWriter outTextStream = new StreamWriter(output, encoding ?? DefaultOutputEncoding);

            Export(dt, outTextStream, bHeader, delim, lstColumns);
            outTextStream.Flush();
        }
        public static Stream ExportToStream(DataTable dt,bool bHeader,char delim = ',',List<string> lstColumns = null) { return ExportToStream(dt,null,bHeader,delim,lstColumns); }
        public static Stream ExportToStream(DataTable dt, Encoding encoding, bool bHeader, char delim = ',',List<string> lstColumns = null)
        {
            // Goes through the keep-open path so the memory stream is still usable on return.
            MemoryStream stream = new MemoryStream();

            Export(dt, stream, encoding, true, bHeader, delim, lstColumns);

            // Rewinds so the caller reads from the first byte. The caller owns the returned stream
            // and must dispose it.
            stream.Position = 0;
            return stream;
        }

        public static string ExportToString(DataTable dt, bool bHeader, char delim = ',',List<string> lstColumns = null)
        {
            // Writes characters only, so no encoding or byte-order mark applies here.
            using (StringWriter outTextStream = new StringWriter())
            {
                Export(dt, outTextStream, bHeader, delim,lstColumns);
                return outTextStream.GetStringBuilder().ToString();
            }
        }

        #region exporting IDataReaders

        /// <summary>
        /// Formats one cell. Blank values become an empty, unencoded field. DateTime values use the
        /// date-time display when a time part is present and the date display otherwise. Everything
        /// else uses TextValue.
        /// </summary>
        private static string _ExportValue(ValueAssistant va, char delim)
        {
            if (va.IsNotBlank)
            {
                string s = "";

                if (va.Value.GetType().Equals(typeof(DateTime)))
                {
                    if (va.HasTime) s = va.DisplayedAsDateTime;
                    else s = va.DisplayedAsDate;
                }
                else s = va.TextValue;

                // CSVRendering encodes the text against the same delimiter used to join the line.
                return CSVRendering.EncodeField(s, delim);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Consumes every remaining row of the reader but does not close it. The writer is flushed,
        /// not disposed, so it stays usable.
        /// </summary>
        public static void Export(IDataReader drdr, TextWriter output, bool bHeader, char delim = ',', List<string> lstColumns = null)
        {
            List<KeyValuePair<int, string>> lstCols = new List<KeyValuePair<int, string>>();

            //резолвим колонки (сейчас по попадание в массив имен колонок)
            for (int iCol = 0; iCol < drdr.FieldCount; iCol++)
            {
                var colName = drdr.GetName(iCol);
                // Output order follows the reader's field order, not the order of lstColumns.
                // Names missing from the reader are ignored, and an empty list selects no columns.
                if (lstColumns == null || lstColumns.Contains(colName, StringComparison.InvariantCultureIgnoreCase))
                    lstCols.Add(new KeyValuePair<int, string>(iCol, colName));
            }

            if (bHeader)
            {
                { 
                    List<string> headr = new List<string>();
                    // Column names pass through the same field encoding as values, so a name
                    // containing the delimiter is encoded like a value.
                    foreach (var k in lstCols) { headr.Add(CSVRendering.EncodeField(k.Value, delim)); }

                    var s = CSVRendering._Line(headr, delim);
                    output.WriteLine(s);
                }
            }

            while (drdr.Read())
            {
                List<string> valu = new List<string>();
                foreach (var k in lstCols)
                {
                    // Each raw value is wrapped by AssistedObjectValue and formatted exactly as
                    // the DataTable writer formats cells.
                    string s = _ExportValue(drdr.GetValue(k.Key).AssistedObjectValue(), delim);
                    valu.Add(s);
                }
                {
                    var s = CSVRendering._Line(valu, delim);
                    output.WriteLine(s);
                }
            }
            // The caller keeps ownership of output; only buffered text is pushed through.
            output.Flush();
        }

        #endregion

        #region export to csv file
        /// <summary>
        /// Same layout as the reader export, but columns are addressed by DataColumn.Ordinal and
        /// rows come from dt.Rows in collection order.
        /// </summary>
        public static void Export(DataTable dt, TextWriter output, bool bHeader, char delim = ',', List<string> lstColumns = null)
        {
            List<KeyValuePair<int, string>> lstCols = new List<KeyValuePair<int, string>>();

            //резолвим колонки (сейчас по попадание в массив имен колонок)
            foreach (DataColumn dcol in dt.Columns)
            {
                var colName = dcol.ColumnName;
                // Same selection rule as the reader export: a case-insensitive match, table order
                // kept, unknown names ignored.
                if (lstColumns == null || lstColumns.Contains(colName, StringComparison.InvariantCultureIgnoreCase))
                    lstCols.Add(new KeyValuePair<int, string>(dcol.Ordinal, colName));
            }

            if (bHeader)
            {
                {
                    List<string> headr = new List<string>();
                    foreach (var k in lstCols) { headr.Add(CSVRendering.EncodeField(k.Value, delim)); }

                    var s = CSVRendering._Line(headr, delim);
                    output.WriteLine(s);
                }
            }

            foreach (DataRow drrow in dt.Rows)
            {
                // The implicit conversion gives an ordinal indexer that returns a ValueAssistant
                // for _ExportValue.
                DataRowAssistant drdr = drrow;
                {
                    List<string> valu = new List<string>();
                    foreach (var k in lstCols)
                    {
                        string s = _ExportValue(drdr[k.Key], delim);
                        valu.Add(s);
                    }
                    {
                        var s = CSVRendering._Line(valu, delim);
                        output.WriteLine(s);
                    }
                }
            }
            // Flushes without disposing, so ExportToString can still read the buffer afterwards.
            output.Flush();
        }
        #endregion

        #region import structure (schema) from csv file
        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(string strFileName, bool bHeader)
        {
            // Chains to the full overload with DefaultInputEncoding and ',' as the delimiter.
            return ImportSchema(strFileName, DefaultInputEncoding, bHeader);
        }
        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(string strFileName, Encoding encoding, bool bHeader)
        {
            return ImportSchema(strFileName, encoding, bHeader, ',');
        }
        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(string strFileName, bool bHeader, char chDelimiter)
        {
            return ImportSchema(strFileName, DefaultInputEncoding, bHeader, chDelimiter);
        }
        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(string strFileName, Encoding encoding, bool bHeader, char chDelimiter)
        {
            // A new reader is built for every call, so no parsing state is shared between calls.
            DataSetReader mydsrdr = new DataSetReader(encoding, chDelimiter, bHeader);
            return mydsrdr.ReadFileSchema(strFileName);
        }

        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(string strFileName, bool bHeader, bool bReadSampleLineWithSchema, bool bGatherSchemaBasedOnAllRows)
        {
            // Same defaults as above, plus the two schema-tuning flags.
            return ImportSchema(strFileName, DefaultInputEncoding, bHeader, bReadSampleLineWithSchema, bGatherSchemaBasedOnAllRows);
        }
        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(string strFileName, Encoding encoding, bool bHeader, bool bReadSampleLineWithSchema, bool bGatherSchemaBasedOnAllRows)
        {
            return ImportSchema(strFileName, encoding, bHeader, ',', bReadSampleLineWithSchema, bGatherSchemaBasedOnAllRows);
        }
        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(string strFileName, bool bHeader, char chDelimiter, bool bReadSampleLineWithSchema, bool bGatherSchemaBasedOnAllRows)
        {
            return ImportSchema(strFileName, DefaultInputEncoding, bHeader, chDelimiter, bReadSampleLineWithSchema, bGatherSchemaBasedOnAllRows);
        }
        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(string strFileName, Encoding encoding, bool bHeader, char chDelimiter, bool bReadSampleLineWithSchema, bool bGatherSchemaBasedOnAllRows)
        {
            DataSetReader mydsrdr = new DataSetReader(encoding, chDelimiter, bHeader);
            // The tuning flags must be set before ReadFileSchema so they apply to this read.
            mydsrdr.FineTuneSchemaReading(bReadSampleLineWithSchema, bGatherSchemaBasedOnAllRows);
            return mydsrdr.ReadFileSchema(strFileName);
        }
        #endregion

        #region import csv file

        /// <summary>
        /// Import csv file with Schema based on all rows
        /// </summary>
        public static DataSet Import(string strFileName, bool bHeader)
        {
            // Chains to the full import with DefaultInputEncoding and ','.
            return Import(strFileName, DefaultInputEncoding, bHeader);
        }

        /// <summary>
        /// Import csv file with Schema based on all rows
        /// </summary>
        public static DataSet Import(string strFileName, Encoding encoding, bool bHeader)
        {
            return Import(strFileName, encoding, bHeader, ',');
        }
        /// <summary>
        /// Import csv file with Schema based on all rows
        /// </summary>
        public static DataSet Import(string strFileName, bool bHeader, char chDelimiter)
        {
            return Import(strFileName, DefaultInputEncoding, bHeader, chDelimiter);
        }

        /// <summary>
        /// Import csv file with Schema based on all rows
        /// </summary>
        public static DataSet Import(string strFileName, Encoding encoding, bool bHeader, char chDelimiter)
        {
            DataSetReader mydsrdr = new DataSetReader(encoding, chDelimiter, bHeader);

            // Returns the DataSet that DataSetReader builds from the file.
            return mydsrdr.ReadFile(strFileName);
        }



        /// <summary>
        /// Fill of existing DataTable, delimiter by default = ','
        /// </summary>
        public static void Fill(string strFileName, bool bHeader, DataTable dt)
        {
            // Fill overloads without bAppendColumns pass false, and those without a delimiter use
            // ','.
            Fill(strFileName, DefaultInputEncoding, bHeader, dt);
        }
        /// <summary>
        /// Fill of existing DataTable, delimiter by default = ','
        /// </summary>
        public static void Fill(string strFileName, Encoding encoding, bool bHeader, DataTable dt)
        {
            Fill(strFileName, encoding, bHeader, dt, false);
        }
        /// <summary>
        /// Fill of existing DataTable
        /// </summary>
        public static void Fill(string strFileName, bool bHeader, char chDelimiter, DataTable dt)
        {
            Fill(strFileName, DefaultInputEncoding, bHeader, chDelimiter, dt);
        }
        /// <summary>
        /// Fill of existing DataTable
        /// </summary>
        public static void Fill(string strFileName, Encoding encoding, bool bHeader, char chDelimiter, DataTable dt)
        {
            Fill(strFileName, encoding, bHeader, chDelimiter, dt, false);
        }


        /// <summary>
        /// Fill of existing DataTable, delimiter by default = ','
        /// </summary>
        public static void Fill(string strFileName, bool bHeader, DataTable dt, bool bAppendColumns)
        {
            Fill(strFileName, DefaultInputEncoding, bHeader, dt, bAppendColumns);
        }

        /// <summary>
        /// Fill of existing DataTable, delimiter by default = ','
        /// </summary>
        public static void Fill(string strFileName, Encoding encoding, bool bHeader, DataTable dt, bool bAppendColumns)
        {
            Fill(strFileName, encoding, bHeader, ',', dt, bAppendColumns);
        }
        /// <summary>
        /// Fill of existing DataTable
        /// </summary>
        public static void Fill(string strFileName, bool bHeader, char chDelimiter, DataTable dt, bool bAppendColumns)
        {
            Fill(strFileName, DefaultInputEncoding, bHeader, chDelimiter, dt, bAppendColumns);
        }

        /// <summary>
        /// Fill of existing DataTable
        /// </summary>
        public static void Fill(string strFileName, Encoding encoding, bool bHeader, char chDelimiter, DataTable dt, bool bAppendColumns)
        {
            DataSetReader mydsrdr = new DataSetReader(encoding, chDelimiter, bHeader);
            // Loads into the caller's table. bAppendColumns is passed through unchanged.
            mydsrdr.ReadFile(strFileName, dt, bAppendColumns);
        }
        #endregion

        #region import Structure (schema) from stream
        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(Stream inStream, bool bHeader)
        {
            // Stream overloads mirror the file-name overloads, with the same defaults and order of
            // delegation.
            return ImportSchema(inStream, DefaultInputEncoding, bHeader);
        }
        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(Stream inStream, Encoding encoding, bool bHeader)
        {
            return ImportSchema(inStream, encoding, bHeader, ',');
        }
        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(Stream inStream, bool bHeader, char chDelimiter)
        {
            return ImportSchema(inStream, DefaultInputEncoding, bHeader, chDelimiter);
        }
        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(Stream inStream, Encoding encoding, bool bHeader, char chDelimiter)
        {
            DataSetReader mydsrdr = new DataSetReader(encoding, chDelimiter, bHeader);
            // Reads the schema from the caller's stream with the same reader settings as the file
            // path.
            return mydsrdr.ReadFileSchema(inStream);
        }

        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(Stream inStream, bool bHeader, bool bReadSampleLineWithSchema, bool bGatherSchemaBasedOnAllRows)
        {
            return ImportSchema(inStream, DefaultInputEncoding, bHeader, bReadSampleLineWithSchema, bGatherSchemaBasedOnAllRows);
        }
        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(Stream inStream, Encoding encoding, bool bHeader, bool bReadSampleLineWithSchema, bool bGatherSchemaBasedOnAllRows)
        {
            return ImportSchema(inStream, encoding, bHeader, ',', bReadSampleLineWithSchema, bGatherSchemaBasedOnAllRows);
        }
        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(Stream inStream, bool bHeader, char chDelimiter, bool bReadSampleLineWithSchema, bool bGatherSchemaBasedOnAllRows)
        {
            return ImportSchema(inStream, DefaultInputEncoding, bHeader, chDelimiter, bReadSampleLineWithSchema, bGatherSchemaBasedOnAllRows);
        }
        /// <summary>
        /// Import only structure (schema) from csv file 
        /// </summary>
        public static DataSet ImportSchema(Stream inStream, Encoding encoding, bool bHeader, char chDelimiter, bool bReadSampleLineWithSchema, bool bGatherSchemaBasedOnAllRows)
        {
            DataSetReader mydsrdr = new DataSetReader(encoding, chDelimiter, bHeader);
            // As with files, tuning is applied before the schema read.
            mydsrdr.FineTuneSchemaReading(bReadSampleLineWithSchema, bGatherSchemaBasedOnAllRows);
            return mydsrdr.ReadFileSchema(inStream);
        }
        #endregion

        #region import from stream
        /// <summary>
        /// Import csv file with Schema based on all rows
        /// </summary>
        public static DataSet Import(Stream inStream, bool bHeader)
        {
            return Import(inStream, DefaultInputEncoding, bHeader);
        }
        /// <summary>
        /// Import csv file with Schema based on all rows
        /// </summary>
        public static DataSet Import(Stream inStream, Encoding encoding, bool bHeader)
        {
            return Import(inStream, encoding, bHeader, ',');
        }
        /// <summary>
        /// Import csv file with Schema based on all rows
        /// </summary>
        public static DataSet Import(Stream inStream, bool bHeader, char chDelimiter)
        {
            return Import(inStream, DefaultInputEncoding, bHeader, chDelimiter);
        }
        /// <summary>
        /// Import csv file with Schema based on all rows
        /// </summary>
        public static DataSet Import(Stream inStream, Encoding encoding, bool bHeader, char chDelimiter)
        {
            DataSetReader mydsrdr = new DataSetReader(encoding, chDelimiter, bHeader);
            // Returns the DataSet built from the stream.
            return mydsrdr.ReadFile(inStream);
        }
        #endregion

        #region fill from stream
        /// <summary>
        /// Fill of existing DataTable, delimiter by default = ','
        /// </summary>
        public static void Fill(Stream inStream, bool bHeader, DataTable dt)
        {
            // Same defaults as the file Fill overloads: bAppendColumns false and ',' where
            // omitted.
            Fill(inStream, DefaultInputEncoding, bHeader, dt);
        }
        /// <summary>
        /// Fill of existing DataTable, delimiter by default = ','
        /// </summary>
        public static void Fill(Stream inStream, Encoding encoding, bool bHeader, DataTable dt)
        {
            Fill(inStream, encoding, bHeader, dt, false);
        }
        /// <summary>
        /// Fill of existing DataTable
        /// </summary>
        public static void Fill(Stream inStream, bool bHeader, char chDelimiter, DataTable dt)
        {
            Fill(inStream, DefaultInputEncoding, bHeader, chDelimiter, dt);
        }
        /// <summary>
        /// Fill of existing DataTable
        /// </summary>
        public static void Fill(Stream inStream, Encoding encoding, bool bHeader, char chDelimiter, DataTable dt)
        {
            Fill(inStream, encoding, bHeader, chDelimiter, dt, false);
        }



        /// <summary>
        /// Fill of existing DataTable, delimiter by default = ','
        /// </summary>
        public static void Fill(Stream inStream, bool bHeader, DataTable dt, bool bAppendColumns)
        {
            Fill(inStream, DefaultInputEncoding, bHeader, dt, bAppendColumns);
        }

        /// <summary>
        /// Fill of existing DataTable, delimiter by default = ','
        /// </summary>
        public static void Fill(Stream inStream, Encoding encoding, bool bHeader, DataTable dt, bool bAppendColumns)
        {
            Fill(inStream, encoding, bHeader, ',', dt, bAppendColumns);
        }
        /// <summary>
        /// Fill of existing DataTable
        /// </summary>
        public static void Fill(Stream inStream, bool bHeader, char chDelimiter, DataTable dt, bool bAppendColumns)
        {
            Fill(inStream, DefaultInputEncoding, bHeader, chDelimiter, dt, bAppendColumns);
        }

        /// <summary>
        /// Fill of existing DataTable
        /// </summary>
        public static void Fill(Stream inStream, Encoding encoding, bool bHeader, char chDelimiter, DataTable dt, bool bAppendColumns)
        {
            DataSetReader mydsrdr = new DataSetReader(encoding, chDelimiter, bHeader);
            // Fills the caller's table from the stream, passing bAppendColumns through.
            mydsrdr.ReadFile(inStream, dt, bAppendColumns);
        }

        #endregion

    }
}
