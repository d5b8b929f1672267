/*
 * Wraps an ExcelDataReader reader, in which each sheet is one result set, rewinding with Reset and
 * stepping through sheets with NextResult.
 */
using System;
using System.Collections.Generic;
using ExcelDataReader;
using System.IO;

namespace EVRIVIK.IO.Excel.EDR
{
    public class Core
    {
        public static IExcelDataReader Open(Stream stream)
        {
            return ExcelReaderFactory.CreateReader(stream);
        }

        /// <summary>
        /// Collects the names in sheet order, then rewinds so reading restarts at the first sheet.
        /// </summary>
        public static List<string> Sheets(IExcelDataReader reader)
        {
            reader.Reset();
            List<string> lWks = new List<string>();

            do
            {
                lWks.Add(reader.Name);
            } while (reader.NextResult());
            
            reader.Reset();

            return lWks;
        }

        /// <summary>
        /// Stops on the first exact name match; otherwise it rewinds and throws.
        /// </summary>
        public static void NavigateToSheet(IExcelDataReader reader, string sheetName)
        {
            reader.Reset();

            do
            {
                if (reader.Name == sheetName)
                    return;
            } while (reader.NextResult());

            reader.Reset();
            throw new ArgumentException("Sheet is not found");
        }
    }
}
