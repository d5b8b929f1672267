/*
 * A callback that may replace a column's value for a given row and sequence number.
 */
using System;
using System.Data;

namespace EVRIVIK.IO.TemplateParser.Legacy
{
    public interface ITemplateColumn
    {
        Object PostProcessColumn(DataRow dr, Int32 rowSequence, String strColumn, Object strCurrentValue);
    }
}
