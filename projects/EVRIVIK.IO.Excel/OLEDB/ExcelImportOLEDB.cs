using System;
using System.Data;
using EVRIVIK.DataAccess;
using System.Data.OleDb;
using EVRIVIK.Common;
using EVRIVIK.Instrumentation;



namespace EVRIVIK.IO.Excel.OLEDB
{
    /// <summary>
    /// Reads a workbook into a DataSet through the OLE DB driver, one table per worksheet.
    /// </summary>
    public class ExcelImportOLEDB
    {
        #region Transforms Excel data into DataSet

        /// <summary>
        /// Transforms an Excel workbook into an ADO.Net Dataset. One
        /// table for each of the worksheet functions.
        /// </summary>
        public static DataSet GetDataSet(string fileFullPath, bool firstLineIsHeader)
        {
            return GetDataSet(fileFullPath, null, firstLineIsHeader);
        }

        /// <summary>
        /// Transforms an Excel workbook into an ADO.Net Dataset. One
        /// table for each of the worksheet functions.
        /// </summary>
        public static DataSet GetDataSet(string fileFullPath, string dataSetName, bool firstLineIsHeader)
        {

            DataSet oExcelDataset = new DataSet();
            if (!dataSetName.IsNullOrEmpty())
            {
                oExcelDataset.DataSetName = dataSetName;
            }
            MSExcelConnectionProvider provider = new MSExcelConnectionProvider();
            provider.DatabaseFileName = fileFullPath;
            provider.UseFirstRowAsHeader = firstLineIsHeader;

            // The table name is read by position from the "Tables" schema row, not by column name.
            int columnName = 2; /**This is now filled with the column name which by
                                 * default comes up as 'TABLE_NAME'
                                 * for excel WorkBooks. so we have substituted this
                                 * by an integer value so it holds good for 
                                 * any column name*/

            using (OleDbConnectionAssistant assistant = provider.Connect())
            {
                foreach (DataRow row in assistant.GetSchema("Tables").Rows)
                {
                    string sheetName = row[columnName].ToString();
                    string tableName = sheetName;

                    // The driver may quote names that contain spaces or special characters, so the
                    // quotes are removed before the name is checked.
                    if ((tableName.GetFirstCharacters(1) == "'" && tableName.GetLastCharacters(1) == "'")
                        || (tableName.GetFirstCharacters(1) == "\"" && tableName.GetLastCharacters(1) == "\""))
                    {
                        tableName = tableName.RemoveFirstCharacters(1).RemoveLastCharacters(1);
                    }

                    // Only entries ending in "$" are whole worksheets. Other entries, such as
                    // named ranges, are skipped.
                    if (tableName.GetLastCharacters(1) == "$")
                    {
                        tableName = tableName.RemoveLastCharacters(1);

                        DataTable dt = new DataTable();
                        dt.TableName = tableName;

                        // The name as the driver reported it goes inside brackets, with any "]"
                        // doubled so the name cannot close the bracket early.
                        using (OleDbCommand cmd = assistant.CreateCommand(string.Format("SELECT * FROM [{0}]", sheetName.Replace("]", "]]"))))
                        {
                            using (OleDbDataAdapter adapter = new OleDbDataAdapter(cmd))
                            {
                                adapter.Fill(dt);
                            }
                        }

                        oExcelDataset.Tables.Add(dt);
                    }
                }
            }

            return oExcelDataset;
        }

        #endregion
        
    }
}
