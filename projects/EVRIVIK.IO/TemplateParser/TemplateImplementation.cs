/*
 * Holds one template's source text and its parsed root element, and renders data objects by
 * wrapping each in a fresh rendering context that is passed down the element tree. Lookups made
 * during a render come back through the processor-region methods, which consult five kinds of
 * pluggable resolvers: bindable objects keyed by tag, ordered variable, function and property
 * handlers, and one config source. A lock-guarded counter tracks renders in progress, and Dispose
 * waits for it to reach zero before raising its event. The constructor registers three built-in
 * tag resolvers, the last of which creates expression helper objects by reflection from the tag
 * suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

using EVRIVIK.Containers;
using EVRIVIK.Business;
using EVRIVIK.Common;
using EVRIVIK.Configuration;
using EVRIVIK.Reflection;
using EVRIVIK.Security.Windows;

namespace EVRIVIK.IO.TemplateParser
{
	internal class TemplateImplementation : ITemplate, ITemplatePlugIns, IDisposable, ITemplateImplementation
	{
		/// <summary>
		/// Each instance gets its own Guid at construction, exposed through Id.
		/// </summary>
		private Guid m_Id = Guid.NewGuid();

		private string m_Template;

		private RootElement m_RootBranch;

		/// <summary>
		/// Guards only m_ActiveRenderingSessions, which _Render, the session hooks and Dispose all
		/// touch.
		/// </summary>
		private object m_Lock = new object();
		private int m_ActiveRenderingSessions;

		private ITemplateConfig m_ResolveConfig;
		/// <summary>
		/// Keyed by tag; the first resolver registered for a tag keeps it, and later registrations
		/// for the same tag are skipped without error.
		/// </summary>
		private Dictionary<string, ITemplateBindingObject> m_ResolveBindableObjectsHandlers = new Dictionary<string, ITemplateBindingObject>();
		/// <summary>
		/// List order is lookup order: the first handler that returns a non-null value wins, so
		/// handlers inserted at index 0 take precedence.
		/// </summary>
		private List<ITemplateVariable> m_ResolveVariableHandlers = new List<ITemplateVariable>();
		private List<ITemplateFunction> m_ResolveFunctionHandlers = new List<ITemplateFunction>();
		private List<ITemplateProperty> m_ResolvePropertyHandlers = new List<ITemplateProperty>();

		internal TemplateImplementation(string template)
		{
			this.m_Template = template;

			// The root element gets a back-reference to this template and a fresh structural
			// context; GetUsageReport later caches its report on that context.
			this.m_RootBranch = new RootElement(this);
			this.m_RootBranch.m_StructuralParent = new StructuralContext();

			// Registered before any extension, so these built-in tags keep their resolvers against
			// any later ConnectBindableObjectResolver call for the same tag.
			this.ConnectBindableObjectResolver(new BuiltInObjectResolver());
			this.ConnectBindableObjectResolver(new GlobalObjectsAccess());
			this.ConnectBindableObjectResolver(new Expressions());
			this.ConnectLibraryExtensions("EVRIVIK");
		}

		#region ITemplate Implementation

		/// <summary>
		/// Polls every 100 ms until no rendering session is active, taking the lock only to read
		/// the counter so renders can still finish; it then raises OnTemplateDisposing.
		/// </summary>
		public void Dispose()
		{
			while (true)
			{
				lock (this.m_Lock)
				{
					if (this.m_ActiveRenderingSessions == 0) break;
				}

				System.Threading.Thread.Sleep(100);
			}

			if (this.OnTemplateDisposing != null)
				this.OnTemplateDisposing(this);
		}

		public RootElement RootElement { get { return this.m_RootBranch; } }
		public ITemplate Template { get { return this; } }

		public Guid Id { get { return this.m_Id; } }
		public Object TemplateState { get; set; }

		public Object Parent { get; set; }
		/// <summary>
		/// Follows Parent while it is an ITemplate, so a nested template reports the outermost
		/// template in the chain, or itself when it has no template parent.
		/// </summary>
		public ITemplate Root
		{
			get
			{
				ITemplate _p = this.Parent as ITemplate;
				return _p == null ? this : _p.Root;
			}
		}

		public event TemplateProcessor.TemplateDisposing OnTemplateDisposing = null;
		public event TemplateProcessor.RenderingSessionBegin OnTemplateRenderingSessionBegin = null;
		public event TemplateProcessor.RenderingSessionEnd OnTemplateRenderingSessionEnd = null;

		public string Reconstruct()
		{
			return this.m_Template;
		}

		/// <summary>
		/// Thin wrapper that discards everything in the RenderingOutput except its Content string.
		/// </summary>
		public virtual string Render(object obj, object renderingState = null)
		{
			return this.RenderEx(obj, renderingState).Content;
		}

		public virtual RenderingOutput RenderEx(object obj, object renderingState = null)
		{
			return this._Render(obj, renderingState);
		}

		protected virtual RenderingOutput _PrepareOutput(string content, RenderingContext ctx)
		{
			return new RenderingOutput() { Content = content, Context = ctx.PublicContext };
		}

		protected virtual RenderingOutput _Render(object obj, object renderingState)
		{
			StringBuilder sbContent = new StringBuilder();
			// The data object passes through DynamicBinding.Get; ResolveBindingObject later
			// unwraps any DynamicBinding.Object back to its RawObject before returning it.
			RenderingContext ctx = new RenderingContext(this.m_RootBranch, DynamicBinding.Get(obj), 0) { TemplateState = this.TemplateState, RenderingState = renderingState };
			// The session counter is raised before rendering and lowered in RenderingSessionEnd.
			// If rendering or a session handler throws, the count is lowered in the finally block.
			bool sessionEnded = false;
			try
			{
				this.RenderingSessionBegin(ctx);

				// Output accumulates in one StringBuilder that the root element and its children
				// append to.
				this.m_RootBranch.Render(sbContent, ctx);

				RenderingOutput output = this._PrepareOutput(sbContent.ToString(), ctx);
				// The end hook receives the finished output, and sessionEnded is set only after it
				// returns, so the finally block never decrements a second time.
				this.RenderingSessionEnd(ctx, output);
				sessionEnded = true;
				return output;
			}
			finally
			{
				if (!sessionEnded)
				{
					lock (this.m_Lock) { this.m_ActiveRenderingSessions--; }
				}
			}
		}

		/// <summary>
		/// The counter rises before the begin event fires, so a throwing handler still leaves a
		/// session that the finally block in _Render balances.
		/// </summary>
		protected virtual void RenderingSessionBegin(RenderingContext ctx)
		{
			lock (this.m_Lock) { this.m_ActiveRenderingSessions++; }

			var tc = ctx.PublicContext;
			if (this.OnTemplateRenderingSessionBegin != null)
				this.OnTemplateRenderingSessionBegin(tc);
		}

		protected virtual void RenderingSessionEnd(RenderingContext ctx, RenderingOutput output)
		{
			var tc = ctx.PublicContext;
			if (this.OnTemplateRenderingSessionEnd != null)
				this.OnTemplateRenderingSessionEnd(tc, output);

			// The decrement comes after the end event, so Dispose cannot proceed while an end
			// handler is still running.
			lock (this.m_Lock) { this.m_ActiveRenderingSessions--; }
		}

		/// <summary>
		/// Built on the first call and cached on the structural context; later calls return the
		/// same report object without walking the tree again.
		/// </summary>
		public UsageReport GetUsageReport()
		{
			StructuralContext stc = this.m_RootBranch.m_StructuralParent;
			if (stc.Report == null)
			{
				stc.Report = new UsageReport();

				stc.BeginUsage();
				this.m_RootBranch.CollectUsageReport();
			}

			return stc.Report;
		}
		#endregion

		#region ITemplatePlugIns Implementation

		public event TemplateProcessor.ResolveConfig OnResolveTemplateConfig = null;

		/// <summary>
		/// One object may implement several resolver interfaces and is registered once per
		/// interface; atTheTop affects only the three list-based kinds.
		/// </summary>
		public virtual void ConnectResolver(object resolver, bool atTheTop = false)
		{
			ITemplateBindingObject tbo = resolver as ITemplateBindingObject;
			if (tbo != null) this.ConnectBindableObjectResolver(tbo);

			ITemplateVariable tv = resolver as ITemplateVariable;
			if (tv != null) this.ConnectVariableResolver(tv, atTheTop);

			ITemplateFunction tf = resolver as ITemplateFunction;
			if (tf != null) this.ConnectFunctionResolver(tf, atTheTop);

			ITemplateProperty tp = resolver as ITemplateProperty;
			if (tp != null) this.ConnectPropertyResolver(tp, atTheTop);

			ITemplateConfig tc = resolver as ITemplateConfig;
			if (tc != null) this.ConnectConfigResolver(tc);
		}

		public void ConnectBindableObjectResolver(ITemplateBindingObject resolver)
		{
			if (resolver == null) return;

			// Tags that ResolveBindingObject answers itself ("this", "row", parent and up-level
			// tags) plus others kept back as reserved names.
			string[] forbiddenTags = new string[]
			{
				// 'This' and 'Root'
				"this", "row", "obj", "object", "var", "variable", "key", "keyword", "sys", "system", "cfg", "config", "func", "function", "expr", "expression",
				// 'Parent' and 'Up[i]'
				"parent", "Parent", "up1", "Up1", "UpOne", "up2", "Up2", "UpTwo", "up3", "Up3", "UpThree", "up4", "Up4", "UpFour", "up5", "Up5", "UpFive"
			};

			// All tags are checked before any is stored, so a resolver with even one reserved tag
			// is rejected with none of its tags registered.
			foreach (string tag in resolver.SupportedTags)
			{
				if (tag.In(forbiddenTags))
					throw new InvalidOperationException("Attempting registering reserved tag");
			}

			foreach (string tag in resolver.SupportedTags)
			{
				if (!this.m_ResolveBindableObjectsHandlers.ContainsKey(tag))
					this.m_ResolveBindableObjectsHandlers[tag] = resolver;
			}
		}

		public void ConnectVariableResolver(ITemplateVariable resolver, bool atTheTop = false)
		{
			if (resolver == null) return;
			// A resolver whose hash code matches one already in the list is skipped, so connecting
			// the same instance twice leaves a single entry in its first position.
			if (this.m_ResolveVariableHandlers.Any(r => r.GetHashCode() == resolver.GetHashCode())) return;

			if (atTheTop)
				this.m_ResolveVariableHandlers.Insert(0, resolver);
			else
				this.m_ResolveVariableHandlers.Add(resolver);
		}

		public void ConnectFunctionResolver(ITemplateFunction resolver, bool atTheTop = false)
		{
			if (resolver == null) return;
			if (this.m_ResolveFunctionHandlers.Any(r => r.GetHashCode() == resolver.GetHashCode())) return;

			if (atTheTop)
				this.m_ResolveFunctionHandlers.Insert(0, resolver);
			else
				this.m_ResolveFunctionHandlers.Add(resolver);
		}

		public void ConnectPropertyResolver(ITemplateProperty resolver, bool atTheTop = false)
		{
			if (resolver == null) return;
			if (this.m_ResolvePropertyHandlers.Any(r => r.GetHashCode() == resolver.GetHashCode())) return;

			if (atTheTop)
				this.m_ResolvePropertyHandlers.Insert(0, resolver);
			else
				this.m_ResolvePropertyHandlers.Add(resolver);
		}

		/// <summary>
		/// Only one config resolver is held; a non-null one replaces the previous one, and null
		/// leaves it unchanged.
		/// </summary>
		public void ConnectConfigResolver(ITemplateConfig resolver)
		{
			if (resolver == null) return;
			this.m_ResolveConfig = resolver;
		}

		public virtual void InheritResolvers(ITemplatePlugIns source)
		{
			source.ShareResolversWith(this);
		}

		/// <summary>
		/// Copies go through the target's Connect methods, so its reserved-tag check, duplicate
		/// skipping and first-wins tag rule all apply; list resolvers are appended in this
		/// template's order. A resolver serving several tags appears once per tag in Values, and
		/// its repeat registrations are no-ops.
		/// </summary>
		public virtual void ShareResolversWith(ITemplatePlugIns target)
		{
			foreach (var bo in this.m_ResolveBindableObjectsHandlers.Values)
				target.ConnectBindableObjectResolver(bo);

			foreach (var uf in this.m_ResolveFunctionHandlers)
				target.ConnectFunctionResolver(uf);

			foreach (var v in this.m_ResolveVariableHandlers)
				target.ConnectVariableResolver(v);

			foreach (var p in this.m_ResolvePropertyHandlers)
				target.ConnectPropertyResolver(p);

			// If this template has no config resolver, null is passed and the target keeps its
			// own.
			target.ConnectConfigResolver(this.m_ResolveConfig);
		}

		/// <summary>
		/// Also removes the built-in tag resolvers added by the constructor, so tags such as "Root"
		/// or "Expressions" fail to resolve until they are reconnected.
		/// </summary>
		public virtual void ResetResolvers()
		{
			this.m_ResolveConfig = null;
			this.m_ResolveFunctionHandlers.Clear();
			this.m_ResolvePropertyHandlers.Clear();
			this.m_ResolveVariableHandlers.Clear();
			this.m_ResolveBindableObjectsHandlers.Clear();
		}

		public void ConnectExtension<TExtension>(object constructorArgument = null) where TExtension : ExtensionBase
		{
			this.ConnectExtension(typeof(TExtension), constructorArgument);
		}

		public void ConnectExtension(Type tpExtension, object constructorArgument = null)
		{
			// Attachment is delegated to the process-wide ExtensionsManager singleton, which is
			// given this template as the plug-in host.
			Singleton<ExtensionsManager>.Instance.AttachExtension(this, tpExtension, constructorArgument, false);
		}

		public void ConnectLibraryExtensions(string filterByNamespace)
		{
			Singleton<ExtensionsManager>.Instance.AttachBulkExtensions(this, filterByNamespace);
		}

		public bool ShowExceptions { get { return true; } }
		#endregion

		#region TemplateProcessor.IProcessor interface methods

		/// <summary>
		/// A handler on OnResolveTemplateConfig overrides the connected config resolver entirely;
		/// with neither, the result is null.
		/// </summary>
		protected virtual ConfigurationNode Config(TemplateContext tc)
		{
			if (this.OnResolveTemplateConfig != null)
				return this.OnResolveTemplateConfig(tc);

			if (this.m_ResolveConfig == null) return null;
			return this.m_ResolveConfig.ResolveConfig(tc);
		}

		/// <summary>
		/// Resolution order is: "this"/"row" from the current context, then parent/up-level tags by
		/// walking ancestor contexts, then the registered tag dictionary. An unknown tag throws.
		/// </summary>
		public virtual Object ResolveBindingObject(RenderingContext ctx, TemplateProcessor.BindingObjectUsage usage, string tag)
		{
			Object objBinding = null;

			//	 Root of current context
			//	===========================================================
			if (tag == "this" || tag == "row")
			{
				objBinding = ctx.Obj;
				// A null current object is returned as null directly; without this return the null
				// objBinding would fall through to the dictionary lookup, where "this" is not
				// registered.
				if (objBinding == null) return null;
			}


			//	 Bubble our super tree structure by one or more levels
			//	==========================================================================================================
			if (objBinding == null && tag.In("parent", "Parent", "up1", "Up1", "UpOne", "up2", "Up2", "UpTwo", "up3", "Up3", "UpThree", "up4", "Up4", "UpFour", "up5", "Up5", "UpFive"))
			{
				int cUplevels = 1;
				if (tag.In("up2", "Up2", "UpTwo")) cUplevels = 2;
				else if (tag.In("up3", "Up3", "UpThree")) cUplevels = 3;
				else if (tag.In("up4", "Up4", "UpFour")) cUplevels = 4;
				else if (tag.In("up5", "Up5", "UpFive")) cUplevels = 5;

				// Example: at Level 3, "up2" targets Level 1 and the loop below walks
				// ParentContext until it finds that level. At Level 1, "parent" targets 0 and
				// throws, so a target level of 0 or below is rejected.
				int iTargetLevel = ctx.Level - cUplevels;
				if (iTargetLevel <= 0)
					throw new InvalidOperationException("Attempting accessing above root level");

				do
				{
					if (ctx.Level == iTargetLevel)
						return ctx.Obj;

					// If an ancestor is not a RenderingContext, the cast yields null and the loop
					// ends, returning null.
					ctx = ctx.ParentContext as RenderingContext;
				} while (ctx != null);

				return null;
			}

			//	 Use registered listener
			//	===========================================================

			if (objBinding == null)
			{
				ITemplateBindingObject resolver;
				if (this.m_ResolveBindableObjectsHandlers.TryGetValue(tag, out resolver))
				{
					objBinding = resolver.ResolveBindingObject(ctx.PublicContext, usage, tag);
				}
				else
				{
					// A tag that is neither built in nor registered is an error rather than a null
					// value.
					throw new InvalidOperationException("Invalid object tag");
				}
			}

			// Resolver results wrapped as DynamicBinding.Object are unwrapped here, so callers
			// always receive the raw object.
			if (objBinding != null && objBinding is DynamicBinding.Object)
				objBinding = ((DynamicBinding.Object)objBinding).RawObject;

			return objBinding;
		}

		/// <summary>
		/// Asks each variable handler in list order and returns the first answer that is neither
		/// null nor a null-value marker according to IsNotNullValue; null if none answers.
		/// </summary>
		public virtual Object ResolveExternalVariable(RenderingContext ctx, string variable)
		{
			foreach (ITemplateVariable h in this.m_ResolveVariableHandlers)
			{
				Object resolvedValue = h.ResolveExternalVariable(ctx.PublicContext, variable);
				if (resolvedValue != null && resolvedValue.IsNotNullValue())
					return resolvedValue;
			}

			return null;
		}

		/// <summary>
		/// Same first-answer-wins scan as ResolveExternalVariable, applied to function handlers
		/// with the parsed parameter list.
		/// </summary>
		public virtual Object ResolveExternalFunction(RenderingContext ctx, string function, ListDictionary<string, ValueAssistant> parameters)
		{
			foreach (ITemplateFunction h in this.m_ResolveFunctionHandlers)
			{
				Object resolvedValue = h.ResolveExternalFunction(ctx.PublicContext, function, parameters);
				if (resolvedValue != null && resolvedValue.IsNotNullValue())
					return resolvedValue;
			}

			return null;
		}

		/// <summary>
		/// Unlike the resolvers above, every property handler runs, each receiving the value left
		/// by the previous one; a null or null-value result leaves the current value unchanged, so
		/// the last non-null result wins.
		/// </summary>
		public virtual Object PostProcess(RenderingContext ctx, string strKeyword, string strValueReference, Object objCurrentValue)
		{
			foreach (ITemplateProperty h in this.m_ResolvePropertyHandlers)
			{
				Object result = h.PostProcess(ctx.PublicContext, strKeyword, strValueReference, objCurrentValue);
				if (result != null && result.IsNotNullValue())
					objCurrentValue = result;
			}

			return objCurrentValue;
		}

		/// <summary>
		/// Reads the key from the template's config node and from application settings, then lets
		/// bEVRIVIKFirst decide which one Coalesce prefers; with no template config, the template
		/// side is a NullValue.
		/// </summary>
		public virtual Object ResolveConfiguration(RenderingContext ctx, string key, bool bEVRIVIKFirst)
		{
			ConfigurationNode tcfg = this.Config(ctx.PublicContext);

			ValueAssistant templateVa = tcfg == null ? new NullValue() : tcfg[key];
			ValueAssistant appVa = Configuration.ConfigurationFactory.AppSettings[key];

			return bEVRIVIKFirst ?
				ValueAssistant.Coalesce(templateVa, appVa) :
				ValueAssistant.Coalesce(appVa, templateVa);
		}
		#endregion

		#region Out-of-box bindable objects classes

		/// <summary>
		/// Serves capitalised "This"/"Row" and context-related tags; the lowercase "this"/"row"
		/// never reach here because ResolveBindingObject handles them first.
		/// </summary>
		private class BuiltInObjectResolver : ITemplateBindingObject
		{
			public string[] SupportedTags
			{
				get
				{
					return new string[]
					{
						// Aggregators of template internals
						"This", "Row",
						"root" , "Root" ,
						"template", "implementation", "impl", "Template", "Implementation", "Impl",
						"tc", "TemplateContext", "templateContext", "context", "Context", "ctx",
						"ts", "TemplateState", "templateState", "rs", "RenderingState", "renderingState"
					};
				}
			}

			public Object ResolveBindingObject(TemplateContext tc, TemplateProcessor.BindingObjectUsage usage, string tag)
			{
				if (tag.In("This", "Row"))
					return tc.Obj;
				else if (tag.In("root", "Root"))
					return tc.ObjRoot;
				else if (tag.In("template", "implementation", "impl", "Template", "Implementation", "Impl"))
					return tc.Template;
				else if (tag.In("tc", "TemplateContext", "templateContext", "Context", "context", "ctx"))
					return tc;
				else if (tag.In("ts", "TemplateState", "templateState"))
					return tc.TemplateState;
				else if (tag.In("rs", "RenderingState", "renderingState"))
					return tc.RenderingState;
				// Reached only for a tag not listed above.
				return null;
			}
		}

		/// <summary>
		/// The cache is static, so each value is computed once per tag and then shared by all
		/// template instances in the process.
		/// </summary>
		private class GlobalObjectsAccess : ITemplateBindingObject
		{
			private static Dictionary<string, Object> s_CachedObjects = new Dictionary<string, Object>();

			public string[] SupportedTags
			{
				get
				{
					return new string[]
					{
						// Aggregators of global environment
						"ApplicationVersion", "EVRIVIKVersion", "Identity"
					};
				}
			}

			public Object ResolveBindingObject(TemplateContext tc, TemplateProcessor.BindingObjectUsage usage, string tag)
			{
				// Presently, only value references can use global context objects 
				if (usage == TemplateProcessor.BindingObjectUsage.Function)
					throw new InvalidOperationException("Global environment objects are accessible only from value elements");

				// The lock spans the lookup, the creation and the store, so two templates cannot
				// build the same entry at once.
				lock (s_CachedObjects)
				{
					Object value = null;
					if (s_CachedObjects.TryGetValue(tag, out value)) return value;

					if (tag == "ApplicationVersion") value = EVRIVIK.Reflection.Version.LoadProcess();
					if (tag == "EVRIVIKVersion") value = EVRIVIK.Reflection.Version.Load();
					// The identity is built from the current process's Environment domain and user
					// names, with an empty string as the third argument.
					if (tag == "Identity") value = new EVRIVIK.Security.Windows.UserAccount.Identity(Environment.UserDomainName, Environment.UserName, "");

					s_CachedObjects[tag] = value;
					return value;
				}
			}
		}

		/// <summary>
		/// Each "Expressions.X" tag maps to a private nested class named XFunctions, whose public
		/// methods become callable from templates.
		/// </summary>
		private class Expressions : ITemplateBindingObject
		{
			private class ExpressionImplementation
			{
				/// <summary>
				/// The context captured at creation; Position, DateTime, Calendar and DateSeries
				/// helpers read sequence numbers and the session timestamp from it.
				/// </summary>
				protected TemplateContext m_TC;
				protected ExpressionImplementation(TemplateContext tc)
				{
					this.m_TC = tc;
				}
			}

			#region Supported Tags

			public string[] SupportedTags
			{
				get
				{
					return new string[]
					{
						// Templating mini-language - common token used in expressions
						"Expressions",

						// Expressions tokens defining type of expression operations
						"Expressions.General", "Expressions.Position",
						"Expressions.Int", "Expressions.Double", "Expressions.DateTime",
						"Expressions.Calendar", "Expressions.DateSeries",
					};
				}
			}
			#endregion

			public Object ResolveBindingObject(TemplateContext tc, TemplateProcessor.BindingObjectUsage usage, string tag)
			{
				if (tag == "Expressions")
					throw new InvalidOperationException("The token cannot be used as a standalone tag");

				if (usage != TemplateProcessor.BindingObjectUsage.Function)
					throw new InvalidOperationException("Built-in expression objects are accessible ONLY to call public methods");

				// Example: tag "Expressions.Int" resolves
				// "...TemplateImplementation+Expressions+IntFunctions"; a suffix with no matching
				// nested class yields null and NotImplementedException.
				Type tpImplementor = AssemblyAssistant.ResolveType(this.GetType().FullName + "+" + tag.Substring("Expressions.".Length) + "Functions");
				if (tpImplementor == null)
					throw new NotImplementedException("Not supported tag");

				ConstructorInfo[] arrCtors = tpImplementor.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance);
				if (arrCtors.IsNullOrEmpty()) throw new InvalidOperationException("Expression implementation does not have a proper internal constructor");

				// Uses the first non-public instance constructor, which must take a single
				// TemplateContext; a new helper bound to the current context is created on each
				// call.
				return arrCtors[0].Invoke(new Object[] { tc });
			}

			#region General Functions

			// Comparison operations
			private class GeneralFunctions : ExpressionImplementation
			{
				internal GeneralFunctions(TemplateContext tc) : base( tc ) { }

				// Is ValueAssistant null or has null value
				public bool IsNull(ValueAssistant va) { return va == null || va.IsNull; }
				public bool IsNotNull(ValueAssistant va) { return !this.IsNull(va); }
				public bool IsBlank(ValueAssistant va) { return va == null || va.IsBlank; }

				public Object DynamicCall(ValueAssistant va, string property)
				{
					// Calls the named member on the ValueAssistant by reflection with an empty
					// parameter list; a null argument gives null.
					return va == null ? null : Serialize.Invoke(va.GetType(), va, property, new ListDictionary<string, ValueAssistant>());
				}
			}
			#endregion

			#region Position Functions

			// Record position within the series
			private class PositionFunctions : ExpressionImplementation
			{
				internal PositionFunctions(TemplateContext tc) : base( tc ) { }

				public Boolean IsFirst
				{
					get
					{
						if (this.m_TC.ObjSequence == 0) return true;	// Can't be known, new object presumably
						return this.m_TC.ObjSequence == 1;
					}
				}

				public Boolean IsLast
				{
					get
					{
						if (this.m_TC.ObjSequence == 0) return true;	// Can't be known, new object presumably
						return this.m_TC.ObjSequence == this.m_TC.TotalObjects;
					}
				}

				public Boolean IsEven
				{
					get
					{
						// With an unknown sequence both IsEven and IsOdd return true.
						if(this.m_TC.ObjSequence == 0) return true;		// Can't be known, new object presumably
						return this.m_TC.ObjSequence % 2 == 0;
					}
				}

				public Boolean IsOdd
				{
					get
					{
						if (this.m_TC.ObjSequence == 0) return true;	// Can't be known, new object presumably
						return this.m_TC.ObjSequence % 2 != 0;
					}
				}

				/// <summary>
				/// Example with groupSize 3: sequence 4 gives (4-1)%3 == 0, so it opens the second
				/// group. A groupSize of 0 divides by zero unless an earlier check returns first.
				/// </summary>
				public Boolean IsFirstInGroup(Int32 groupSize)
				{
					if (this.IsFirst) return true;
					return ((this.m_TC.ObjSequence - 1) % groupSize == 0);
				}

				public Boolean IsLastInGroup(Int32 groupSize)
				{
					// IsLast closes a partial final group too: with 5 objects and groupSize 3,
					// sequence 5 returns true although 5%3 is 2.
					if (this.IsLast) return true;
					return (this.m_TC.ObjSequence % groupSize == 0);
				}

				public Int32 GroupNumber(Int32 groupSize)
				{
					if (this.m_TC.ObjSequence == 0) return 1;	// Can't be known, new object presumably
					// Example with groupSize 3: sequences 1-3 give group 1, and 4-6 give group 2.
					return (this.m_TC.ObjSequence - 1) / groupSize + 1;
				}

				public Int32 SequenceInGroup(Int32 groupSize)
				{
					if (this.m_TC.ObjSequence == 0) return 1;	// Can't be known, new object presumably
					// Example with groupSize 3: sequence 5 gives (5-1)%3+1 = 2, its place within
					// the second group.
					return (this.m_TC.ObjSequence - 1) % groupSize + 1;
				}

				public Boolean IsEvenInGroup(Int32 groupSize)
				{
					// Parity is judged on the 1-based position inside the group, not on the
					// overall sequence.
					return this.SequenceInGroup(groupSize)  % 2 == 0;
				}

				public Boolean IsOddInGroup(Int32 groupSize)
				{
					return this.SequenceInGroup(groupSize) % 2 != 0;
				}
			}
			#endregion

			#region Integer Functions

			// Integer operations
			private class IntFunctions : ExpressionImplementation
			{
				internal IntFunctions(TemplateContext tc) : base( tc ) { }

				public Boolean Eq(int v1, int v2) { return v1 == v2; }
				public Boolean NotEq(int v1, int v2) { return v1 != v2; }
				public Boolean LessThan(int v1, int v2) { return v1 < v2; }
				public Boolean LessThanEq(int v1, int v2) { return v1 <= v2; }
				public Boolean GreaterThan(int v1, int v2) { return v1 > v2; }
				public Boolean GreaterThanEq(int v1, int v2) { return v1 >= v2; }
				public Boolean Between(int value, int from, int to) { return value >= from && value <= to; }

				public Int32 Plus(int v1, int v2) { return v1 + v2; }
				public Int32 Minus(int v1, int v2) { return v1 - v2; }
				public Int32 Multiply(int v1, int v2) { return v1 * v2; }
				/// <summary>
				/// Integer division truncates toward zero: DivideBy(7,2) is 3 and DivideBy(-7,2) is
				/// -3; a zero divisor throws DivideByZeroException.
				/// </summary>
				public Int32 DivideBy(int v1, int v2) { return v1 / v2; }
				/// <summary>
				/// The result takes the dividend's sign: Reminder(-7,2) is -1.
				/// </summary>
				public Int32 Reminder(int v1, int v2) { return v1 % v2; }

				public Boolean IsEven(int v) { return v % 2 == 0; }
				/// <summary>
				/// Compares against zero rather than 1, so negative odd numbers such as -7, whose
				/// remainder is -1, still count as odd.
				/// </summary>
				public Boolean IsOdd(int v) { return v % 2 != 0; }
			}
			#endregion

			#region Double Functions

			// Double operations
			private class DoubleFunctions : ExpressionImplementation
			{
				internal DoubleFunctions(TemplateContext tc) : base( tc ) { }
 
				public Boolean Eq(Double v1, Double v2) { return v1 == v2; }
				public Boolean NotEq(Double v1, Double v2) { return v1 != v2; }
				public Boolean LessThan(Double v1, Double v2) { return v1 < v2; }
				public Boolean LessThanEq(Double v1, Double v2) { return v1 <= v2; }
				public Boolean GreaterThan(Double v1, Double v2) { return v1 > v2; }
				public Boolean GreaterThanEq(Double v1, Double v2) { return v1 >= v2; }
				public Boolean Between(Double value, Double from, Double to) { return value >= from && value <= to; }

				public Double Plus(Double v1, Double v2) { return v1 + v2; }
				public Double Minus(Double v1, Double v2) { return v1 - v2; }
				public Double Multiply(Double v1, Double v2) { return v1 * v2; }
				/// <summary>
				/// Double division by zero yields infinity or NaN instead of throwing.
				/// </summary>
				public Double DivideBy(Double v1, Double v2) { return v1 / v2; }

				/// <summary>
				/// Casting to int truncates toward zero: Fraction(3.75) is 0.75 and Fraction(-3.75)
				/// is -0.75.
				/// </summary>
				public Double Fraction(Double v) { return v - (int)v; }
				public Int32 Truncate(Double v) { return (int)v; }

				/// <summary>
				/// Math.Round with a digit count rounds midpoints to even: Round(0.125, 2) gives
				/// 0.12.
				/// </summary>
				public Double Round(Double d, Int32 digits) { return Math.Round(d, digits); }
				public Double Floor(Double d, Int32 digits) { return Math.Floor(d); }
				public Double Ceiling(Double d) { return Math.Ceiling(d); }
			}
			#endregion

			#region DateTime Functions

			// DateTime operations
			private class DateTimeFunctions : ExpressionImplementation
			{
				internal DateTimeFunctions(TemplateContext tc) : base( tc ) { }
 
				/// <summary>
				/// DateTime equality and ordering compare ticks only and ignore Kind.
				/// </summary>
				public Boolean Eq(DateTime v1, DateTime v2) { return v1 == v2; }
				public Boolean NotEq(DateTime v1, DateTime v2) { return v1 != v2; }
				public Boolean LessThan(DateTime v1, DateTime v2) { return v1 < v2; }
				public Boolean LessThanEq(DateTime v1, DateTime v2) { return v1 <= v2; }
				public Boolean GreaterThan(DateTime v1, DateTime v2) { return v1 > v2; }
				public Boolean GreaterThanEq(DateTime v1, DateTime v2) { return v1 >= v2; }
				public Boolean Between(DateTime value, DateTime from, DateTime to) { return value >= from && value <= to; }

				public Boolean IsNull(DateTime value) { return value.IsNullValue(); }
				public Boolean IsNotNull(DateTime value) { return !this.IsNull(value); }

				/// <summary>
				/// These compare to the context's RenderingSessionTS rather than reading the clock,
				/// so the result depends on the session timestamp.
				/// </summary>
				public Boolean IsToday(DateTime value) { return this.m_TC.RenderingSessionTS.Date == value.Date; }
				public Boolean IsInPast(DateTime value) { return value < this.m_TC.RenderingSessionTS; }
				public Boolean IsInFuture(DateTime value) { return value > this.m_TC.RenderingSessionTS; }

				/// <summary>
				/// UTC variants compare the argument, assumed to be UTC, against
				/// RenderingSessionTSAsUtc.
				/// </summary>
				public Boolean IsTodayUtc(DateTime utcValue) { return this.m_TC.RenderingSessionTSAsUtc().Date == utcValue.Date; }
				public Boolean IsInPastUtc(DateTime utcValue) { DateTime utcTS = this.m_TC.RenderingSessionTSAsUtc(); return utcValue < utcTS; }
				public Boolean IsInFutureUtc(DateTime utcValue) { DateTime utcTS = this.m_TC.RenderingSessionTSAsUtc(); return utcValue > utcTS; }

				public DateTime DateOf(DateTime value) { return value.Date; }
				/// <summary>
				/// Elapsed time since midnight of the same day: 14:30 on any date gives 14:30:00.
				/// </summary>
				public TimeSpan TimeOf(DateTime value) { return this.IntervalBetween(value.Date, value); }
				/// <summary>
				/// The "FromToday" helpers start from the session date at midnight, so the time of
				/// day is dropped.
				/// </summary>
				public DateTime DaysFromToday(Int32 days) { return this.AddDays(this.m_TC.RenderingSessionTS.Date, days); }
				public DateTime AddDays(DateTime value, Int32 days) { return value.AddDays(days); }

				public DateTime WeeksFromToday(Int32 weeks) { return this.AddWeeks(this.m_TC.RenderingSessionTS.Date, weeks); }
				public DateTime AddWeeks(DateTime value, Int32 weeks) { return value.AddDays(weeks * 7); }

				public DateTime MonthsFromToday(Int32 months) { return this.AddMonths(this.m_TC.RenderingSessionTS.Date, months); }
				public DateTime AddMonths(DateTime value, Int32 months) { return value.AddMonths(months); }

				public DateTime YearsFromToday(Int32 years) { return this.AddYears(this.m_TC.RenderingSessionTS.Date, years); }
				public DateTime AddYears(DateTime value, Int32 years) { return value.AddYears(years); }

				public TimeSpan IntervalBetween(DateTime value1, DateTime value2) { return value2 - value1; }
				/// <summary>
				/// Counts whole days, truncated, from value1 to value2: an interval of 1 day 23
				/// hours gives 1, and it is negative when value2 is earlier.
				/// </summary>
				public Int32 DaysBetween(DateTime value1, DateTime value2) { return this.IntervalBetween(value1, value2).Days; }

				/// <summary>
				/// Invalid components, such as month 13, throw ArgumentOutOfRangeException from the
				/// DateTime constructor.
				/// </summary>
				public DateTime BuildDate(Int32 year, Int32 month, Int32 day) { return new DateTime(year, month, day); }
				public DateTime BuildDateTime(Int32 year, Int32 month, Int32 day, Int32 hr, Int32 min, Int32 sec) { return new DateTime(year, month, day, hr, min, sec); }

				public TimeSpan TimeFromDays(double value) { return TimeSpan.FromDays(value); }
				public TimeSpan TimeFromHours(double value) { return TimeSpan.FromHours(value); }
				public TimeSpan TimeFromMinutes(double value) { return TimeSpan.FromMinutes(value); }
				public TimeSpan TimeFromSeconds(double value) { return TimeSpan.FromSeconds(value); }
				public TimeSpan TimeFromMilliseconds(double value) { return TimeSpan.FromMilliseconds(value); }
				public TimeSpan TimeFromTicks(long value) { return TimeSpan.FromTicks(value); }

				/// <summary>
				/// Three overloads are told apart only by argument count: five, four or three
				/// integers.
				/// </summary>
				public TimeSpan TimeFrom(int days, int hours, int minutes, int seconds, int milliseconds) { return new TimeSpan(days, hours, minutes, seconds, milliseconds); }
				public TimeSpan TimeFrom(int days, int hours, int minutes, int seconds) { return new TimeSpan(days, hours, minutes, seconds); }
				public TimeSpan TimeFrom(int hours, int minutes, int seconds) { return new TimeSpan(hours, minutes, seconds); }
			}
			#endregion

			#region Calendar Functions

			// Calendar expressions
			private class CalendarFunctions : ExpressionImplementation
			{
				internal CalendarFunctions(TemplateContext tc) : base( tc ) { }

				/// <summary>
				/// Builds the period containing the session date, for example the current month or
				/// quarter depending on periodType.
				/// </summary>
				public Object AsOfToday(TimePeriod.PeriodType periodType, string property)
				{
					return this.AsOfDate(this.m_TC.RenderingSessionTS.Date, periodType, property);
				}

				public Object AsOfDate(DateTime asOfDate, TimePeriod.PeriodType periodType, string property)
				{
					TimePeriod tp = new TimePeriod(asOfDate);
					tp.Init(periodType);

					// With no property name the whole period is returned as its string form; an
					// unrecognised name returns null.
					if (property.IsNullOrEmpty()) return tp.ToString();

					switch (property)
					{
						//	the begin date of the period asked for
						case "From": case "DateFrom": case "Begin": case "PeriodBegin": case "DateBegin":
							return tp.DateFrom;	

						//	the end date of the period asked for
						case "To": case "DateTo": case "End": case "PeriodEnd": case "DateEnd":
							return tp.DateTo;

						default: 
							return null;
					}
				}
			}
			#endregion

			#region DateSeries Functions

			// DateSeries expressions
			private class DateSeriesFunctions : ExpressionImplementation
			{
				internal DateSeriesFunctions(TemplateContext tc) : base( tc ) { }

				public Object PeriodsBackFromToday(DateSeries.Type periodType, Int32 periods, string property)
				{
					// Anchors the series at the session date at midnight and delegates to
					// PeriodsBackFromStartDate.
					return this.PeriodsBackFromStartDate(this.m_TC.RenderingSessionTS.Date, periodType, periods, property);
				}

				public Object PeriodsBackFromStartDate(DateTime startDate, DateSeries.Type periodType, Int32 periods, string property)
				{
					// Units holds the number of periods; NPeriodsBack turns the series into a
					// single time range whose ends are read below.
					DateSeries ds = new DateSeries { StartDate = startDate, Units = periods, SeriesType = periodType };
					TimeRange tr = ds.NPeriodsBack();

					// Same property convention as CalendarFunctions: empty gives the range's
					// string form, the From/To aliases give its dates, and anything else gives
					// null.
					if (property.IsNullOrEmpty()) return tr.ToString();

					switch (property)
					{
						//	the begin date of the period asked for
						case "From": case "DateFrom": case "Begin": case "PeriodBegin": case "DateBegin":
							return tr.DateFrom;

						//	the end date of the period asked for
						case "To": case "DateTo": case "End": case "PeriodEnd": case "DateEnd":
							return tr.DateTo;

						default: 
							return null;
					}
				}

				public Object PeriodsFromTodayUntil(DateSeries.Type periodType, DateTime untilDate, Int32 periods, string property)
				{
					return this.PeriodsFromStartDateUntil(this.m_TC.RenderingSessionTS.Date, periodType, untilDate, periods, property);
				}

				public Object PeriodsFromStartDateUntil(DateTime startDate, DateSeries.Type periodType, DateTime untilDate, Int32 periods, string property)
				{
					DateSeries ds = new DateSeries { StartDate = startDate, Units = periods, SeriesType = periodType };
					// The range is computed toward untilDate, with true passed as the second
					// argument of ComputeRangeUntil.
					TimeRange tr = ds.ComputeRangeUntil(untilDate, true);

					if (property.IsNullOrEmpty()) return tr.ToString();

					switch (property)
					{
						//	the begin date of the period asked for
						case "From": case "DateFrom": case "Begin": case "PeriodBegin": case "DateBegin":
							return tr.DateFrom;
		
						//	the end date of the period asked for
						case "To": case "DateTo": case "End": case "PeriodEnd": case "DateEnd":
							return tr.DateTo;

						default: 
							return null;
					}
				}
			}
			#endregion
		}
		#endregion
	}
}
