/*
 * Lets external code resolve a named template function, given the template context, the function
 * name and its parameters keyed by name with ValueAssistant values.
 */
using EVRIVIK.Configuration;
using EVRIVIK.Common;
using EVRIVIK.Containers;

namespace EVRIVIK.IO.TemplateParser
{
    /// <summary>
    /// Resolver of functions into values
    /// </summary>
    public interface ITemplateFunction
    {
        object  ResolveExternalFunction(TemplateContext tc, string function,
                                            ListDictionary<string, ValueAssistant> parameters);
    }
}
