/*
 * Singleton registry that creates extension instances per template, keyed by template Id, and
 * tears them down when the template disposes. AttachExtension validates the type, picks a
 * constructor by reflection, stores the instance and attaches it. The first attach for a template
 * Id subscribes OnTemplateDisposing. That handler runs every extension's disposing hook, then
 * disposes them all and drops the entry. A single lock guards the shared dictionary across attach,
 * query and teardown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EVRIVIK.Common;
using EVRIVIK.Reflection;

namespace EVRIVIK.IO.TemplateParser
{
    internal class ExtensionsManager : Singleton<ExtensionsManager>
    {
        private object m_Lock = new object();
        /// <summary>
        /// One list per template Id; a type appears at most once per list because of the duplicate
        /// check in AttachExtension.
        /// </summary>
        private Dictionary<Guid, List<ExtensionBase>> m_Extensions = new Dictionary<Guid, List<ExtensionBase>>();
        
        private ExtensionsManager()
        { }

        
        /// <summary>
        /// Uses the parameterless-constructor-only mode, and an empty catch swallows each failure,
        /// so a type that throws is skipped and the remaining types are still attached. A non-empty
        /// filter keeps only types whose namespace starts with it.
        /// </summary>
        internal void AttachBulkExtensions(ITemplate template, string filterByNamespace)
        {
            foreach(Type tp in AssemblyAssistant.CollectAllImplementations(typeof(ExtensionBase), false))
            {
                if (!filterByNamespace.IsNotEmpty() || tp.Namespace.StartsWith(filterByNamespace))
                {
                    try
                    {
                        AttachExtension(template, tp, null, true);
                    }
                    catch
                    { }
                }
            }
        }

        internal void AttachExtension(ITemplate template, Type tpExtension, object constructorArgument, bool requireOnlyDefaultConstructor)
        {


            lock (m_Lock)
            {
                List<ExtensionBase> list = null;
                // The list is registered and the disposing handler subscribed before the type is
                // validated, so a later exception still leaves an empty entry for this template.
                if (!m_Extensions.TryGetValue(template.Id, out list))
                {
                    list = new List<ExtensionBase>();
                    m_Extensions[template.Id] = list;
                    template.OnTemplateDisposing += OnTemplateDisposing;
                }

                // Matching is by exact type, so attaching the same type twice is a silent no-op.
                if (list.Any(ex => ex.GetType().Equals(tpExtension)))
                { 
                    return;
                }


                if (!tpExtension.IsSubclassOf(typeof(ExtensionBase)))
                {
                    throw new InvalidOperationException("The extension type must derived from ExtensionBase");
                }
                if (typeof(ITemplateConfig).IsAssignableFrom(tpExtension))
                {
                    throw new InvalidOperationException("Template extension is not allowed implementing ITemplateConfig interface");
                }


                // GetConstructors returns only public constructors, so a type exposing only
                // non-public ones fails the check below.
                ConstructorInfo[] tpCtors = tpExtension.GetConstructors();
                ConstructorInfo tpConstructor = null;

                // The first parameterless constructor is kept, but a one-argument constructor
                // overrides it when allowed. Example: with () and (string) and
                // requireOnlyDefaultConstructor false, (string) is chosen and receives
                // constructorArgument, even if null.
                foreach (ConstructorInfo ci in tpCtors)
                {
                    ParameterInfo[] parsAndArguments = ci.GetParameters();
                    if (parsAndArguments.Length == 0)
                    {
                        if (tpConstructor == null)
                        {
                            tpConstructor = ci;
                        }
                    }
                    else if ((parsAndArguments.Length == 1) && (!requireOnlyDefaultConstructor))
                    {
                        tpConstructor = ci;
                    }
                }

                if (tpConstructor == null)
                {
                    throw new InvalidOperationException("Extension must have either default or a single argument constructor");
                }

                object tplExtObject = null;

                if (tpConstructor.GetParameters().Length == 0)
                {
                    tplExtObject = tpConstructor.Invoke(new object[] { });
                }
                else
                {
                    tplExtObject = tpConstructor.Invoke(new object[] { constructorArgument });
                }

                ExtensionBase tplInstance = (ExtensionBase)tplExtObject;
                // Added before AttachToTemplate, so if attaching throws, the instance stays in the
                // list and is still disposed with the template.
                list.Add(tplInstance);
                tplInstance.AttachToTemplate(template);
            }
        }

        internal bool IsAttached(ITemplate template, Type tpExtension)
        {
            lock (m_Lock)
            {
                List<ExtensionBase> list = null;
                if (!m_Extensions.TryGetValue(template.Id, out list))
                {
                    return false;
                }
                // Exact type comparison, so a subclass of tpExtension does not count as attached.
                return list.Any(e => e.GetType().Equals(tpExtension));
            }
        }


        private void OnTemplateDisposing(ITemplate template)
        {
            lock (m_Lock)
            {
                List<ExtensionBase> list = null;
                if (m_Extensions.TryGetValue(template.Id, out list))
                {

                    // Two passes: every extension's disposing hook runs before any is disposed, so
                    // a hook can still reach other live extensions.
                    foreach (var extension in list)
                    {
                        extension.TemplateDisposing();
                    }

                    foreach (var extension in list)
                    {
                        extension.Dispose();
                    }
                    list.Clear();
                    // Removing the entry lets a later attach for the same Id build a new list and
                    // subscribe again.
                    m_Extensions.Remove(template.Id);
                }

            }
        }



    }
}
