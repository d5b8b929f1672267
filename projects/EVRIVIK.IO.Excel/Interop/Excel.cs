/*
 * Wraps Excel COM interop so callers can open a workbook, visit one worksheet, every worksheet or
 * none, and read or write cells by row and column or by A1 or R1C1 reference. Core._ProcessExcel
 * starts its own Excel application, opens the file (with a password when one is given), hands the
 * workbook and each selected worksheet to an IWorkbookProcessor, and calls Quit in a finally
 * block. Each COM object it touches is held in a SafeCOM inside a using block. The Safe* classes
 * and the CoreExtenders helpers hand back such wrappers for sheets and cells, which the caller
 * must dispose. CellCursor carries the 1-based coordinates the Cells indexer uses and converts
 * between column letters and numbers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using EVRIVIK.Common;
using EVRIVIK.Instrumentation;

namespace EVRIVIK.IO.Excel.Interop
{
    using Excel = Microsoft.Office.Interop.Excel;

    #region Safety Net
    /// <summary>
    /// Base for the Safe* wrappers: each subclass stores a SafeCOM&lt;T&gt; in m_ExcelObject from
    /// its constructor, and Dispose passes on to that wrapper.
    /// </summary>
    public class SafeExcelObject : IDisposable
    {
        protected IDisposable m_ExcelObject;

        public void Dispose()
        {
            // Clearing the field after disposing makes a second Dispose a no-op.
            if (m_ExcelObject != null)
            {
                m_ExcelObject.Dispose();
                m_ExcelObject = null;
            }
        }
    }

    public class SafeWorkbook : SafeExcelObject
    {
        internal SafeWorkbook(Excel.Workbook wb)
        {
            m_ExcelObject = new SafeCOM<Excel.Workbook>(wb);
        }

        /// <summary>
        /// Casts back to the SafeCOM&lt;T&gt; stored by the constructor; after Dispose the field is
        /// null, so reading this throws a NullReferenceException.
        /// </summary>
        public Excel.Workbook Workbook { get { return ((SafeCOM<Excel.Workbook>)m_ExcelObject).Object; } }
    }

    public class SafeWorksheet : SafeExcelObject
    {
        internal SafeWorksheet(Excel.Worksheet ws)
        {
            m_ExcelObject = new SafeCOM<Excel.Worksheet>(ws);
        }

        public Excel.Worksheet Worksheet { get { return ((SafeCOM<Excel.Worksheet>)m_ExcelObject).Object; } }
    }

    public class SafeRange : SafeExcelObject
    {
        internal SafeRange(Excel.Range rng)
        {
            m_ExcelObject = new SafeCOM<Excel.Range>(rng);
        }

        public Excel.Range Range { get { return ((SafeCOM<Excel.Range>)m_ExcelObject).Object; } }
    }
    #endregion

    /// <summary>
    /// Row and column in the 1-based numbering of Excel's Cells indexer, with column A as 1.
    /// </summary>
    public class CellCursor
    {
        public CellCursor(int iRow, int iCol)
        {
            Row = iRow;
            Col = iCol;
        }

        /// <summary>
        /// Column given as letters, so ("C", 5) gives Row 5, Col 3.
        /// </summary>
        public CellCursor(string colRef, int iRow)
        {
            Row = iRow;
            Col = ColumnOrdinal(colRef);
        }

        /// <summary>
        /// Accepts R1C1 form without brackets or A1 form, case-insensitively because of the
        /// upper-casing. "r3c4" matches the first alternative with C = "4", which is numeric and
        /// used as is; "B7" matches the second with C = "B", which ColumnOrdinal turns into 2.
        /// Match searches the whole string and uses the first matching part; when nothing matches,
        /// Row and Col stay 0.
        /// </summary>
        public CellCursor(string cellRef)
        {
            cellRef = cellRef.ToUpper();
            using (RegexAssistant assistant = new RegexAssistant(@"(R(?<R>\d+)C(?<C>\d+))|((?<C>[A-Z]+)(?<R>\d+))", true))
            {
                Match match = assistant.Match(cellRef);
                if (match.Success)
                {
                    // Both alternatives define groups R and C, so whichever one matched fills
                    // both; the StringValue results are assigned to the int properties directly.
                    StringValue val = match.Groups["R"].Value.AssistedStringValue();
                    StringValue colVal = match.Groups["C"].Value.AssistedStringValue();
                    Row = val;
                    if (colVal.IsInt)
                        Col = colVal;
                    else
                        Col = ColumnOrdinal(colVal);
                }
            }
        }

        public int Row { get; private set; }
        public int Col { get; private set; }

        /// <summary>
        /// Reads the letters as a base-26 number with no zero digit (A=1 to Z=26), working
        /// leftwards from the last letter with weights 1, 26, 676 and so on. For "AB": B adds 2*1,
        /// A adds 1*26, total 28. Null or empty gives 0.
        /// </summary>
        public static int ColumnOrdinal(string colRef)
        {
            if (colRef.IsNullOrEmpty())
                return 0;

            colRef = colRef.ToUpper();
            int iOrdinal = 0;
            int iMag = 1;
            char[] chars = colRef.ToCharArray();
            for (int i = chars.Length - 1; i >= 0; --i)
            {
                iOrdinal += iMag * (chars[i] - 'A' + 1);
                iMag *= 26;
            }
            
            return iOrdinal;
        }

        /// <summary>
        /// Inverse of ColumnOrdinal. Subtracting 1 before the modulo makes 26 map to 'Z' and not to
        /// a zero digit. For 28: mod 1 gives 'B' and dividend (28-1)/26 = 1; then mod 0 gives 'A'
        /// and dividend 0; result "AB". Zero or a negative number gives an empty string.
        /// </summary>
        public static string ColumnRef(int col)
        {
            int dividend = col;
            string colRef = "";
            while (dividend > 0)
            {
                int mod = (dividend - 1) % 26;
                colRef = Convert.ToChar('A' + mod).ToString() + colRef;
                dividend = (dividend - mod) / 26;
            }

            return colRef;
        }

        public string ColRef { get { return ColumnRef(Col); } }

        /// <summary>
        /// A '$' goes before the column letters and before the row number as requested: Row 5, Col
        /// 3 gives "$C$5" with both flags set and "C5" with neither.
        /// </summary>
        public string CellRefA1(bool bAbsoluteRow = false, bool bAbsoluteCol = false)
        {
            return string.Format("{0}{1}{2}{3}", bAbsoluteCol ? "$" : "", ColumnRef(Col), bAbsoluteRow ? "$" : "", Row);
        }

        /// <summary>
        /// Each part not marked absolute is wrapped in brackets around Row or Col itself: Row 5,
        /// Col 3 gives "R[5]C[3]" by default and "R5C3" with both flags set.
        /// </summary>
        public string CellRefR1C1(bool bAbsoluteRow = false, bool bAbsoluteCol = false)
        {
            string rowSuffix = Row.ToString();
            string colSuffix = Col.ToString();
            if (!bAbsoluteRow)
                rowSuffix = "[" + rowSuffix + "]";

            if (!bAbsoluteCol)
                colSuffix = "[" + colSuffix + "]";

            return string.Format("R{0}C{1}", rowSuffix, colSuffix);
        }
    }

    public class Core
    {
        /// <summary>
        /// Callback that _ProcessExcel runs with the open workbook; sheet is null in whole-workbook
        /// mode. The worksheet wrapper is disposed and Excel is told to quit once Execute returns,
        /// so references should not be kept past the call.
        /// </summary>
        public interface IWorkbookProcessor
        {
            void Execute(Excel.Workbook book, Excel.Worksheet sheet);
        }

        /// <summary>
        /// Marker passed as the sheet name to make _ProcessExcel visit every worksheet; a requested
        /// sheet name equal to it is treated the same way.
        /// </summary>
        public const string ALL_SHEETS = "__$$ALL_SHEETS$$__";

        #region Sheets
        /// <summary>
        /// Collects worksheet names in the order _ProcessExcel visits them, index 1 up to Count.
        /// </summary>
        private class SheetsIterator : IWorkbookProcessor
        {
            public void Execute(Excel.Workbook book, Excel.Worksheet sheet)
            {
                m_lstSheets.Add(sheet.Name);
            }

            public List<string> Sheets { get { return m_lstSheets; } }
            private List<string> m_lstSheets = new List<string>();

        }

        /// <summary>
        /// Starts a separate Excel application just to read the names; an empty pwd opens the file
        /// without a password.
        /// </summary>
        public static List<string> Sheets(string file, string pwd)
        {
            SheetsIterator iterator = new SheetsIterator();
            ProcessAllWorksheets(file, pwd, iterator);
            return iterator.Sheets;
        }

        public static List<string> Sheets(string file)
        {
            return Sheets(file, "");
        }
        #endregion

        #region IWorkbookProcessor
        #region Overloads
        /// <summary>
        /// Safely opens a workbook and hands it to the IWorkbookProcessor without a worksheet.
        /// </summary>
        public static void ProcessWorkbook(string file, IWorkbookProcessor processor)
        {
            _ProcessExcel(file, "", "", processor);
        }

        /// <summary>
        /// Safely opens a password protected workbook and hands it to the IWorkbookProcessor without a worksheet.
        /// </summary>
        public static void ProcessWorkbook(string file, string pwd, IWorkbookProcessor processor)
        {
            _ProcessExcel(file, "", pwd, processor);
        }

        /// <summary>
        /// Safely opens a file for processing while iterating all worksheets in the file.
        /// </summary>
        public static void ProcessAllWorksheets(string file, IWorkbookProcessor processor)
        {
            _ProcessExcel(file, ALL_SHEETS, "", processor);
        }

        /// <summary>
        /// Safely opens a password protected workbook for processing while iterating all worksheets in the file.
        /// </summary>
        public static void ProcessAllWorksheets(string file, string pwd, IWorkbookProcessor processor)
        {
            _ProcessExcel(file, ALL_SHEETS, pwd, processor);
        }

        public static void ProcessWorksheet(string file, string sheet, IWorkbookProcessor processor)
        {
            _ProcessExcel(file, sheet, "", processor);
        }

        public static void ProcessWorksheet(string file, string pwd, string sheet, IWorkbookProcessor processor)
        {
            _ProcessExcel(file, sheet, pwd, processor);
        }
        #endregion

        private static void _ProcessExcel(string file, string sheet, string pwd, IWorkbookProcessor processor)
        {
            // Missing.Value fills each optional Workbooks.Open parameter that is not set.
            object missing = System.Reflection.Missing.Value;

            // Each call starts its own Excel.Application and quits it before returning.
            using (SafeCOM<Excel.Application> app = new SafeCOM<Excel.Application>(new Excel.ApplicationClass()))
            {
                // The try sits inside the application's using block, so Quit runs even when
                // opening the file or a processor throws. The workbook's using block ends first,
                // and the application wrapper is disposed after Quit.
                try
                {
                    // The password goes in the fifth positional argument, Open's Password
                    // parameter; with an empty pwd every optional argument is left missing.
                    using (SafeCOM<Excel.Workbook> wb = pwd.IsNotEmpty() ? new SafeCOM<Excel.Workbook>(app.Object.Workbooks.Open(file, missing, missing, missing, pwd, missing, missing, missing, missing, missing, missing, missing, missing, missing, missing)) : new SafeCOM<Excel.Workbook>(app.Object.Workbooks.Open(file, missing, missing, missing, missing, missing, missing, missing, missing, missing, missing, missing, missing, missing, missing)))
                    {
                        // An empty sheet name means whole-workbook mode, in which Execute receives
                        // a null worksheet.
                        if (sheet.IsNotEmpty())
                        {
                            if (sheet == ALL_SHEETS)
                            {
                                // Worksheets is 1-based, hence i + 1. Each sheet's wrapper is
                                // disposed before the next one is fetched, and Count is read again
                                // on every pass.
                                for (int i = 0; i < wb.Object.Worksheets.Count; i++)
                                {
                                    using (SafeCOM<Excel.Worksheet> ws = new SafeCOM<Excel.Worksheet>(wb.Object.Worksheets[i + 1] as Excel.Worksheet))
                                    {
                                        processor.Execute(wb.Object, ws.Object);
                                    }
                                }
                            }
                            else
                            {
                                // A string index makes the Worksheets indexer select by sheet
                                // name, not by position.
                                using (SafeCOM<Excel.Worksheet> ws = new SafeCOM<Excel.Worksheet>(wb.Object.Worksheets[sheet] as Excel.Worksheet))
                                {
                                    processor.Execute(wb.Object, ws.Object);
                                }
                            }
                        }
                        else
                            processor.Execute(wb.Object, null);
                    }
                }
                finally { app.Object.Quit(); }
            }
        }
        #endregion

        #region Memory Management
        /// <summary>
        /// Sets the runtime callable wrapper's reference count to zero with
        /// Marshal.FinalReleaseComObject and clears the caller's variable through ref, so calling
        /// again on the same variable does nothing. The other overloads do the same for Workbook,
        /// Worksheet and Range.
        /// </summary>
        public static void ResetExcelObject(ref Excel.Application obj)
        {
            if (obj != null)
            {
                Marshal.FinalReleaseComObject(obj);
                obj = null;
            }
        }
        public static void ResetExcelObject(ref Excel.Workbook obj)
        {
            if (obj != null)
            {
                Marshal.FinalReleaseComObject(obj);
                obj = null;
            }
        }
        public static void ResetExcelObject(ref Excel.Worksheet obj)
        {
            if (obj != null)
            {
                Marshal.FinalReleaseComObject(obj);
                obj = null;
            }
        }
        public static void ResetExcelObject(ref Excel.Range obj)
        {
            if (obj != null)
            {
                Marshal.FinalReleaseComObject(obj);
                obj = null;
            }
        }
        #endregion
    }

    public static class CoreExtenders
    {
        /// <summary>
        /// index goes straight to the Sheets indexer, so it can be a 1-based position or a sheet
        /// name. Sheets also holds chart sheets; for those the as cast gives null and the returned
        /// wrapper holds null. The Sheets collection wrapper is disposed on return, while the
        /// caller owns the SafeWorksheet and must dispose it.
        /// </summary>
        public static SafeWorksheet Sheet(this Excel.Workbook book, object index)
        {
            using (SafeCOM<Excel.Sheets> sheets = new SafeCOM<Excel.Sheets>(book.Sheets))
            {
                int iCount = sheets.Object.Count;
                return new SafeWorksheet(sheets.Object[index] as Excel.Worksheet);
            }
        }

        /// <summary>
        /// The wrapper overloads unwrap and defer to the Excel.Workbook version.
        /// </summary>
        public static SafeWorksheet Sheet(this SafeCOM<Excel.Workbook> book, object index)
        {
            return Sheet(book.Object, index);
        }

        public static SafeWorksheet Sheet(this SafeWorkbook book, object index)
        {
            return Sheet(book.Workbook, index);
        }

        /// <summary>
        /// On a worksheet, Cells[row, col] counts from A1; the caller must dispose the returned
        /// SafeRange.
        /// </summary>
        public static SafeRange Cell(this Microsoft.Office.Interop.Excel.Worksheet sheet, CellCursor cell)
        {
            return new SafeRange(sheet.Cells[cell.Row, cell.Col] as Excel.Range);
        }

        public static SafeRange Cell(this SafeCOM<Excel.Worksheet> sheet, CellCursor cell)
        {
            return Cell(sheet.Object, cell);
        }

        public static SafeRange Cell(this SafeWorksheet sheet, CellCursor cell)
        {
            return Cell(sheet.Worksheet, cell);
        }

        /// <summary>
        /// On a range, Cells counts from the range's top-left cell: for a range starting at B2,
        /// CellCursor(1, 1) selects B2 and (2, 3) selects D3.
        /// </summary>
        public static SafeRange Cell(this Excel.Range range, CellCursor cell)
        {
            return new SafeRange(range.Cells[cell.Row, cell.Col] as Excel.Range);
        }

        public static SafeRange Cell(this SafeCOM<Excel.Range> range, CellCursor cell)
        {
            return Cell(range.Object, cell);
        }

        public static SafeRange Cell(this SafeRange range, CellCursor cell)
        {
            return Cell(range.Range, cell);
        }

        /// <summary>
        /// Reads Value with its optional data-type argument left missing and wraps the resulting
        /// object in a ValueAssistant; for an empty cell that object is null.
        /// </summary>
        public static ValueAssistant CellValue(this Excel.Range rng)
        {
            return AssistedValueExtenders.AssistedObjectValue((object)rng.get_Value(Type.Missing));
        }

        public static ValueAssistant CellValue(this SafeCOM<Excel.Range> rng)
        {
            return CellValue(rng.Object);
        }

        public static ValueAssistant CellValue(this SafeRange rng)
        {
            return CellValue(rng.Range);
        }

        /// <summary>
        /// Assigns the string to the range's Value; on a multi-cell range every cell receives it.
        /// </summary>
        public static void CellValue(this Excel.Range rng, string value)
        {
            rng.Value = value;
        }

        public static void CellValue(this SafeCOM<Excel.Range> rng, string value)
        {
            CellValue(rng.Object, value);
        }

        public static void CellValue(this SafeRange rng, string value)
        {
            CellValue(rng.Range, value);
        }

        /// <summary>
        /// Fetches the cell through Cell, reads it, and disposes the temporary SafeRange before
        /// returning, so the caller has nothing to dispose. The write overload and the range-based
        /// versions below follow the same pattern.
        /// </summary>
        public static ValueAssistant CellValue(this Excel.Worksheet sheet, CellCursor cell)
        {
            using (SafeRange rng = sheet.Cell(cell))
                return rng.CellValue();
        }

        public static ValueAssistant CellValue(this SafeCOM<Excel.Worksheet> sheet, CellCursor cell)
        {
            return CellValue(sheet.Object, cell);
        }

        public static ValueAssistant CellValue(this SafeWorksheet sheet, CellCursor cell)
        {
            return CellValue(sheet.Worksheet, cell);
        }

        public static void CellValue(this Excel.Worksheet sheet, CellCursor cell, string value)
        {
            using (SafeRange rng = sheet.Cell(cell))
                rng.CellValue(value);
        }

        public static void CellValue(this SafeCOM<Excel.Worksheet> sheet, CellCursor cell, string value)
        {
            CellValue(sheet.Object, cell, value);
        }

        public static void CellValue(this SafeWorksheet sheet, CellCursor cell, string value)
        {
            CellValue(sheet.Worksheet, cell, value);
        }

        /// <summary>
        /// Same as the worksheet version, except that the cursor is counted from rng's top-left
        /// cell.
        /// </summary>
        public static ValueAssistant CellValue(this Excel.Range rng, CellCursor cell)
        {
            using (SafeRange range = rng.Cell(cell))
                return range.CellValue();
        }

        public static ValueAssistant CellValue(this SafeCOM<Excel.Range> rng, CellCursor cell)
        {
            return CellValue(rng.Object, cell);
        }

        public static ValueAssistant CellValue(this SafeRange rng, CellCursor cell)
        {
            return CellValue(rng.Range, cell);
        }

        public static void CellValue(this Excel.Range rng, CellCursor cell, string value)
        {
            using (SafeRange range = rng.Cell(cell))
                range.CellValue(value);
        }

        public static void CellValue(this SafeCOM<Excel.Range> rng, CellCursor cell, string value)
        {
            CellValue(rng.Object, cell, value);
        }

        public static void CellValue(this SafeRange rng, CellCursor cell, string value)
        {
            CellValue(rng.Range, cell, value);
        }
    }

}
