/*
 * Implements the concrete value and control-flow elements of the template tree. Constants,
 * traversals, variables and functions each turn a definition into a value through ResolveValue,
 * mostly by asking the shared template implementation for binding objects, external values or
 * post-processing. ValueElement.Render then formats that value. Repeater, If, Route and Select
 * evaluate such value elements to choose which Branch renders, and repeaters also build a child
 * RenderingContext for each item. Their CollectUsageReport overrides record each construct and
 * recurse into conditions and branches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using EVRIVIK.Common;

using EVRIVIK.IO.TemplateParser;
using EVRIVIK.Containers;
using static EVRIVIK.Containers.CollectionRange;
using static EVRIVIK.Containers.DynamicBinding;
using EVRIVIK.Reflection;

using Object = EVRIVIK.Containers.DynamicBinding.Object;


namespace EVRIVIK.IO.TemplateParser
{
	//##########################################################
	internal class Constant : ValueElement
	{
		private string m_Text;

		/// <summary>
		/// Constants are always marked nested, and their text is unquoted once at construction.
		/// </summary>
		internal Constant(string textValue)
			: base("", "", "", true)
		{
			m_Text = textValue;
			Unquote();
		}

		public override object ResolveValue(RenderingContext ctx)
		{
			return m_Text;
		}

		#region Public Methods

		public override void Render(StringBuilder sb, RenderingContext ctx)
		{
		  throw new InvalidOperationException("Constant can be used ONLY as an expression/token inside branching elements or functions. To render, use SimpleText element.");
		}
		#endregion



		public override void CollectUsageReport()
		{
			
		}

		/// <summary>
		/// Finds the first and last non-whitespace characters. Only when both are the same quote
		/// character, single or double, is the text replaced by what lies between them, and a bare
		/// pair such as '' becomes empty. Whitespace-only, single-character and unmatched text is
		/// kept as it is.
		/// </summary>
		private void Unquote()
		{
			if (m_Text.IsNullOrEmpty())
				return;

			char[] chars = m_Text.ToCharArray();
			int first = -1;
			int last = -1;

			for (int i = 0; i < chars.Length; i++)
			{
				if (!Char.IsWhiteSpace(chars[i]))
				{
					first = i;
					break;
				}
			}

			for (int i = chars.Length - 1; i >= 0; i--)
			{
				if (!Char.IsWhiteSpace(chars[i]))
				{
					last = i;
					break;
				}
			}

			if (first == last) //one left - not enough chars to be a separate string
				return;

			char f = chars[first];
			char l = chars[last];

			if (f != l)
				return; //premature end of quote or not a quoted string

			if (f == '\'' || f == '\"')
			{
				if ( last - first == 1)
				{
					m_Text = "";
					return;
				}

				m_Text = m_Text.Mid(first + 1, last - 1);
			}

		}
	}

	//##########################################################
	internal class Traversal : ValueElement
	{
		#region Data members 

		/// <summary>
		/// Stays null when the definition does not parse; the null-conditional calls below then
		/// pass null on instead of throwing.
		/// </summary>
		private EVRIVIK.Containers.DynamicBinding.Traversal m_ValueTraversal = null;

		private string m_ObjectTag;
		#endregion	 

		#region Constructors etc

		public Traversal(string traversalDefinition, string objectTag, string format, string defaultValue, bool nested = false)
			: base(traversalDefinition, format, defaultValue, nested)
		{
			EVRIVIK.Containers.DynamicBinding.Traversal.Definition def = EVRIVIK.Containers.DynamicBinding.Traversal.Definition.Parse(m_Definition);
			if(def != null)
				m_ValueTraversal = new EVRIVIK.Containers.DynamicBinding.Traversal(def);
			m_ObjectTag = objectTag;

			// The tag "row" is treated as an alias of "this", so both bind and report under one
			// keyword.
			if (m_ObjectTag == "row") m_ObjectTag = "this";
		}

		#endregion

		#region Public Properties

		public override string Keyword
		{
			get
			{
				return m_ObjectTag;
			}
		}
		#endregion

		#region Public Methods

		public override object ResolveValue(RenderingContext ctx)
		{

			// The object tag chooses which binding object the implementation returns; a null
			// binding object returns null without traversing.
			object bindingObject = m_Implementation.ResolveBindingObject(ctx, TemplateProcessor.BindingObjectUsage.ValueTraversal, m_ObjectTag);
			if (bindingObject == null)
				return null;

			Object bObj = new Object(bindingObject, null);

			// The traversal runs on the wrapped binding object. The implementation can then
			// rewrite the result, given the keyword and the property of the first traversal step.
			object obj = m_ValueTraversal?.TraverseForValue(bObj);
			// The traversal is null when the definition fails to parse, so it is indexed with a null check.
			obj = m_Implementation.PostProcess(ctx, Keyword, m_ValueTraversal?[0].Property, obj);

			return obj;

		}

		/// <summary>
		/// Traverses from the current context's object, not from the binding object that
		/// ResolveValue uses, so the object tag plays no part here.
		/// </summary>
		public override IEnumerable<RangeItem<Object>> ResolveCollection(RenderingContext ctx)
		{
			return m_ValueTraversal?.TraverseForCollectionEx(ctx.Obj);
		}
		#endregion

		public override void CollectUsageReport()
		{
			base.CollectUsageReport();

			RefUsage.Increment(m_StructuralParent.Usage.DataRefs, ReportingDefinition);
			RefUsage.Increment((m_StructuralParent.RootContext as StructuralContext).Report.DataRefs, FullPath);
		}

		/// <summary>
		/// Starts with the structural path; for the "this" tag the default value is appended
		/// instead of the reporting definition.
		/// </summary>
		public override string FullPath
		{
			get
			{
				return m_StructuralParent.FullPath + "." + (m_ObjectTag == "this" ? m_DefaultValue : ReportingDefinition);
			}
		}
	}
	//##########################################################
	internal class Variable : ValueElement
	{
		/// <summary>
		/// Kinds of variable; each maps to a reporting keyword below and to one branch of
		/// ResolveValue.
		/// </summary>
		public enum Type
		{
			Keyword,
			Escape,

			System,
			External,

			Config_NetFirst,
			Config_EVRIVIKFirst,

			Object
		}
		#region Data members 

		Type m_Type;
		#endregion

		#region Constructors etc

		public Variable(string name, Type type, string format, string defaultValue, bool nested = false)
			: base(name, format, defaultValue, nested)
		{
			m_Type = type;
		}

		#endregion

		#region Public Properties

		public override string Keyword
		{
			get
			{
				switch (m_Type)
				{
					case Type.Config_NetFirst:
					case Type.Config_EVRIVIKFirst:
						return "config";

					case Type.Keyword:
						return "keyword";

					case Type.Escape:
						return "\\";

					case Type.System:
						return "system";

					case Type.External:
						return "variable";

					case Type.Object:
						return "object";

				}
				return "";
			}
		}


		#region Overrides

		/// <summary>
		/// Chooses the value source by m_Type; unknown keyword names and escapes fall back to the
		/// definition text itself.
		/// </summary>
		public override object ResolveValue(RenderingContext ctx)
		{
			object value = null;

			switch (m_Type)
			{
				case Type.Keyword:
					switch (m_Definition)
					{
						case "TEMPLATE":
							value = m_Implementation.ResolveBindingObject(ctx, TemplateProcessor.BindingObjectUsage.ObjectReference, "Template");
							break;

						case "ROOT":
							value = m_Implementation.ResolveBindingObject(ctx, TemplateProcessor.BindingObjectUsage.ObjectReference, "Root");
							break;

						case "CONTEXT":
						case "TC":
							value = m_Implementation.ResolveBindingObject(ctx, TemplateProcessor.BindingObjectUsage.ObjectReference, "TemplateContext");
							break;

						case "TS":
							value = m_Implementation.ResolveBindingObject(ctx, TemplateProcessor.BindingObjectUsage.ObjectReference, "TemplateState");
							break;

						case "RS":
							value = m_Implementation.ResolveBindingObject(ctx, TemplateProcessor.BindingObjectUsage.ObjectReference, "RenderingState");
							break;

						case "OBJECT":
							value = ctx.Obj;
							break;

						case "SEQUENCE":
							value = ctx.ObjectSequence;
							break;
						case "TOTALSIBLINGS":
							value = ctx.TotalElementsInCollection;
							break;	
						case "MULTILEVEL_SEQUENCE":
							// Joins the positive sequences from the outermost context inward and
							// skips zeros. For example, an item at sequence 2 that contains one at
							// sequence 3 gives "2.3", while a With repeater level, which passes 0,
							// adds nothing.
							string sequence = ctx.ObjectSequence == 0 ? "" : string.Format("{0}", ctx.ObjectSequence);
							while (ctx.ParentContext != null)
							{
								ctx = ctx.ParentContext as RenderingContext;
								if (ctx.ObjectSequence > 0)
									sequence = sequence.IsNullOrEmpty() ? string.Format("{0}", ctx.ObjectSequence) : string.Format("{0}.{1}", ctx.ObjectSequence, sequence);
							}//while

							value = sequence;
							break;

						// Time keywords read the session timestamp, so every time value in one
						// rendering agrees. The UTC forms convert that timestamp through the
						// TimeZoneConverter singleton.
						case "NOW":
							value = ctx.RenderingSessionTS;
							break;

						case "TODAY":
							value = ctx.RenderingSessionTS.Date;
							break;

						case "UTCNOW":
							value = Singleton<TimeZoneConverter>.Instance.ConvertToUtc(ctx.RenderingSessionTS);
							break;

						case "UTCTODAY":
							value = Singleton<TimeZoneConverter>.Instance.ConvertToUtc(ctx.RenderingSessionTS).Date;
							break;

						case "EOL":
							value = Environment.NewLine;
							break;
						// Backslash sequences yield the literal character, and backslash-w stands
						// for a single space.
						case "\\@":
							value = "@";
							break;
						case "\\\\":
							value = "\\";
							break;
						case "\\'":
							value = "'";
							break;
						case "\\\"":
							value = "\"";
							break;
						case "\\(":
							value = "(";
							break;
						case "\\)":
							value = ")";
							break;
						case "\\{":
							value = "{";
							break;
						case "\\}":
							value = "}";
							break;
						case "\\[":
							value = "[";
							break;
						case "\\]":
							value = "]";
							break;
						case "\\n":
							value = "\n";
							break;
						case "\\t":
							value = "\t";
							break;
						case "\\w":
							value = " ";
							break;

						default:
							value = m_Definition;
							break;
					}//switch
					break;

				// Escape variables hold only the character after the backslash: n, t and w map to
				// newline, tab and space, and anything else renders as itself.
				case Type.Escape:
					switch (m_Definition)
					{
						case "n":
							value = "\n";
							break;
						case "t":
							value = "\t";
							break;
						case "w":
							value = " ";
							break;

						default:
							value = m_Definition;
							break;
					}//switch
					break;

				// System variables read the process environment; as with config and typed function
				// values, the result then passes through PostProcess.
				case Type.System:
					value = Environment.GetEnvironmentVariable(m_Definition);
					value = m_Implementation.PostProcess(ctx, Keyword, m_Definition, value);
					break;

				case Type.External:
					value = m_Implementation.ResolveExternalVariable(ctx, m_Definition);
					break;

				// The boolean passed to ResolveConfiguration is the only difference between the
				// two config kinds.
				case Type.Config_NetFirst:
					value = m_Implementation.ResolveConfiguration(ctx, m_Definition, false);
					value = m_Implementation.PostProcess(ctx, Keyword, m_Definition, value);
					break;

				case Type.Config_EVRIVIKFirst:
					value = m_Implementation.ResolveConfiguration(ctx, m_Definition, true);
					value = m_Implementation.PostProcess(ctx, Keyword, m_Definition, value);
					break;


				case Type.Object:
					value = m_Implementation.ResolveBindingObject(ctx, TemplateProcessor.BindingObjectUsage.ObjectReference, m_Definition);
					break;

			}//switch

			return value;
		}

		public override void CollectUsageReport()
		{
			base.CollectUsageReport();

			RefUsage.Increment(m_StructuralParent.Usage.Variables, ReportingDefinition);
		}

		/// <summary>
		/// External variables are formatted without conversion; every other kind is converted while
		/// formatting.
		/// </summary>
		protected override bool ConvertWhileFormatting
		{
			get
			{
				return m_Type != Type.External;
			}
		}
		#endregion
		#endregion
	}

	//##########################################################
	internal class Function : ValueElement
	{
		#region Data members 

		private string m_Type;

		/// <summary>
		/// Arguments in definition order; each is a ValueElement resolved at render time.
		/// </summary>
		private ListDictionary<string, ValueElement> m_Parameters;

		#endregion

		#region Constructors etc
		public Function(string type, string name, ListDictionary<string, ValueElement> parameters, string format, string defaultValue)
			: base(name, format, defaultValue, false)
		{
			m_Type = type;
			m_Parameters = parameters;
		}

		#endregion

		#region Public Properties

		public override string Keyword
		{
			get
			{
				return "function";
			}
		}

		/// <summary>
		/// With a type, for example type Math and name Max, this reports as "function.Math::Max";
		/// without a type it falls back to "function." plus the name.
		/// </summary>
		public override string ReportingDefinition
		{
			get
			{
				if (!m_Type.IsNullOrEmpty())
					return Keyword + "." + m_Type + "::" + m_Definition;
				else
					return base.ReportingDefinition;
			}
		}

		#region Overrides

		public override object ResolveValue(RenderingContext ctx )
		{
			ListDictionary<string, ValueAssistant> args = null;
			// Parameters are resolved in the order they were added and wrapped as ValueAssistants;
			// with no parameters, args stays null.
			if (m_Parameters != null)
			{
				args = new ListDictionary<string, ValueAssistant>();
				foreach (string key in m_Parameters.KeysAsAdded)
				{
					args.Add(key, AssistedValueExtenders.AssistedObjectValue(m_Parameters[key].ResolveValue(ctx)));
				}
			}


			// Without a type name the call goes to the implementation as an external function, and
			// PostProcess is skipped.
			if (String.IsNullOrEmpty(m_Type))
				return m_Implementation.ResolveExternalFunction(ctx, m_Definition, args);

			object returnValue = null;
			try
			{
				System.Type type = null;
				object bindingObj = null;

				// A binding object registered under the type name makes this an instance call on
				// that object's runtime type. Otherwise the name is resolved to a type, and the
				// method is invoked with a null target.
				bindingObj = m_Implementation.ResolveBindingObject(ctx, TemplateProcessor.BindingObjectUsage.Function, m_Type);
				if (bindingObj != null)
				{
					type = bindingObj.GetType();
				}
				else 
				{
					type = AssemblyAssistant.ResolveType(m_Type);
					if (type == null)
						throw new InvalidOperationException("Referring to unknown type");
				}

				if (type != null)
					returnValue = Serialize.Invoke(type, bindingObj, m_Definition, args);
			}
			catch
			{
			}

			// Any exception from resolving or invoking, including the unknown-type one, leaves
			// returnValue null, and that null still goes to PostProcess.
			returnValue = m_Implementation.PostProcess(ctx, Keyword, m_Definition, returnValue);

			return returnValue;

		}

		public override void CollectUsageReport()
		{
			base.CollectUsageReport();

			RefUsage.Increment(m_StructuralParent.Usage.Functions, ReportingDefinition);

			//Also mark operator/variables/functions used in parameter definitions.

			if (m_Parameters != null)
			{
				foreach (ValueElement param in m_Parameters.Values)
				{
					param.CollectUsageReport();
				}
			}
		}
		#endregion

		#endregion

	}

	//##########################################################
	internal class ConditionalBranch : Branch
	{
		#region Data members 

		/// <summary>
		/// Values a Select compares its selection text against; Route does not use them and tests
		/// Condition instead.
		/// </summary>
		public List<string> MatchingValues { get; set; } = new List<string>();

		#endregion

		#region Constructors etc
		internal ConditionalBranch(CompositeElement ceParent) : base(ceParent) { }
		#endregion

		#region Properties to expose elements within  
		public ValueElement Condition { get; set; }
		#endregion

	}
	//##1############################################################
	internal class Repeater : CompositeElement
	{
		/// <summary>
		/// When set, each item gets sequence 0 instead of its position, so it adds nothing to
		/// MULTILEVEL_SEQUENCE.
		/// </summary>
		public bool With { get; set; } = false;

		public ValueElement Collection { get; set; }
		public Branch InnerBranch { get; set; }

		/// <summary>
		/// Optional range applied to the resolved items before rendering.
		/// </summary>
		public CollectionRange Range { get; set; }

		public override void Render(StringBuilder sb, RenderingContext ctx)
		{
			if (Collection == null || InnerBranch == null)
				return;

			IEnumerable<RangeItem<Object>> collection = Collection.ResolveCollection(ctx);
			if (collection == null)
				return;


			if(Range != null)
			{
				// The range runs over the already indexed items and Select unwraps them, so
				// OriginalIndex still counts positions from before the range was applied.
				collection = Range.ExecuteEx(collection).Select(rritem => rritem.Item);
			}

			// The count after the range becomes TotalElementsInCollection for every item; for
			// example, 5 items limited to 2 give TOTALSIBLINGS 2.
			int count = collection.Count();
			foreach (RangeItem<Object> obj in collection)
			{
				// Each item renders in a child context of ctx, so Level, ParentObj and
				// MULTILEVEL_SEQUENCE see the enclosing item. The sequence is one-based, so
				// OriginalIndex 0 gives 1.
				InnerBranch.Render(sb, new RenderingContext(ctx, InnerBranch, obj.Item, With ? 0 : (obj.OriginalIndex + 1)){ TotalElementsInCollection = count} );
			}
		}

		public override void CollectUsageReport()
		{
			if (Collection == null || InnerBranch == null)
				return;

			string ctxString = Collection.ReportingDefinition;
			RefUsage.Increment(m_StructuralParent.Usage.Repeaters, ctxString);

			Collection.CollectUsageReport();

			// The inner branch gets its own usage entry before recursing, so its references are
			// counted under its own structural path rather than the repeater's.
			InnerBranch.m_StructuralParent.BeginUsage();
			InnerBranch.CollectUsageReport();
		}
	};
	//##########################################################
	internal class If : CompositeElement
	{
		#region Properties to expose elements within  

		public ValueElement Condition { get; set; }
		public Branch ThenBranch { get; set; }
		public Branch ElseBranch { get; set; }

		#endregion


		public override void Render(StringBuilder sb, RenderingContext ctx)
		{
			if (Condition == null)
				return;

			// A null condition value renders neither branch. Otherwise the value is converted
			// through AssistedObjectValue and then cast to bool.
			object val = Condition.ResolveValue(ctx);
			if (val == null)
				return;

			if ((bool)val.AssistedObjectValue())
			{
				if (ThenBranch != null)
					ThenBranch.Render(sb, ctx);
			}
			else if (ElseBranch != null)
				ElseBranch.Render(sb, ctx);
			
			
		}

		public override void CollectUsageReport()
		{
			if (Condition == null)
				return;

			string ctxString = Condition.ReportingDefinition;
			RefUsage.Increment(m_StructuralParent.Usage.IfBlocks, ctxString);

			Condition.CollectUsageReport();
			
			if(ThenBranch!= null)
				ThenBranch.CollectUsageReport();
			
			if(ElseBranch!=null)
				ElseBranch.CollectUsageReport();
		}
	};

	//##########################################################
	internal class Route : CompositeElement
	{
		#region Properties to expose elements within  

		public List<ConditionalBranch> ConditionalBranches { get; set; }
		public Branch ElseBranch { get; set; }

		#endregion	  

		/// <summary>
		/// Conditions are tested in list order, and only the first true one renders. Branches with
		/// a null condition or a null value are skipped, and ElseBranch renders only if none
		/// matched.
		/// </summary>
		public override void Render(StringBuilder sb, RenderingContext ctx)
		{

			if (ConditionalBranches.IsNotEmpty())
			{
				foreach (ConditionalBranch cBranch in ConditionalBranches)
				{
					if(cBranch.Condition != null)
					{
						object val = cBranch.Condition.ResolveValue(ctx);
						if (val != null)
						{
							if ((bool)val.AssistedObjectValue())
							{
								cBranch.Render(sb, ctx);
								return;
							}
						}
					}
				}
			}

			if (ElseBranch != null)
				ElseBranch.Render(sb, ctx);
		}

		public override void CollectUsageReport()
		{
			// The route is counted once under an empty key, and each when-branch is counted by its
			// condition's reporting definition.
			RefUsage.Increment(m_StructuralParent.Usage.RouteBlocks, "");

			if (ConditionalBranches.IsNotEmpty())
			{
				foreach (ConditionalBranch cBranch in ConditionalBranches)
				{
					string ctxString = cBranch.Condition.ReportingDefinition;
					RefUsage.Increment(m_StructuralParent.Usage.WhenBlocks, ctxString);

					cBranch.Condition.CollectUsageReport(); //This is the custom part for this previously declared construct 
					cBranch.CollectUsageReport();
				}
			}

			if (ElseBranch != null)
				ElseBranch.CollectUsageReport();
		}

	};

	//##########################################################
	internal class Select : CompositeElement
	{
		#region Properties to expose elements within  

		public ValueElement SelectionValue { get; set; }
		public List<ConditionalBranch> Cases { get; set; }
		public Branch DefaultBranch { get; set; }


		#endregion	  

	
		/// <summary>
		/// A missing selection value renders nothing, not even DefaultBranch. Otherwise its text is
		/// checked against each case's MatchingValues in order, and the first matching case
		/// renders.
		/// </summary>
		public override void Render(StringBuilder sb, RenderingContext ctx)
		{

			if (SelectionValue == null)
				return;

			object val = SelectionValue.ResolveValue(ctx);
			if (val == null)
				return;

			// The value is converted and cast to string, so cases match on text.
			string testVal = (string)val.AssistedObjectValue();

			if (Cases.IsNotEmpty())
			{
				foreach (ConditionalBranch cBranch in Cases)
				{
					if (testVal.In(cBranch.MatchingValues))
					{
						cBranch.Render(sb, ctx);
						return;
					}
				}
			}

			if (DefaultBranch != null)
				DefaultBranch.Render(sb, ctx);

		}

		/// <summary>
		/// Cases are not counted one by one; only the selection value and the contents of the
		/// branches are reported.
		/// </summary>
		public override void CollectUsageReport()
		{
			if (SelectionValue == null)
				return;

			string ctxString = SelectionValue.ReportingDefinition;
			RefUsage.Increment(m_StructuralParent.Usage.SelectBlocks, ctxString);

			SelectionValue.CollectUsageReport();
			
			if (Cases.IsNotEmpty())
			{
				foreach (ConditionalBranch cBranch in Cases)
				{
					cBranch.CollectUsageReport();
				}
			}

			if (DefaultBranch != null)
				DefaultBranch.CollectUsageReport();

		}
	};
}
