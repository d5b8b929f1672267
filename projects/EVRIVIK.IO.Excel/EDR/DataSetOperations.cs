using System;
using System.Data;
using ExcelDataReader;
using EVRIVIK.Common;
using System.Collections.Generic;

namespace EVRIVIK.IO.Excel.EDR
{
    /// <summary>
    /// Imports Excel sheets as DataTables. If the first row is a header row, it will be used as column names. If there
    /// is no column name in the first row, or the name is already taken, the columns will be called Column1, Column2, etc.
    /// 
    /// Importing: You can use the Load... methods to load Excel sheets into new or existing tables. You must specify if
    /// the first row is a header row. If you do not tell the importer that the header row is present, the first row will
    /// be processed as a normal row.
    /// </summary>
    public class DataSetOperations
    {
        #region IDataReader Import
        #region BuildSchema Method
        /// <summary>
        /// Inspects the data and creates column names
        /// </summary>
        public static DataSet BuildSchema(IExcelDataReader reader, bool bHeaderRow)
        {
            DataSet dsTgt = new DataSet();

            // A reset first and a do/while make sure every sheet is visited, starting with the
            // first one.
            reader.Reset();
            do
            {
                DataTable newdt = BuildSchema(reader, null, reader.Name, bHeaderRow);
                dsTgt.Tables.Add(newdt);
            } while (reader.NextResult());
            // The reader is left back at the start for the next caller.
            reader.Reset();

            return dsTgt;
        }

        /// <summary>
        /// Inspects the data and creates column names in a table
        /// </summary>
        public static DataTable BuildSchema(IExcelDataReader reader, DataTable dt, string sheet, bool bHeaderRow)
        {
            dt = dt ?? new DataTable();
            dt.TableName = sheet;
            if (bHeaderRow)
            {
                // This consumes the header row, so the data loop in LoadTable starts on the next
                // row.
                reader.Read();

                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string sColName = "";
                    object oCol = reader.GetValue(i);
                    if (oCol != null) 
                        sColName = oCol.ToString();
                    //if there is no column header, create one
                    
                    if (sColName.IsNullOrEmpty() || dt.Columns.Contains(sColName))
                    {
                        // Empty or duplicate names fall back to the position. If "Column3" is
                        // already taken, the result is "Column3_1", then "Column3_1_1".
                        sColName = string.Format("Column{0}", i + 1);
                        while (dt.Columns.Contains(sColName))
                            sColName += "_1";
                            
                    }

                    dt.Columns.Add(sColName);
                    
                }
            }
            else
            {
                for (int i = 0; i < reader.FieldCount; i++)
                    dt.Columns.Add(String.Format("Column{0}", i + 1));
            }

            return dt;
        }
        #endregion
        #region LoadSheet method
        /// <summary>
        /// Loads the data from a sheet into a datatable. The datatable can exist already. If dtTgt is null, the table of
        /// the same name in the dataset is used, or a new one is created. If the sheet name is not passed as a parameter,
        /// the DataTable.TableName property will be used. If both are blank, an exception will be thrown
        /// </summary>
        public static DataTable LoadTable(IExcelDataReader reader, DataSet ds, DataTable dtTgt, string sheet, bool bHeaderRow)
        {
            if (ds == null)
            {
                if (dtTgt != null)
                    ds = dtTgt.DataSet;
                if (ds == null)
                    ds = new DataSet();
            }

            // Without a sheet name, the target table's name is used as the sheet to read.
            if (sheet.IsNullOrEmpty())
            {
                if (dtTgt != null)
                    sheet = dtTgt.TableName;
                else
                    throw new ArgumentException("Sheet cannot be blank");
            }

            Core.NavigateToSheet(reader, sheet);
            DataTable dtTemp = null;
            if (dtTgt == null)
            {
                if (ds.Tables.Contains(sheet))
                {
                    dtTgt = ds.Tables[sheet];
                    // Existing table: the schema goes into a throwaway table only to map sheet
                    // column positions to names, so the target's columns stay as they are apart
                    // from names it lacks.
                    dtTemp = BuildSchema(reader, null, sheet, bHeaderRow);
                }
                else
                {
                    dtTgt = new DataTable();
                    ds.Tables.Add(dtTgt);
                    // New table: the schema is built straight into the target, so dtTemp and dtTgt
                    // are the same object here.
                    dtTemp = BuildSchema(reader, dtTgt, sheet, bHeaderRow);
                }
            }
            else
                dtTemp = BuildSchema(reader, null, sheet, bHeaderRow);


            Dictionary<string, int> dictSchemaCols = new Dictionary<string, int>();
            foreach (DataColumn dc in dtTemp.Columns)
            {
                // Keys are unique because BuildSchema never adds a name twice, so Add cannot throw
                // here.
                dictSchemaCols.Add(dc.ColumnName, dictSchemaCols.Count);
            }


            Dictionary<int, string> schemaIndexes = new Dictionary<int, string>();
            foreach (KeyValuePair<string, int> dc in dictSchemaCols)
            {
                schemaIndexes.Add(dc.Value, dc.Key);                
            }

            // Process the data to read
            while (reader.Read()) 
            {
                DataRow dr = dtTgt.NewRow();
                for (int iCol = 0; iCol < reader.FieldCount; iCol++)
                {
                    string cellColumn = "";
                    if (!schemaIndexes.TryGetValue(iCol, out cellColumn))
                    {
                        // Rows wider than the header row get generated names by position; for
                        // example, the 7th cell becomes "Column7" and is remembered for later
                        // rows.
                        cellColumn = string.Format("Column{0}", iCol + 1);
                        schemaIndexes.Add(iCol, cellColumn);
                    }

                    // Any name the target lacks is added as a column before the cell is written,
                    // so the dr[cellColumn] assignment does not fail.
                    if (!dtTgt.Columns.Contains(cellColumn))
                        dtTgt.Columns.Add(cellColumn);

                    object oVal = reader.GetValue(iCol);
                    // Null cells leave the field as DBNull, and every other value is stored as its
                    // string form.
                    if (oVal != null)
                        dr[cellColumn] = oVal.ToString();
                }
                dtTgt.Rows.Add(dr);
            }


            // The reader is reset so that later loads start from the beginning again.
            reader.Reset();

            // Loaded rows are marked Unchanged, so they do not count as pending additions.
            dtTgt.AcceptChanges();
            return dtTgt;
        }
        #endregion
        #endregion
    }
}
