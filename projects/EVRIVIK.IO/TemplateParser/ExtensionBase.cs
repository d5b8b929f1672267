/*
 * Base class for template extensions: ExtensionsManager creates an instance and calls
 * AttachToTemplate, which records the template, subscribes to its rendering session events,
 * connects the extension as a resolver and then runs the attached hook. Later, the template's
 * disposing notification reaches the extension through TemplateDisposing before Dispose, and
 * subclasses override the protected virtual hooks to react to each stage.
 */
using System;
using EVRIVIK.Common;
using EVRIVIK.Reflection;

namespace EVRIVIK.IO.TemplateParser
{
    public abstract class ExtensionBase : IDisposable
    {
        /// <summary>
        /// Stays null until AttachToTemplate runs, so subclass code that runs before attachment,
        /// such as constructors, cannot use it.
        /// </summary>
        protected ITemplate m_Template = null;

        protected ExtensionBase()
        {

        }

        /// <summary>
        /// The cast throws InvalidCastException if the template does not implement
        /// ITemplatePlugIns. The hook runs last, so overrides see the template field and event
        /// subscriptions already in place.
        /// </summary>
        internal void AttachToTemplate(ITemplate template)
        {
            m_Template = template;
            template.OnTemplateRenderingSessionBegin += OnRenderingSessionBegin;
            template.OnTemplateRenderingSessionEnd += OnRenderingSessionEnd;
            ((ITemplatePlugIns)template).ConnectResolver(this, false);
            _OnTemplateAttached();
        }

        internal void TemplateDisposing()
        {
            _OnTemplateDisposing();
        }

        private void OnRenderingSessionBegin(TemplateContext tc)
        {
            _OnRenderingSessionBegin(tc);
        }
        private void OnRenderingSessionEnd(TemplateContext tc, RenderingOutput ro)
        {
            _OnRenderingSessionEnd(tc, ro);
        }


        protected virtual void _OnTemplateAttached() 
        { 
        }

        protected virtual void _OnTemplateDisposing() 
        { 
        }

        protected virtual void _OnRenderingSessionBegin(TemplateContext tc) 
        {
        }
        protected virtual void _OnRenderingSessionEnd(TemplateContext tc, RenderingOutput ro) 
        { 
        }
        
        protected virtual void _ExecuteDispose() 
        { }
        
        /// <summary>
        /// Runs only the subclass hook.
        /// </summary>
        public void Dispose()
        {
           _ExecuteDispose();
        }
    }
}
