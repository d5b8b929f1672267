/*
 * Returns the value of a named external variable for a row and sequence number.
 */
using System;
using System.Data;

namespace EVRIVIK.IO.TemplateParser.Legacy
{
    public interface ITemplateVariable
    {
        Object ResolveExternalVariable(DataRow dr, Int32 rowSequence, String variable);
    }
}
