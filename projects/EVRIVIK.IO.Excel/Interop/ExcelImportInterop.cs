using System;
using System.Collections.Generic;
using System.Data;
using EVRIVIK.Instrumentation;
using EVRIVIK.Common;


namespace EVRIVIK.IO.Excel.Interop
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Reads a workbook back into a DataSet through the office application, one DataTable per
    /// worksheet.
    /// </summary>
    public class ExcelImportInterop
    {
        #region Transforms Excel data into DataSet

        /// <summary>
        /// Transforms an Excel workbook into an ADO.Net Dataset. One
        /// table for each of the worksheet functions.
        /// </summary>
        /// <param name="fileFullPath">Workbook file full path</param>
        /// <param name="firstLineIsHeader">Indicates whether the first line is header information</param>
        /// <returns>DataSet</returns>
        public static DataSet GetDataSet(string fileFullPath, bool firstLineIsHeader)
        {
            return GetDataSet(fileFullPath, null, firstLineIsHeader);
        }

        /// <summary>
        /// Transforms an Excel workbook into an ADO.Net Dataset. One
        /// table for each of the worksheet functions.
        /// </summary>
        /// <param name="fileFullPath">Workbook file full path</param>
        /// <param name="dataSetName">DataSet Name</param>
        /// <param name="firstLineIsHeader">Indicates whether the first line is header information</param>
        /// <returns>DataSet</returns>
        public static DataSet GetDataSet(string fileFullPath, string dataSetName, bool firstLineIsHeader)
        {
            SpreadsheetReader spreadsheetReader = new SpreadsheetReader();

            return GetDataSet(fileFullPath, "", dataSetName, firstLineIsHeader, spreadsheetReader);
        }
        
        /// <summary>
        /// Transforms an Excel workbook into an ADO.Net Dataset. One
        /// table for each of the worksheet functions.
        /// </summary>
        /// <param name="fileFullPath">Workbook file full path</param>
        /// <param name="password">File opening password</param>
        /// <param name="dataSetName">DataSet Name</param>
        /// <param name="firstLineIsHeader">Indicates whether the first line is header information</param>
        /// <returns>DataSet</returns>
        public static DataSet GetDataSet(string fileFullPath, string password, string dataSetName, bool firstLineIsHeader)
        {
            SpreadsheetReader spreadsheetReader = new SpreadsheetReader();

            return GetDataSet(fileFullPath, password, dataSetName, firstLineIsHeader, spreadsheetReader);
        }
        
        /// <summary>
        /// Transforms an Excel workbook into an ADO.Net Dataset. One
        /// table for each of the worksheet functions.
        /// </summary>
        /// <param name="fileFullPath">Workbook file full path</param>
        /// <param name="pwd">File opening password</param>
        /// <param name="dataSetName">DataSet Name</param>
        /// <param name="firstLineIsHeader">Indicates whether the first line is header information</param>
        /// <param name="spreadsheetReader">IDatasetReader</param>
        /// <returns>DataSet</returns>
        public static DataSet GetDataSet(string fileFullPath, 
            string pwd, string dataSetName, bool firstLineIsHeader,
            IDatasetReader spreadsheetReader)
        {
            DataSet oExcelDataset = new DataSet();

            // The DataSet keeps its default name unless a non-empty name is given.
            if (dataSetName.IsNotEmpty())
            {
                oExcelDataset.DataSetName = dataSetName;
            }

            DatasetReaderIterator iterator = new DatasetReaderIterator(oExcelDataset,
                firstLineIsHeader, spreadsheetReader);

            // Core calls the iterator once for each worksheet, and each call adds one table.
            Core.ProcessAllWorksheets(fileFullPath, pwd, iterator);

            return oExcelDataset;
        }

        /// <summary>
        /// Internal iterator for filling the dataSet
        /// </summary>
        private class DatasetReaderIterator : Core.IWorkbookProcessor
        {
            private DataSet m_DS;
            private bool m_firstLineIsHeader;
            private IDatasetReader m_spreadsheetReader;

            internal DatasetReaderIterator(DataSet ds, bool bFirstLineIsHeader,
                IDatasetReader reader)
            {
                m_DS = ds;
                m_firstLineIsHeader = bFirstLineIsHeader;
                m_spreadsheetReader = reader;
            }

            public void Execute(Excel.Workbook book, Excel.Worksheet sheet)
            {
                // A null reader adds no tables.
                if (m_spreadsheetReader != null)
                {
                    DataTable dt = new DataTable();
                    // The table joins the DataSet before it is named, so two sheets whose names
                    // clash as table names make ReadWorksheet throw.
                    m_DS.Tables.Add(dt);

                    m_spreadsheetReader.ReadWorksheet(dt, sheet, m_firstLineIsHeader);
                }
            }
        }

        public class SpreadsheetReader : IDatasetReader
        {
            /// <summary>
            /// Every column is created untyped, as string. The size comes from UsedRange, so a used
            /// range that does not start at A1 is read from its own top-left cell.
            /// </summary>
            public void ReadWorksheet(DataTable dt, Excel.Worksheet wks, bool firstLineIsHeader)
            {
               
                dt.TableName = wks.Name;


                using (SafeCOM<Excel.Range> safeRng = new SafeCOM<Excel.Range>(wks.UsedRange))
                {
                    using (SafeCOM<Excel.Range> safeCells = new SafeCOM<Excel.Range>(safeRng.Object.Cells))
                    {
                        Excel.Range cells = safeCells.Object;

                        int countColumns = 0, countRows = 0;

                        using (SafeCOM<Excel.Range> safeCol = new SafeCOM<Excel.Range>(cells.Columns))
                        {

                            countColumns = safeCol.Object.Count;

                        }

                        using (SafeCOM<Excel.Range> safeRow = new SafeCOM<Excel.Range>(cells.Rows))
                        {
                            countRows = safeRow.Object.Count;
                        }

                        // Counts how often each base name has been reused, so duplicate headers
                        // get suffixes, e.g. "Id", "Id_1", "Id_2".
                        Dictionary<string, int> dControl = new Dictionary<string, int>();

                        for (int colIndex = 1; colIndex <= countColumns; colIndex++)
                        {

                            string columnName = "";
                            if (firstLineIsHeader)
                            {
                                columnName = getCellValue(cells, 1, colIndex);

                            }

                            // Blank headers, and every header when the first line is not a header,
                            // fall back to "col" plus the 1-based column number.
                            if (columnName.IsNullOrEmpty())
                            {
                                columnName = string.Format("col{0}", colIndex);
                            }

                            if (!dControl.ContainsKey(columnName))
                            {
                                dControl.Add(columnName, 0);
                            }

                            if (dt.Columns.Contains(columnName))
                            {
                                string newColumnName = "";
                                // The loop keeps raising the suffix until the name is unused,
                                // since a later header may already be literally "Id_1".
                                do
                                {
                                    dControl[columnName]++;

                                    newColumnName = string.Format("{0}_{1}", columnName, dControl[columnName]);

                                } while (dt.Columns.Contains(newColumnName));

                                columnName = newColumnName;
                            }

                            dt.Columns.Add(columnName);
                        }


                        // The header row is skipped when it supplied the column names.
                        for (int rowIndex = firstLineIsHeader ? 2 : 1; rowIndex <= countRows; rowIndex++)
                        {

                            DataRow row = dt.NewRow();

                            for (int colIndex = 1; colIndex <= countColumns; colIndex++)
                            {
                                // The DataTable column index is 0-based and the cell column is
                                // 1-based.
                                row[colIndex - 1] = getCellValue(cells, rowIndex, colIndex);
                            }
                            dt.Rows.Add(row);
                        }
                    }
                }
            }
        }

        public interface IDatasetReader
        {
            void ReadWorksheet(DataTable dt, Excel.Worksheet wks, bool firstLineIsHeader);
        }
        
        private static string getCellValue(Excel.Range cells, int rowNo, int colNo)
        {
            return (string)cells.CellValue(new CellCursor(rowNo, colNo));
        }
        #endregion
    }
}
