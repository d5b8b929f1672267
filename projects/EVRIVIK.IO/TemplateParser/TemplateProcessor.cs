/*
 * Wraps caller-supplied delegates in the template extension interfaces, collects binding resolvers
 * under their tags, checks data references against recorded usage, and gives a static entry point
 * for parsing and rendering templates. Template text, or a file's text, goes to
 * TemplateBuilder.Build, and the resulting ITemplate renders an object into a string, with null as
 * the second argument. During rendering, a TemplateContext carries the session, the template and
 * the current object to each resolver. UsageReport works on its own and only reads the
 * dictionaries that have been filled into it.
 */
using System;
using System.Collections.Generic;
using EVRIVIK.Containers;
using EVRIVIK.Common;
using System.Linq;
using EVRIVIK.IO;
using static EVRIVIK.Containers.DynamicBinding;
using EVRIVIK.Security;
using EVRIVIK.Configuration;
namespace EVRIVIK.IO.TemplateParser
{
	/// <summary>
	/// Holds the state of one rendering call; the setters are internal, so only this assembly fills
	/// them in and resolvers can only read them.
	/// </summary>
	public class TemplateContext
	{
		// general invocation information
		public ITemplate Template {get; internal set;}
		/// <summary>
		/// Reads through Template, so this throws a NullReferenceException until Template has been
		/// set.
		/// </summary>
		public Guid TemplateId { get { return Template.Id; } }
		public Guid RenderingSession { get; internal set; }
		public int ThreadID { get; internal set; }
		public object TemplateState { get; internal set; }
		public object RenderingState { get; internal set; }
		
		// generation context
		public EVRIVIK.Containers.DynamicBinding.Object Obj { get; internal set; }
		public int ObjSequence { get; internal set; }
		public int TotalObjects { get; internal set; }
		public EVRIVIK.Containers.DynamicBinding.Object ObjRoot { get; internal set; }
		public string ObjPath { get; internal set; }
		#region generation start timestamp
		public DateTime RenderingSessionTS { get; internal set; }
		public DateTime RenderingSessionTSAsUtc()
		{
			// The conversion goes through the shared TimeZoneConverter singleton, so the result
			// depends on how that instance is set up.
			return Singleton<TimeZoneConverter>.Instance.ConvertToUtc(RenderingSessionTS);
		}
		#endregion
	}

	/// <summary>
	/// Adapts a plain delegate to ITemplateBindingObject; every resolve call is passed straight to
	/// the delegate with the same context, usage and tag.
	/// </summary>
	public class TemplateBindingObjectImpl : ITemplateBindingObject
	{
		private string[] m_Tags;
		private global::System.Func<TemplateContext, TemplateProcessor.BindingObjectUsage, string, object> m_Impl;
		public TemplateBindingObjectImpl(string[] tags, global::System.Func<TemplateContext, TemplateProcessor.BindingObjectUsage, string, object> impl)
		{
			m_Impl = impl;
			m_Tags = tags;
		}
		/// <summary>
		/// Returns the stored array itself, so a caller that edits it changes the tags this object
		/// reports.
		/// </summary>
		public string[] SupportedTags { get { return m_Tags; } }
		public object ResolveBindingObject(TemplateContext tc, TemplateProcessor.BindingObjectUsage usage, string tag)
		{
			return m_Impl(tc, usage, tag);
		}
	}
	public class TemplateBindingObjectAggregateImpl : ITemplateBindingObject
	{
		/// <summary>
		/// Builds a new array from the dictionary keys on each call.
		/// </summary>
		public string[] SupportedTags { get { return m_InnerImplementation.Keys.ToArray(); } }
		public void Add(TemplateBindingObjectAggregateImpl resolver)
		{
			m_InnerImplementation.Merge(resolver.m_InnerImplementation, false, true, false, true);
		}
		public void Add(ITemplateBindingObject resolver)
		{
			// The first resolver registered for a tag keeps it. Adding A with tags x and y, then B
			// with y and z, routes x and y to A and only z to B.
			foreach (var t in resolver.SupportedTags)
			{
				if (!(m_InnerImplementation.ContainsKey(t)))
				{
					m_InnerImplementation[t] = resolver;
				}
			}
		}
		public void Clear()
		{
			m_InnerImplementation.Clear();
		}

		/// <summary>
		/// Exposes the live dictionary, so changes made through it take effect on later resolves at
		/// once.
		/// </summary>
		public Dictionary<string, ITemplateBindingObject> Resolvers { 
			get{
				return m_InnerImplementation;
			}

		}
		private Dictionary<string, ITemplateBindingObject> m_InnerImplementation = new Dictionary<string, ITemplateBindingObject>();
		public object ResolveBindingObject(TemplateContext tc, TemplateProcessor.BindingObjectUsage usage, string tag)
		{
			ITemplateBindingObject output = null;
			// An unknown tag gives null instead of an error, while a null tag makes Dictionary
			// throw ArgumentNullException.
			if (m_InnerImplementation.TryGetValue(tag, out output))
			{
				return output.ResolveBindingObject(tc, usage, tag);
			}
			return null;
		}
	}

	public class TemplateVariableImpl: ITemplateVariable
	{
		private TemplateProcessor.ResolveExternalVariable m_Delegate;
		public TemplateVariableImpl(TemplateProcessor.ResolveExternalVariable d)
		{
			m_Delegate = d;
		}
		public TemplateVariableImpl(global::System.Func<TemplateContext, string, object> impl)
		{
			// Wraps the Func in the processor's delegate type, so both constructors store the same
			// kind of delegate.
			m_Delegate = new TemplateProcessor.ResolveExternalVariable(impl);
		}

		public object ResolveExternalVariable(TemplateContext tc, string variable)
		{
			// The null-conditional call returns null when no delegate is stored.
			return m_Delegate?.Invoke(tc, variable);
		}
	}
	public class TemplateFunctionImpl : ITemplateFunction
	{
		private TemplateProcessor.ResolveExternalFunction m_Delegate;
		public TemplateFunctionImpl(TemplateProcessor.ResolveExternalFunction d)
		{
			m_Delegate = d;
		}
		public TemplateFunctionImpl(global::System.Func<TemplateContext, string, ListDictionary<string, ValueAssistant>, object> impl)
		{
			m_Delegate = new TemplateProcessor.ResolveExternalFunction(impl);
		}
		public object ResolveExternalFunction(TemplateContext tc, string function, ListDictionary<string, ValueAssistant> parameters)
		{
			return m_Delegate?.Invoke(tc, function, parameters);
		}
	}
	/// <summary>
	/// The post-process delegate gets the keyword, the reference text and the current value, and
	/// whatever it returns is passed back unchanged.
	/// </summary>
	public class TemplatePropertyImpl: ITemplateProperty
	{
		private TemplateProcessor.PostProcess m_Delegate;
		public TemplatePropertyImpl(TemplateProcessor.PostProcess d)
		{
			m_Delegate = d;
		}
		public TemplatePropertyImpl(global::System.Func<TemplateContext, string, string, object, object>impl)
		{
			m_Delegate = new TemplateProcessor.PostProcess(impl);
		}
		public object PostProcess(TemplateContext tc, string keyword, string strValueReference, object objCurrentValue)
		{
			return m_Delegate?.Invoke(tc, keyword, strValueReference, objCurrentValue);
		}
	}
	/// <summary>
	/// utility report which can be used to get a summary of all basic data references
	/// made by template instance. 
	/// 
	/// keeps track of both number of times such reference was made and the 
	/// number of times the reference was resolved (reference not null).
	/// 
	/// </summary>
    public class UsageReport
    {
        /// <summary>
        /// Counts keyed by the full reference path; VerifyDataRef checks this as a fallback.
        /// </summary>
        public Dictionary<string, int> DataRefs { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> ValueElmts { get; set; } = new Dictionary<string, int>();

        // first string is the context reference, second is RefUsage
        public Dictionary<string, RefUsage> UsagesByContext = new Dictionary<string, RefUsage>();

		public bool VerifyDataRef(string dataRef) 
        {
			// Checks the reference only against the root context "this".
			return _VerifyDataRef("", dataRef);
        }

        public bool VerifyDataRef(string contextRef, string dataRef, out string resolvedContext, out string resolvedDataRef)
        {
            resolvedContext = ""; resolvedDataRef = "";
            // Splits the path at every possible boundary, shortest context first. With contextRef
            // "a" and dataRef "b.c", it tries context "" with "a.b.c", then "a" with "b.c", then
            // "a.b" with "c". The loop stops before the last segment, so the remaining reference
            // is never empty.
            var fullDataRef = (contextRef.IsNotEmpty() ? contextRef + "." : "") + dataRef;
            var computedPath = fullDataRef.Split(".");
            
            for (var i = 0; i < computedPath.Length; i++)
            {
			    var ctxRef = computedPath.Take(i).Join(".");
				var rRef = computedPath.Skip(i).Join(".");

                if (_VerifyDataRef(ctxRef, rRef))
                {
                    resolvedContext = ctxRef;
                    resolvedDataRef = rRef;
                    return true;
                }
            }


			// A match on the full path returns true but leaves both out values empty.
			if (DataRefs.ContainsKey(fullDataRef))
			{
                return true;
			}
			// As a last resort, the bare dataRef is tried in every recorded context. The first one
			// that accepts it, in dictionary order, becomes resolvedContext.
			foreach (var ru in UsagesByContext)
			{
				if (ru.Value.VerifyDataRef(dataRef))
				{
					resolvedContext = ru.Key;
					resolvedDataRef = dataRef;
					return true;
				}
			}
			return false;
        }

        private bool _VerifyDataRef(string contextRef, string dataRef)
        {
			// Context keys are stored with the "this" prefix, so an empty contextRef looks up
			// "this" and "a.b" looks up "this.a.b".
			var ctx = "this" + (contextRef.IsNotEmpty() ? "." + contextRef : "");
			RefUsage ru = null;
            if (!UsagesByContext.TryGetValue(ctx, out ru))
			{
			    // if the context was not found, immediate failure
				return false;
			}
            return ru.VerifyDataRef(dataRef);
        }
    }

	public class RenderingOutput
	{
		public TemplateContext Context {get; internal set; }
		public string Content {get; internal set; }
		/// <summary>
		/// Returning Content lets the output be used wherever a string is expected.
		/// </summary>
		public override string ToString()
		{
			return Content;
		}
	}

	/// <summary>
	/// Static entry point that also holds the delegate signatures and reserved keywords shared by
	/// the adapter classes above.
	/// </summary>
	public static class TemplateProcessor
	{
		public delegate object ResolveExternalVariable(TemplateContext tc, string variable);
		public delegate object ResolveExternalFunction(TemplateContext tc, string function, ListDictionary<string, ValueAssistant> parameters);
		public delegate ConfigurationNode ResolveConfig(TemplateContext tc);
		public delegate void TemplateDisposing(ITemplate t);
		public delegate void RenderingSessionBegin(TemplateContext tc);
		public delegate void RenderingSessionEnd(TemplateContext tc, RenderingOutput ro);
		/// <summary>
		/// Passed to binding resolvers so one tag can answer differently when it is walked for a
		/// value, used as an object, or called as a function.
		/// </summary>
		public enum BindingObjectUsage { ValueTraversal, ObjectReference, Function}

		public delegate object PostProcess(TemplateContext tc, string keyword, string strValueReference, object objCurrentValue);

		/// <summary>
		/// value node is denoted with this
		/// </summary>
		public const string KeywordValue = "this";
		/// <summary>
		/// function noe type is denoted with 'function'
		/// </summary>
		public const string KeywordFunction = "function";
		/// <summary>
		/// external variable reference is denoted with 'variable'
		/// </summary>
		public const string KeywordExtVariable = "variable";
		/// <summary>
		/// config entry reference is denoted with 'config'
		/// these are resolved at application's configuration level
		/// </summary>
		public const string KeywordConfigEntry = "config";
		/// <summary>
		/// environment variable reference
		/// these are resolved at runtime level
		/// </summary>
		public const string KeywordEnvVariable = "system";

		/// <summary>
		/// keywords can be used
		/// </summary>
		public const string KeywordKeyword = "keyword";

		/// <summary>
		/// Reference to an object.
		/// </summary>
		public const string KeywordObject = "object";
		/// <summary>
		/// special character to escape some follow-up characters
		/// this is used for escaping any characters used within quotes.
		/// </summary>
		public const string KeywordEscape = "\\";
		
		
		public static ITemplate Build(string template)
		{
			return TemplateBuilder.Build(template);
		}
		public static ITemplate BuildFromFile(string templateFile)
		{
			// Reads the whole file as text first, then parses it the same way as Build.
			return TemplateBuilder.Build(TextIO.FromTextFile(templateFile));
		}
		public static string Render(ITemplate templ, object obj)
		{
			// Always passes null as the second argument of Render.
			return templ.Render(obj, null);
		}
		public static string Render(string template, object obj)
		{
			// Parses the template again on every call; to render repeatedly, build once and use
			// the ITemplate overload.
			return Render(Build(template), obj);
		}
	}
	public class SimpleTemplateProcessor : ITemplateInvoke
	{
		public string Generate(string template, object objToRender)
		{
			// Builds and renders in one step, so the template is parsed on each call to Generate.
			return TemplateProcessor.Build(template).Render(objToRender, null);
		}
	}
}
