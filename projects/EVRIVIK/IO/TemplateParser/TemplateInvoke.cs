using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

using EVRIVIK.Reflection;

namespace EVRIVIK.IO.TemplateParser
{
    /// <summary>
    /// Renders an embedded template through a processor found by type name at run time, since the
    /// processors live in assemblies that build on this one.
    /// </summary>
    public static class TemplateInvoke
    {
        /// <summary>
        /// The template is read from resourceAssembly, or from the calling assembly when it is null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Generate(string processorType, object objToRender, string templateResource, Assembly resourceAssembly)
        {
            Type tp = Type.GetType(processorType)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(processorType)).FirstOrDefault(t => t != null)
                ?? throw new TypeLoadException("Template processor not found: " + processorType);
            Stream stream = ResourceStream.ReadResourceStream(resourceAssembly ?? Assembly.GetCallingAssembly(), templateResource)
                ?? throw new FileNotFoundException("Template resource not found: " + templateResource);
            string template;
            using (var reader = new StreamReader(stream))
                template = reader.ReadToEnd();
            return ((ITemplateInvoke)Activator.CreateInstance(tp)).Generate(template, objToRender);
        }
    }
}
