using EVRIVIK.Configuration;

namespace EVRIVIK.IO.TemplateParser
{
    /// <summary>
    /// Resolver of variables into values
    /// </summary>
    public interface ITemplateVariable
    {
        /// <summary>
        /// Returns the value of a named external variable.
        /// </summary>
        object  ResolveExternalVariable(TemplateContext tc, string variable);
    }
}
