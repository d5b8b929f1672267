/*
 * Resolves a named external function for a row and sequence number, given named parameter values.
 */
using System;
using System.Data;
using EVRIVIK.Common;
using EVRIVIK.Containers;

namespace EVRIVIK.IO.TemplateParser.Legacy
{
    public interface ITemplateFunction
    {
        Object ResolveExternalFunction(DataRow dr, Int32 rowSequence, String funciton, ListDictionary<String, ValueAssistant> parameters);
    }
}
