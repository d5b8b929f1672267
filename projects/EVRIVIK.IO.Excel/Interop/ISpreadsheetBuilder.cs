using System.Data;
using ExcelDataReader;
using EVRIVIK.Common;
using Microsoft.Office.Interop.Excel;

namespace EVRIVIK.IO.Excel.Interop
{
    /// <summary>
    /// Interface that a class that can create spreadsheet files should implement in order to be
    /// useful to other parts of the EVRIVIK Excel libraries.
    /// </summary>
    public interface ISpreadsheetBuilder
    {
        /// <summary>
        /// Populate the worksheet identified in the supplied Workbook with the data
        /// </summary>
        /// <param name="dt">The <c>DataTable</c> containing the values to write to spreadsheet</param>
        /// <param name="wks">The <c>Worksheet</c> that the data will be written out to</param>
        /// <param name="cellWidthAutoFit">Should we attempt to adjust the worksheet width to fit?</param>
        void FillWorksheet(DataTable dt, _Worksheet wks, bool cellWidthAutoFit);
    }
}
