// Stand-in for the Excel COM interop assembly (Microsoft.Office.Interop.Excel), which no registry
// serves: declarations only, the members that 036 Interop calls, written from those calls. Excel
// is a host program that cannot be had here: creating ApplicationClass throws, so none of the
// other members is ever reached.
using System;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
        Workbooks Workbooks { get; }
        Window ActiveWindow { get; }
        void Quit();
    }

    public class ApplicationClass : Application
    {
        public ApplicationClass() { throw new PlatformNotSupportedException("Microsoft Excel is not installed."); }

        public Workbooks Workbooks { get { return null; } }
        public Window ActiveWindow { get { return null; } }
        public void Quit() { }
    }

    public interface Workbooks
    {
        Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password, object WriteResPassword,
                      object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable, object Notify,
                      object Converter, object AddToMru, object Local, object CorruptLoad);
        Workbook Add(object Template);
        void Close();
    }

    public interface _Workbook
    {
        Sheets Worksheets { get; }
        Sheets Sheets { get; }
        void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended,
                    object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru,
                    object TextCodepage, object TextVisualLayout, object Local);
        void Close(object SaveChanges, object Filename, object RouteWorkbook);
    }

    public interface Workbook : _Workbook { }

    public interface Sheets
    {
        int Count { get; }
        [IndexerName("_Default")]
        object this[object Index] { get; }
        object get_Item(object Index);
        object Add(object Before, object After, object Count, object Type);
    }

    public interface _Worksheet
    {
        string Name { get; set; }
        Application Application { get; }
        Range Cells { get; }
        Range Columns { get; }
        Range UsedRange { get; }
        Names Names { get; }
        Range get_Range(object Cell1, object Cell2);
        void Activate();
        void Delete();
    }

    public interface Worksheet : _Worksheet { }

    public interface Range
    {
        object this[object RowIndex, object ColumnIndex] { get; set; }
        int Count { get; }
        Range Cells { get; }
        Range Columns { get; }
        Range Rows { get; }
        Range EntireRow { get; }
        Font Font { get; }
        Borders Borders { get; }
        Validation Validation { get; }
        object Value { get; set; }
        object WrapText { get; set; }
        object MergeCells { get; set; }
        object VerticalAlignment { get; set; }
        object get_Value(object RangeValueDataType);
        void set_Value(object RangeValueDataType, object value);
        string get_Address(object RowAbsolute, object ColumnAbsolute, XlReferenceStyle ReferenceStyle, object External, object RelativeTo);
        object BorderAround(object LineStyle, XlBorderWeight Weight, XlColorIndex ColorIndex, object Color);
        object AutoFit();
        void Merge(object Across);
        object Select();
    }

    public interface Borders
    {
        object LineStyle { get; set; }
        object Weight { get; set; }
        object ColorIndex { get; set; }
    }

    public interface Font
    {
        object Bold { get; set; }
    }

    public interface Window
    {
        bool FreezePanes { get; set; }
    }

    public interface Names
    {
        object Add(object Name, object RefersTo, object Visible, object MacroType, object ShortcutKey, object Category,
                   object NameLocal, object RefersToLocal, object CategoryLocal, object RefersToR1C1, object RefersToR1C1Local);
    }

    public interface Validation
    {
        void Add(XlDVType Type, object AlertStyle, object Operator, object Formula1, object Formula2);
    }

    public enum XlFileFormat { xlCSV = 6, xlTextPrinter = 36, xlOpenXMLWorkbook = 51, xlExcel8 = 56 }
    public enum XlSaveAsAccessMode { xlExclusive = 3 }
    public enum XlReferenceStyle { xlA1 = 1 }
    public enum XlLineStyle { xlContinuous = 1 }
    public enum XlBorderWeight { xlThin = 2 }
    public enum XlColorIndex { xlColorIndexAutomatic = -4105 }
    public enum XlVAlign { xlVAlignTop = -4160 }
    public enum XlDVType { xlValidateList = 3 }
    public enum XlDVAlertStyle { xlValidAlertWarning = 2 }
    public enum XlFormatConditionOperator { xlBetween = 1 }
}
