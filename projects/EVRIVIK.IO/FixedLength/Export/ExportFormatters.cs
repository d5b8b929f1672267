/*
 * Supplies the stock ICustomExportProcessor implementations that Engine registers by reflection
 * and selects when a field's callback name matches one of their full type names. Each processor
 * reads the field's value, through DataToExport or straight from the row, reshapes it as text and
 * writes it into the field's span through RenderAdapter, which applies padding, alignment and the
 * length cut. Several of them take their format string or marker character from the field's
 * CallBackParams.
 */
using System;
using System.Data;
using EVRIVIK.Common;
using EVRIVIK.DataAccess;

namespace EVRIVIK.IO.FixedLength.Export
{
    public class ToUpper : ICustomExportProcessor
    {
        public void TransformData(DataRow dr, Engine.RenderAdapter ra, MetaData.Field column)
        {
            // The case is changed with the current culture before the text is written with the
            // field's padding and alignment.
            ra.Render(Engine.RenderAdapter.DataToExport(dr, column).TextValue.ToUpper(), column);
        }
    }

    public class ToLower : ICustomExportProcessor
    {
        public void TransformData(DataRow dr, Engine.RenderAdapter ra, MetaData.Field column)
        {
            ra.Render(Engine.RenderAdapter.DataToExport(dr, column).TextValue.ToLower(), column);
        }
    }

    public class NumericFormatter : ICustomExportProcessor
    {
        public void TransformData(DataRow dr, Engine.RenderAdapter ra, MetaData.Field column)
        {
            // Forces zero padding and right alignment whatever the field's own settings, so "42"
            // in a 6-wide field becomes "000042"; longer values keep their leftmost characters.
            ra.Render(dr, column, '0', MetaData.Field.Alignment.Right);
        }
    }

    public class CurrencyAsCents : ICustomExportProcessor
    {
        public void TransformData(DataRow dr, Engine.RenderAdapter ra, MetaData.Field column)
        {
            ValueAssistant data = Engine.RenderAdapter.DataToExport(dr, column);

            if (!data.IsMoney)
                throw new CallbackException("Wrong data type.");

            // Converts the amount to whole cents; the int cast drops any fraction of a cent, so
            // 12.345 becomes 1234.
            int value = ((int)(data.MoneyValue * 100));

            string strOutput = "";

            // CallBackParams, when given, is a numeric format string such as "D8", which turns
            // 1234 into "00001234".
            if (column.CallBackParams.IsNotEmpty())
                strOutput = value.ToString(column.CallBackParams);
            else
                strOutput = value.ToString();

            ra.Render(strOutput, column);
        }
    }

    public class CurrencyAsCentsWithNull : ICustomExportProcessor
    {
        public void TransformData(DataRow dr, Engine.RenderAdapter ra, MetaData.Field column)
        {
            ValueAssistant data = Engine.RenderAdapter.DataToExport(dr, column);

            if (!data.IsMoney)
                throw new CallbackException("Wrong data type.");

            int value = ((int)(data.MoneyValue * 100));

            string strOutput = "";

            // Without a format string, a zero amount becomes an empty string, so the field is left
            // as padding instead of showing "0"; with a format string, zero is formatted like any
            // other value.
            if (column.CallBackParams.IsNotEmpty())
                strOutput = value.ToString(column.CallBackParams);
            else
                strOutput = (value == 0) ? "" : value.ToString();

            ra.Render(strOutput, column);
        }
    }

    public abstract class FormatStringFormatter : ICustomExportProcessor
    {
        protected abstract string OutputString(string inputString, string formatString);

        public virtual void TransformData(DataRow dr, Engine.RenderAdapter ra, MetaData.Field column)
        {
            // Every derived formatter requires a format string in CallBackParams.
            if (column.CallBackParams.Length == 0)
                throw new CallbackException("Missing call back function parameters.");

            string data = (string)Engine.RenderAdapter.DataToExport(dr, column);

            try
            {
                // An empty value skips formatting and renders blank; conversion or format errors,
                // and any error from Render, surface as CallbackException.
                if (data.Length > 0)
                    data = OutputString(data, column.CallBackParams);

                ra.Render(data, column);
            }
            catch (Exception x)
            {
                throw new CallbackException("Wrong data type.", x);
            }
        }
    }

    public class IntFormatter : FormatStringFormatter
    {
        protected override string OutputString(string inputString, string formatString)
        {
            // "42" with format "D5" gives "00042".
            return Convert.ToInt32(inputString).ToString(formatString);
        }
    }

    public class DecimalFormatter : FormatStringFormatter
    {
        protected override string OutputString(string inputString, string formatString)
        {
            // "12.5" with format "0.00" gives "12.50"; parsing and output use the current culture.
            return Convert.ToDecimal(inputString).ToString(formatString);
        }
    }

    public class DateFormatter : FormatStringFormatter
    {
        protected override string OutputString(string inputString, string formatString)
        {
            // The input text is parsed with the current culture before the format string is
            // applied.
            return Convert.ToDateTime(inputString).ToString(formatString);
        }
    }

    public class TelephoneNumberFormatter : ICustomExportProcessor
    {
        private string NormalizePhoneNum(string Phone)
        {

            // Keeps only characters that Char.IsDigit accepts, so "(01) 23-45" becomes "012345".
            char[] p = Phone.ToCharArray();
            string strRetVal = "";

            foreach (char c in p)
            {
                if (Char.IsDigit(c))
                {
                    strRetVal += c.ToString();
                }
            }
            return strRetVal;
        }

        public void TransformData(DataRow dr, Engine.RenderAdapter ra, MetaData.Field column)
        {
            string data = (string)Engine.RenderAdapter.DataToExport(dr, column);

            if (data.Length > 0)
            {
                data = NormalizePhoneNum(data);
                // When there are too many digits the rightmost ones are kept: 12 digits in a
                // 10-wide field keep the last 10.
                if (data.Length > column.Length)
                {
                    data = data.Substring(data.Length - column.Length);
                }
            }

            ra.Render(data, column);
        }
    }

    public class AnswerIndexFromatter : ICustomExportProcessor
    {
        public void TransformData(DataRow dr, Engine.RenderAdapter ra, MetaData.Field column)
        {
            string strChoiceString = column.CallBackParams;

            if (strChoiceString.IsNullOrEmpty())
            {
                MetaDataException x = new MetaDataException("Invalid Callback Parameters");
                x.AddAdditionalDetailsEntry("Record", column.Record.Type);
                x.AddAdditionalDetailsEntry("Export column", column.Name);
                x.AddAdditionalDetailsEntry("Reason", "Index formatter does not have a proper choice marking character");

                throw new CallbackException("Cannot export value as formatted choice", x);
            }

            // Only the first character of CallBackParams is used as the mark.
            char chMark = strChoiceString[0];
            System.Collections.Generic.List<int> choices = new System.Collections.Generic.List<int>();

            #region Convert text answers in usable indexes
            // Reads DataSetColumnName directly instead of through DataToExport, so the field's
            // Const is not used; the text is split on space, period, comma, semicolon, colon and
            // bar, and only integer tokens are kept.
            foreach (string strAnswer in ((ValueCollectionAssistant)dr.AssistedDataRow())[(object)column.DataSetColumnName].TextValue.Split(" .,;:|".ToCharArray()))
            {
                StringValue choice = strAnswer.AssistedStringValue();

                if (choice.IsInt)
                    choices.Add((int)(ValueAssistant)choice);
            }
            #endregion

            #region Generate positional choice markings
            // init our choice string to return as N number of NON marked choices
            string strExport = new string(column.PaddingChar, column.Length);
            char[] chPositions = strExport.ToCharArray();

            // Indexes are 0-based within the field and out-of-range ones are ignored: "1,3" with
            // mark 'X', space padding and length 5 gives " X X ".
            foreach (int nPos in choices)
            {
                if (nPos >= 0 && nPos < chPositions.Length)
                    chPositions[nPos] = chMark;
            }

            strExport = new string(chPositions);
            #endregion

            ra.Render(strExport, column);
        }
    }
}
