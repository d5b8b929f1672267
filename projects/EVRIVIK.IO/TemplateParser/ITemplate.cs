/*
 * Public contract of a parsed template: it renders an object to one string or to a key-to-object
 * dictionary (the RenderingOutput alias), declares events for disposal and rendering-session begin
 * and end, and links templates through Root and Parent. It also inherits the resolver plug-in
 * contract.
 */
using System;
using System.Collections.Generic;

using EVRIVIK.Configuration;
using EVRIVIK.Containers;
using EVRIVIK.Common;

using RenderingOutput = System.Collections.Generic.IDictionary<string, object>;

namespace EVRIVIK.IO.TemplateParser
{
    public interface ITemplate : ITemplatePlugIns, IDisposable
    {
        event TemplateProcessor.TemplateDisposing            OnTemplateDisposing;
        event TemplateProcessor.RenderingSessionBegin        OnTemplateRenderingSessionBegin;
        event TemplateProcessor.RenderingSessionEnd          OnTemplateRenderingSessionEnd;

        string                    Render(object obj, object renderingState = null);
        RenderingOutput           RenderEx(object obj, object renderingState = null);
        string                    Reconstruct();

        UsageReport               GetUsageReport();

        ITemplate                 Root { get; }
        object                    Parent { get; set; }

        object                    TemplateState { get; set; }
        Guid                      Id { get; }

        /// <summary>
        /// The generic form limits the type to ExtensionBase at compile time; the Type overload has
        /// no such constraint.
        /// </summary>
        void                      ConnectExtension<TExtension>(object constructorArgument = null)
                                        where TExtension : ExtensionBase;
        void                      ConnectExtension(Type tpExtension, object constructorArgument = null);

        void                      ConnectLibraryExtensions(string filterByNamespace);
    }
}
