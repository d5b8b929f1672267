using EVRIVIK.Configuration;

namespace EVRIVIK.IO.TemplateParser
{
    /// <summary>
    /// Resolver for objects bound in the template usually through a foreach                               <para />
    /// </summary>
    public interface ITemplateBindingObject
    {
        /// <summary>
        /// The tags this resolver answers to.
        /// </summary>
        string[]                SupportedTags { get; }
        object                  ResolveBindingObject(TemplateContext tc, TemplateProcessor.BindingObjectUsage usage, string tag);
    }
}
