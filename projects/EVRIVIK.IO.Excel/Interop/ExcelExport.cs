/*
 * Exports ADO.NET DataSets and DataTables to Excel files by driving the Excel application through
 * COM interop, and offers cell-level helpers for values, merges, borders, bold text, frozen header
 * rows and list validation. Every export overload ends in the DataSet overload taking an
 * ISpreadsheetBuilder. That overload starts Excel, adds a workbook and makes its sheet count match
 * the table count. It then lets the builder fill one sheet per table, names each sheet after its
 * table and saves the workbook. Each COM object is held in a SafeCOM inside a using block, so the
 * wrappers are disposed in reverse order of acquisition, and Excel is told to quit in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.IO;
using System.Reflection;
using EVRIVIK.Instrumentation;



namespace EVRIVIK.IO.Excel.Interop
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class ExcelExport
    {
        /// <summary>
        /// Mapped to a file extension by FileExtension and to an Excel save format by
        /// ExcelFileFormat.
        /// </summary>
        public enum ExportFormat
        {
            CSV,
            Fixed,
            Excel,
            Excel2007
        }
        /// <summary>
        /// Uses the default SpreadsheetBuilder through the three-argument overload, without column
        /// auto-fit.
        /// </summary>
        public static void ExportDataSet(DataSet ds, string strFileName)
        {
            ExportDataSet(ds, strFileName, false);
        }

        /// <summary>
        /// spreadsheetBuilder may be null, in which case the sheets are only created and named,
        /// with no cell content. The workbook is saved in the format that ExcelFileFormat gives for
        /// ExportFormat.Excel.
        /// </summary>
        public static void ExportDataSet(DataSet ds, string strFileName, bool cellWidthAutoFit, ISpreadsheetBuilder spreadsheetBuilder)
        {
            // ApplicationClass starts a new Excel instance; the try/finally below calls Quit on it
            // even when building or saving throws.
            using (SafeCOM<Excel.Application> safeapp = new SafeCOM<Microsoft.Office.Interop.Excel.Application>(new Excel.ApplicationClass()))
            {
                Excel.Application m_objexcel = safeapp.Object;
                try
                {

                using (SafeCOM<Excel.Workbooks> safewb = new SafeCOM<Microsoft.Office.Interop.Excel.Workbooks>(m_objexcel.Workbooks))
                {
                    Excel.Workbooks m_objbooks = safewb.Object;

                    using (SafeCOM<Excel._Workbook> safeob = new SafeCOM<Microsoft.Office.Interop.Excel._Workbook>((Excel._Workbook)(m_objbooks.Add(Type.Missing))))
                    {

                        Excel._Workbook m_objbook = safeob.Object;

                        using (SafeCOM<Excel.Sheets> safews = new SafeCOM<Microsoft.Office.Interop.Excel.Sheets>(m_objbook.Worksheets))
                        {
                            Excel.Sheets m_objsheets = safews.Object;

                            // A new workbook comes with Excel's default number of sheets, so blank
                            // sheets are added until there is one per table. For example, 5 tables
                            // and 3 default sheets add 2; when there are already at least as many
                            // sheets as tables, the loop does not run.
                            for (int iTbl = ds.Tables.Count - m_objsheets.Count; iTbl > 0; iTbl--)
                            {
                                m_objsheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                            }

                            // Surplus sheets beyond the table count are collected first and
                            // deleted afterwards, so the deletions do not shift the 1-based
                            // indexes still being read. For example, 1 table and 3 sheets collects
                            // sheets 2 and 3.
                            List<SafeCOM<object>> SAFE_WORKSHEETS_OBJECTS = new List<SafeCOM<object>>();

                            for (int iTbl = ds.Tables.Count + 1; iTbl <= m_objsheets.Count; iTbl++)
                            {
                                SAFE_WORKSHEETS_OBJECTS.Add(new SafeCOM<object>(m_objsheets.get_Item(iTbl)));
                            }
                            foreach (SafeCOM<object> safe in SAFE_WORKSHEETS_OBJECTS)
                            {
                                using (SafeCOM<Excel._Worksheet> safews02 = new SafeCOM<Microsoft.Office.Interop.Excel._Worksheet>((Excel._Worksheet)safe.Object))
                                {
                                    safews02.Object.Delete();
                                }
                                // The wrapper around the raw sheet object is disposed after the
                                // worksheet wrapper built from it.
                                safe.Dispose();
                            }
                            SAFE_WORKSHEETS_OBJECTS.Clear();

                            int iTbl0 = 0;
                            // Sheet i+1 receives table i, because Sheets is 1-based and Tables is
                            // 0-based.
                            for (; iTbl0 < ds.Tables.Count; iTbl0++)
                            {
                                using (SafeCOM<object> safeobj = new SafeCOM<object>(m_objsheets.get_Item(iTbl0 + 1)))
                                {
                                    using (SafeCOM<Excel._Worksheet> safews0 = new SafeCOM<Microsoft.Office.Interop.Excel._Worksheet>((Excel._Worksheet)safeobj.Object))
                                    {
                                        Excel._Worksheet work = safews0.Object;

                                        if (spreadsheetBuilder != null)
                                        {
                                            spreadsheetBuilder.FillWorksheet(ds.Tables[iTbl0], work, cellWidthAutoFit);
                                        }
                                        // The rename happens after filling, so the builder still
                                        // sees the sheet under its default name.
                                        work.Name = ds.Tables[iTbl0].TableName;
                                    }
                                }

                                // The first sheet is activated after each table, so it is the
                                // active sheet when the workbook is saved.
                                using (SafeCOM<object> safeobj = new SafeCOM<object>(m_objsheets.get_Item(1)))
                                {
                                    using (SafeCOM<Excel._Worksheet> safews0 = new SafeCOM<Microsoft.Office.Interop.Excel._Worksheet>((Excel._Worksheet)safeobj.Object))
                                    {
                                        safews0.Object.Activate();
                                    }
                                }
                            }
                        }

                        // A name without an extension gets .xls, matching the xlExcel8 save
                        // format; an existing extension is kept as is.
                        if (Path.GetExtension(strFileName).Length == 0)
                        {
                            strFileName += FileExtension(ExportFormat.Excel);
                        }
                        m_objbook.SaveAs(
                            strFileName,
                            ExcelFileFormat(ExportFormat.Excel),
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Excel.XlSaveAsAccessMode.xlExclusive,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                        // Closed without saving again, since SaveAs has already written the file.
                        m_objbook.Close(false, Type.Missing, Type.Missing);
                    }

                    m_objbooks.Close();

                }


                }
                finally
                {
                    m_objexcel.Quit();
                }
            }
        }

        /// <summary>
        /// The default SpreadsheetBuilder writes column names in row 1 and data from row 2.
        /// </summary>
        public static void ExportDataSet(DataSet ds, string strFileName, bool cellWidthAutoFit)
        {
            SpreadsheetBuilder spreadsheetBuilder = new SpreadsheetBuilder();

            ExportDataSet(ds, strFileName, cellWidthAutoFit, spreadsheetBuilder);
        }

        /// <summary>
        /// Writes each table to its own file in strPathName, named after its TableName, with the
        /// extension taken from fmt by the DataTable overload.
        /// </summary>
        public static void ExportDataSetToMultipleFiles(DataSet ds, 
            string strPathName, ExportFormat fmt)
        {
            foreach (DataTable dt in ds.Tables)
            {
                ExportDataSet(dt, Path.Combine(strPathName, dt.TableName), fmt);
            }
        }

        /// <summary>
        /// Single-table export without column auto-fit.
        /// </summary>
        public static void ExportDataSet(DataTable dt,
            string strFileName, ExportFormat fmt)
        {
            bool cellWidthAutoFit = false;

            ExportDataSet(dt, strFileName, fmt, cellWidthAutoFit);
        }
        
        /// <summary>
        /// Wraps one table in a new DataSet. A DataTable can belong to only one DataSet, so a table
        /// that already has one is copied with its data rather than moved. A free table is added
        /// directly and is then owned by the new DataSet.
        /// </summary>
        public static void ExportDataSet(DataTable dt,
            string strFileName, ExportFormat fmt, bool cellWidthAutoFit)
        {
            DataSet ds = new DataSet();

            ds.Tables.Add(dt.DataSet != null ? dt.Copy() : dt);

            // The extension from fmt is added only when the name has none, for example "report"
            // with CSV becomes "report.csv". The file itself is written by the DataSet overload
            // with the ExportFormat.Excel save format.
            if (Path.GetExtension(strFileName).Length == 0)
            {
                strFileName = PathEx.AddExtension(strFileName, FileExtension(fmt));
            }
            ExportDataSet(ds, strFileName, cellWidthAutoFit);
        }
        
        /// <summary>
        /// Maps an export format to Excel's SaveAs format; any unlisted value falls back to CSV.
        /// </summary>
        public static Excel.XlFileFormat ExcelFileFormat(ExportFormat fmt)
        {
            switch (fmt)
            {
                case ExportFormat.CSV:
                    return Excel.XlFileFormat.xlCSV;
                case ExportFormat.Fixed:
                    return Excel.XlFileFormat.xlTextPrinter;
                case ExportFormat.Excel:
                    return Excel.XlFileFormat.xlExcel8;
                case ExportFormat.Excel2007:
                    return Excel.XlFileFormat.xlOpenXMLWorkbook;
                default:
                    return Excel.XlFileFormat.xlCSV;
            }
        }

        /// <summary>
        /// Maps an export format to a file extension that includes the dot; Fixed and any unlisted
        /// value both give .txt.
        /// </summary>
        public static string FileExtension(ExportFormat fmt)
        {
            switch (fmt)
            {
                case ExportFormat.CSV:
                    return ".csv";
                case ExportFormat.Fixed:
                    return ".txt";
                case ExportFormat.Excel:
                    return ".xls";
                case ExportFormat.Excel2007:
                    return ".xlsx";
                default:
                    return ".txt";
            }
        }

        /// <summary>
        /// 1-based Excel row and column of a single cell.
        /// </summary>
        public class CellCursor
        {
            public int RowNo;
            public int ColumnNo;
        }
        /// <summary>
        /// Corners of a rectangular range, 1-based: the Smaller fields give the top-left cell and
        /// the Greater fields the bottom-right cell.
        /// </summary>
        public class RangeCursor
        {
            public int SmallerRowNo;
            public int SmallerColumnNo;
            public int GreaterRowNo;
            public int GreaterColumnNo;
        }
        /// <summary>
        /// Border settings used by BorderAround and MakeBordersVisible; the defaults are a thin
        /// continuous line in Excel's automatic colour.
        /// </summary>
        public class ExcelBorder
        {
            public Excel.XlLineStyle LineStyle = Excel.XlLineStyle.xlContinuous;
            public Excel.XlBorderWeight BorderWeight = Excel.XlBorderWeight.xlThin;
            public Excel.XlColorIndex ColorIndex = Excel.XlColorIndex.xlColorIndexAutomatic;
        }

        /// <summary>
        /// Default builder that writes the table into the sheet as a plain grid, one interop call
        /// per cell.
        /// </summary>
        public class SpreadsheetBuilder : ISpreadsheetBuilder
        {
            public void FillWorksheet(DataTable dt, Excel._Worksheet wks, bool cellWidthAutoFit)
            {
                // Column names go in row 1. Ordinal is 0-based while Excel columns start at 1, so
                // ordinal 0 lands in column A.
                foreach (DataColumn col in dt.Columns)
                {
                    CellCursor headerCursor = new CellCursor();
                    headerCursor.RowNo = 1;
                    headerCursor.ColumnNo = col.Ordinal + 1;
                    AssignValueToCell(wks, headerCursor, col.ColumnName);
                }

                // Data starts under the header row and each DataRow takes the next row, so the
                // third DataRow goes to row 4.
                int rowNo = 2;
                foreach (DataRow row in dt.Rows)
                {
                    foreach (DataColumn col in dt.Columns)
                    {
                        CellCursor cellCursor = new CellCursor();
                        cellCursor.RowNo = rowNo;
                        cellCursor.ColumnNo = col.Ordinal + 1;
                        AssignValueToCell(wks, cellCursor, row[col]);
                    }
                    rowNo++;
                }

                // Runs after every value is written, so the widths reflect the full content.
                if (cellWidthAutoFit)
                {
                    AutoFit(wks);
                }
            }
        }

        /// <summary>
        /// Writes the value without a border.
        /// </summary>
        public static void AssignValueToCell(Excel._Worksheet wks, CellCursor cellCursor, object oValue)
        {
            AssignValueToCell(wks, cellCursor, oValue, null);
        }
        /// <summary>
        /// Finds the single cell through wks.Cells[row, column] and writes oValue as a 1×1 array
        /// through set_Value. When a border is given, it is drawn around that one cell only.
        /// </summary>
        public static void AssignValueToCell(Excel._Worksheet wks, CellCursor cellCursor, object oValue, ExcelBorder border)
        {
            using (SafeCOM<Excel.Range> saferng = new SafeCOM<Excel.Range>(wks.Cells))
            {
                using (SafeCOM<object> safeobj = new SafeCOM<object>(saferng.Object[cellCursor.RowNo, cellCursor.ColumnNo]))
                {

                    using (SafeCOM<Excel.Range> safecells = new SafeCOM<Excel.Range>((Excel.Range)safeobj.Object))
                    {
                        Excel.Range cells = safecells.Object;

                        cells.set_Value(Type.Missing, new object[1, 1] { { oValue } });

                        if (border != null)
                        {
                            cells.BorderAround(border.LineStyle,
                                               border.BorderWeight,
                                               border.ColorIndex, Type.Missing);

                        }
                    }
                }
            }
        }


        /// <summary>
        /// Merges without a border.
        /// </summary>
        public static void MergeCells(Excel._Worksheet wks, CellCursor cellCursor1, CellCursor cellCursor2, object oValue)
        {
            MergeCells(wks, cellCursor1, cellCursor2, oValue, null);
        }
        /// <summary>
        /// Builds the range between the two cursors from A1-style addresses via ExcelColumnLabel,
        /// merges it into one cell and aligns it to the top. If oValue is not null, it is written
        /// to the cell at cellCursor1, which a merged area displays when cellCursor1 is its
        /// top-left corner.
        /// </summary>
        public static void MergeCells(Excel._Worksheet wks, CellCursor cellCursor1, CellCursor cellCursor2, object oValue, ExcelBorder border)
        {
            using (SafeCOM<object> safemerge = new SafeCOM<object>(
                wks.get_Range(ExcelColumnLabel(cellCursor1.ColumnNo) + cellCursor1.RowNo,
                              ExcelColumnLabel(cellCursor2.ColumnNo) + cellCursor2.RowNo)))
            {

                using (SafeCOM<Excel.Range> saferng = new SafeCOM<Excel.Range>(wks.Cells))
                {
                    using (SafeCOM<object> safeobj = new SafeCOM<object>(saferng.Object[cellCursor1.RowNo, cellCursor1.ColumnNo]))
                    {


                        using (SafeCOM<Excel.Range> safecells = new SafeCOM<Excel.Range>((Excel.Range)safeobj.Object))
                        {
                            using (SafeCOM<Excel.Range> mergecells = new SafeCOM<Excel.Range>((Excel.Range)safemerge.Object))
                            {
                                // across set to false merges the whole rectangle into a single
                                // cell rather than one merge per row.
                                bool across = false;

                                mergecells.Object.Merge(across);

                                mergecells.Object.MergeCells = true;

                                mergecells.Object.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;

                                // A null value leaves whatever the cell already holds.
                                if (oValue != null)
                                {
                                    safecells.Object.set_Value(Type.Missing, new object[1, 1] { { oValue } });
                                }
                                if (border != null)
                                {
                                    mergecells.Object.BorderAround(border.LineStyle,
                                                                   border.BorderWeight,
                                                                   border.ColorIndex, Type.Missing);
                                }
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Converts a 1-based column number to letters: 1 to 26 give A to Z, and larger numbers
        /// give two letters.
        /// </summary>
        private static string ExcelColumnLabel(int iColumn)
        {
            int features = 26;

            if (iColumn <= features)
            {
                return "" + (char)(65 + (iColumn - 1));

            }
            else
            {
                // Shifts to 0-based within the two-letter labels. For example, 27 becomes 0 and
                // gives AA, 53 becomes 26 and gives BA, and 702 gives ZZ.
                iColumn -= (features + 1);
                char first = (char)(65 + (iColumn / features));
                char second = (char)(65 + (iColumn % features));

                return string.Format("{0}{1}", first, second);
            }
        }

        /// <summary>
        /// Works on every column of the sheet. The first AutoFit runs with wrapping off, so each
        /// column widens to its longest unwrapped text; wrapping is then turned on and AutoFit runs
        /// again.
        /// </summary>
        public static void AutoFit(Excel._Worksheet wks)
        {
            using (SafeCOM<Excel.Range> safecol = new SafeCOM<Excel.Range>(wks.Columns))
            {

                safecol.Object.WrapText = false;

                safecol.Object.AutoFit();

                safecol.Object.WrapText = true;

                safecol.Object.AutoFit();
            }
        }

        /// <summary>
        /// Applies the default ExcelBorder settings through the range's Borders collection, which
        /// sets every border of the cells between the two cursors. BorderAround, by contrast, draws
        /// only the outline.
        /// </summary>
        public static void MakeBordersVisible(Excel._Worksheet wks, CellCursor cellCursor1, CellCursor cellCursor2)
        {
            using (SafeCOM<Excel.Range> saferng = new SafeCOM<Excel.Range>(wks.get_Range(ExcelColumnLabel(cellCursor1.ColumnNo) + cellCursor1.RowNo,
                                                                                         ExcelColumnLabel(cellCursor2.ColumnNo) + cellCursor2.RowNo)))
            {
                using (SafeCOM<Excel.Borders> safebrdrs = new SafeCOM<Excel.Borders>(saferng.Object.Borders))
                {

                    ExcelBorder border = new ExcelBorder();
                    safebrdrs.Object.LineStyle = border.LineStyle;
                    safebrdrs.Object.Weight = border.BorderWeight;
                    safebrdrs.Object.ColorIndex = border.ColorIndex;
                }
            }
        }


        /// <summary>
        /// Sets bold for every cell between the two cursors.
        /// </summary>
        public static void MakeTextBold(Excel._Worksheet wks, CellCursor cellCursor1, CellCursor cellCursor2)
        {
            using (SafeCOM<Excel.Range> saferng = new SafeCOM<Excel.Range>(wks.get_Range(ExcelColumnLabel(cellCursor1.ColumnNo) + cellCursor1.RowNo,
                                                                                         ExcelColumnLabel(cellCursor2.ColumnNo) + cellCursor2.RowNo)))
            {
                using (SafeCOM<Excel.Font> saferange = new SafeCOM<Excel.Font>(saferng.Object.Font))
                {

                    saferange.Object.Bold = true;

                }
            }
        }

        /// <summary>
        /// Freezes rows 1 to numberOfRowsInHeader. FreezePanes acts on the active window at its
        /// current selection, so the sheet is activated first and the row below the header is
        /// selected; for example, 1 selects row 2 and freezes row 1. A1 is selected again
        /// afterwards.
        /// </summary>
        public static void FreezeTopHeader(Excel._Worksheet wks, int numberOfRowsInHeader)
        {
            wks.Activate();

            using (SafeCOM<Excel.Application> saferng01 = new SafeCOM<Excel.Application>(wks.Application))
            {
                using (SafeCOM<Excel.Window> saferng = new SafeCOM<Excel.Window>(saferng01.Object.ActiveWindow))
                {
                    using (SafeCOM<Excel.Range> saferng1 = new SafeCOM<Excel.Range>(wks.get_Range(string.Format("A{0}", numberOfRowsInHeader + 1),
                                                                                                  string.Format("A{0}", numberOfRowsInHeader + 1))))
                    {
                        using (SafeCOM<Excel.Range> saferng2 = new SafeCOM<Excel.Range>(saferng1.Object.EntireRow))
                        {
                            using (SafeCOM<Excel.Range> saferng3 = new SafeCOM<Excel.Range>(wks.get_Range("A1", "A1")))
                            {
                                saferng2.Object.Select();
                                saferng.Object.FreezePanes = true;
                                saferng3.Object.Select();
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Turns the cells in rcValidation into a drop-down list whose entries come from rcLookup.
        /// The lookup address is taken in absolute, sheet-qualified form, as in the sample comment
        /// below, and stored under the name ValidationData. The validation list then refers to that
        /// name.
        /// </summary>
        public static void SetLookup(Excel._Worksheet wks, RangeCursor rcValidation, RangeCursor rcLookup)
        {
            using (SafeCOM<Excel.Range> safeValRng = new SafeCOM<Excel.Range>(wks.get_Range(
                ExcelColumnLabel(rcValidation.SmallerColumnNo) + rcValidation.SmallerRowNo,
                ExcelColumnLabel(rcValidation.GreaterColumnNo) + rcValidation.GreaterRowNo)))
            {

                using (SafeCOM<Excel.Range> safeLookRng = new SafeCOM<Excel.Range>(wks.get_Range(
                    ExcelColumnLabel(rcLookup.SmallerColumnNo) + rcLookup.SmallerRowNo,
                    ExcelColumnLabel(rcLookup.GreaterColumnNo) + rcLookup.GreaterRowNo)))
                {

                    using (SafeCOM<Excel.Names> safenames = new SafeCOM<Excel.Names>(wks.Names))
                    {

                        using (SafeCOM<Excel.Validation> safeval = new SafeCOM<Excel.Validation>(safeValRng.Object.Validation))
                        {
                            StringBuilder sbName = new StringBuilder("="); // '=Sheet1!$AP$2:$AP$5'
                            sbName.Append(safeLookRng.Object.get_Address(true, true,
                                Excel.XlReferenceStyle.xlA1, true, true));

                            string strName = sbName.ToString();

                            safenames.Object.Add("ValidationData", strName, true,
                                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                            // With the warning alert style, typing a value outside the list raises
                            // a warning that the user may accept.
                            safeval.Object.Add(Excel.XlDVType.xlValidateList,
                                               Excel.XlDVAlertStyle.xlValidAlertWarning,
                                               Excel.XlFormatConditionOperator.xlBetween,
                                               "=ValidationData", Type.Missing);
                        }
                    }
                }
            }
        }
    }
}
