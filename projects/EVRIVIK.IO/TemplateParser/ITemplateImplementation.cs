/*
 * Internal counterpart to ITemplate that gives the rendering code a root element, the owning
 * public template and resolution hooks. Its resolver methods take a RenderingContext, while the
 * public ITemplateFunction, ITemplateVariable and ITemplateProperty methods take a TemplateContext
 * with otherwise matching parameters.
 */
using EVRIVIK.Common;
using EVRIVIK.Containers;

namespace EVRIVIK.IO.TemplateParser
{
    internal interface ITemplateImplementation
    {
        RootElement                 RootElement { get; }                       // Template implementation must have root element defined.

        ITemplate                   Template { get; }                          // ITemplate

        bool                        ShowExceptions { get; }

        object                      ResolveBindingObject(RenderingContext ctx, TemplateProcessor.BindingObjectUsage usage, string tag);

        object                      ResolveExternalVariable(RenderingContext ctx, string variable);

        object                      ResolveExternalFunction(RenderingContext ctx, string function,
                                                        ListDictionary<string, ValueAssistant> parameters);

        object                      ResolveConfiguration(RenderingContext ctx, string key, bool bEVRIVIKFirst);

        /// <summary>
        /// Same parameters as ITemplateProperty.PostProcess apart from the context type: the
        /// current value goes in, and the returned object may differ from it.
        /// </summary>
        object                      PostProcess(                            RenderingContext ctx,
                                                                            string strKeyword,
                                                                            string strValueReference,
                                                                            object objCurrentValue);
    }
}
