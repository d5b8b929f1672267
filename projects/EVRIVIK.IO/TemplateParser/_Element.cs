/*
 * Defines the element tree a parsed template becomes and the two passes run over it. Render
 * appends output to a StringBuilder using a RenderingContext, and CollectUsageReport records which
 * references each structural context uses. Composite elements pass their implementation and
 * structural context down to children when the children are added. Named branches live on the root
 * element, so reference elements find them by walking up the m_Parent chain.
 */
using System;
using System.Collections.Generic;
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
	internal abstract class Element : IElement
	{
		#region Protected Data members 
		/// <summary>
		/// Shared template implementation, copied from parent to child by AddElement; it supplies
		/// binding, post-processing and the ShowExceptions setting.
		/// </summary>
		internal ITemplateImplementation m_Implementation = null;

		/// <summary>
		/// Structural context the element reports usage into; it is also set from the parent when
		/// the element is added.
		/// </summary>
		internal StructuralContext m_StructuralParent;
		internal Element m_Parent;

		#endregion

		#region Constructors etc

		protected Element()
		{
		}



		#endregion

		#region Public Methods

		public abstract void Render(StringBuilder sb, RenderingContext ctx);
		#endregion

		public abstract void CollectUsageReport();

		/// <summary>
		/// Walks m_Parent to the topmost element and yields null when that element is not a
		/// RootElement.
		/// </summary>
		internal RootElement RootElement
		{
			get
			{
				Element parent = this;
				Element root = this;
				while (parent != null)
				{
					root = parent;
					parent = parent.m_Parent;
				}
				return root as RootElement;
			}
		}


	}
	//##########################################################
	internal abstract class CompositeElement : Element
	{

		/// <summary>
		/// Copies this element's implementation and structural context into the child, so both must
		/// be set on the parent before children are added. A later change on the parent does not
		/// reach children that were already added.
		/// </summary>
		public virtual void AddElement(Element elt)
		{
			if (elt == null)
				return;
			elt.m_Parent = this;
			elt.m_StructuralParent = m_StructuralParent;
			elt.m_Implementation = m_Implementation;
		}
	}


	//##########################################################
	internal class Branch : CompositeElement
	{
		#region Data members 

		private List<Element> m_Elements = new List<Element>();

		#endregion


		#region Constructors etc

		/// <summary>
		/// Because the branch adds itself from the constructor, it inherits the parent's context
		/// before any of its own children are attached.
		/// </summary>
		internal Branch(CompositeElement ceParent)
		{
			if (ceParent!= null)
				ceParent.AddElement(this);
		}

		#endregion

		public override void AddElement(Element elt)
		{
			base.AddElement(elt);
			m_Elements.Add(elt);
		}

		#region Public Methods

		public override void Render(StringBuilder sb, RenderingContext ctx)
		{
			foreach (Element elt in m_Elements)
			{

				// Each child renders inside its own try block, so a failing element is skipped and
				// the remaining siblings still render; its message is shown in brackets only when
				// ShowExceptions is set.
				try
				{
					elt.Render(sb, ctx);
				}
				catch (Exception x)
				{
					if (m_Implementation.ShowExceptions)
						sb.Append("[").Append(x.Message).Append("]");
				}
			}
		}
		#endregion

		public override void CollectUsageReport()
		{
			foreach (Element elt in m_Elements)
			{
				elt.CollectUsageReport();
			}
		}
	}
	//##########################################################
	internal class RootElement : Branch
	{
		#region Data members 

		/// <summary>
		/// Named branches are kept apart from m_Elements, so they render only where a
		/// NamedBranchRef points to them.
		/// </summary>
		private Dictionary<string, Branch> m_NamedBranches = new Dictionary<string, Branch>();

		#endregion

		internal RootElement(ITemplateImplementation implementation)
			: base(null)
		{
			m_Implementation = implementation;
		}

		/// <summary>
		/// Reusing a name replaces the earlier branch. The branch takes this root's implementation
		/// and structural context directly.
		/// </summary>
		public void AddNamedBranch(string name, Branch branch)
		{
			m_NamedBranches[name] = branch;
			branch.m_Parent = this;
			branch.m_StructuralParent = m_StructuralParent;
			branch.m_Implementation = m_Implementation;
		}

		/// <summary>
		/// Returns null when no branch of that name is registered.
		/// </summary>
		public Branch GetBranch(string name)
		{
			Branch branch = null;

			m_NamedBranches.TryGetValue(name, out branch);

			return branch;

		}

		/// <summary>
		/// Reports the main body first, then each named branch.
		/// </summary>
		public override void CollectUsageReport()
		{
			base.CollectUsageReport();

			foreach (Branch branch in m_NamedBranches.Values)
			{
				branch.CollectUsageReport();
			}
		}
	}

	//##########################################################
	internal class NonContainer : CompositeElement
	{
		public override void CollectUsageReport()
		{
			
		}

		public override void Render(StringBuilder sb, RenderingContext ctx)
		{
			
		}
	}




	//########################
	//########################
	internal class SimpleText : Element
	{
		#region Data members 

		private string m_Text = "";
		
		#endregion

		#region Constructors etc

		public SimpleText(string text)
		{
			m_Text = text;
		}

		#endregion

		#region Public Methods

		public override void Render(StringBuilder sb, RenderingContext ctx)
		{
			sb.Append(m_Text);
		}

		/// <summary>
		/// Removes one line break from each requested edge: a leading "\r", "\n" or "\r\n" and a
		/// trailing "\n", "\r" or "\r\n". For "\r\n" with both flags set, first becomes 2 and last
		/// becomes -1, so an empty string is returned.
		/// </summary>
		public static string StripNewLineCharsFromEdges(string input, bool before, bool after)
		{
			if (input.IsNullOrEmpty())
				return input;
			
			if ( ! before && ! after)
				return input;

			char[] chars = input.ToCharArray();

			int first = 0;
			int last = input.Length - 1;
			if (before)
			{
				if (chars[first] == '\r')
					first++;
				if ((first < chars.Length) && chars[first] == '\n')
					first++;
			}


			if (after)
			{
				if((last >= 0) && chars[last] == '\n')
					last--;
				if((last >= 0) && chars[last] == '\r')
					last--;
			}

			if(first > last)
				return "";

			return input.Mid(first, last);
		}
		#endregion

		public override void CollectUsageReport()
		{
			
		}
	}
	//##########################################################
	internal class NamedBranchRef : Element
	{
		#region Data members 

		private string m_Name;

		#endregion

		#region Constructors etc

		public NamedBranchRef(string name)
		{
			m_Name = name;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Looks up the named branch on the root at render time and renders it with the caller's
		/// context, so it sees the same bound object. An unknown name throws, and a containing
		/// Branch's Render catches that.
		/// </summary>
		public override void Render(StringBuilder sb, RenderingContext ctx)
		{
			RootElement root = RootElement;
			Branch branch = root.GetBranch(m_Name);

			if (branch == null)
				throw new InvalidOperationException("Refrence to undefiend named branch");

			branch.Render(sb, ctx);
		}
		#endregion
		public override void CollectUsageReport()
		{
			// Requires BeginUsage to have set Usage on the structural context; counts the
			// reference under the branch name.
			RefUsage.Increment(m_StructuralParent.Usage.NamedBranchRefs, m_Name);
		}

	}

	/// <summary>
	/// Base for elements that produce a single value: subclasses supply ResolveValue, and Render
	/// formats the result or falls back to the default text.
	/// </summary>
	internal abstract class ValueElement : Element
	{
		#region Private/Protectedc data members 

		protected string m_Definition;
		protected bool m_IsNested;
		protected string m_FormatString = "";
		protected string m_DefaultValue = "";

		#endregion


		#region Constructors etc
		
		protected ValueElement(string definition, string format, string defaultValue, bool nested)
		{
			m_Definition = definition;
			m_FormatString = format;
			m_DefaultValue = defaultValue;
			m_IsNested = nested;
		}

		#endregion

		#region Abstracts
		public abstract object ResolveValue(RenderingContext ctx);
		#endregion


		#region Virtual Properties

		public virtual string Keyword
		{
			get
			{
				return "";
			}
		}

		protected virtual bool ConvertWhileFormatting
		{
			get
			{
				return false;
			}
		}

		#endregion

		#region Public Methods

		public override void Render(StringBuilder sb, RenderingContext ctx)
		{

			string txt = "";

			ValueAssistant val = ObjectValue.Get(ResolveValue(ctx));

			// Blank values render m_DefaultValue. All other values are formatted with
			// m_FormatString, and are converted first when the subclass asks for it.
			if (val.IsNotBlank)
				txt = val.ToString(m_FormatString, ConvertWhileFormatting);
			else
				txt = m_DefaultValue;

			sb.Append(txt);
		}

		#region Reporting related - public properties

		/// <summary>
		/// Keyword joined to the definition; for example, a system variable named HOME reports as
		/// "system.HOME".
		/// </summary>
		public virtual string ReportingDefinition
		{
			get
			{
				return Keyword + "." + m_Definition;
			}
		}

		public virtual string FullPath
		{
			get
			{
				return ReportingDefinition;
			}
		}

		#endregion

		/// <summary>
		/// Wraps the resolved value as a collection and runs a default CollectionRange over its
		/// items to get indexed entries.
		/// </summary>
		public virtual IEnumerable<RangeItem<Object>> ResolveCollection(RenderingContext ctx)
		{
			Collection col = new Collection(ResolveValue(ctx));
			CollectionRange rng = new CollectionRange();
			return rng.ExecuteEx<Object>(col.Items);
		}

		/// <summary>
		/// Counts the element both in its own structural context's usage and in the report held by
		/// the structural root.
		/// </summary>
		public override void CollectUsageReport()
		{
			RefUsage.Increment(m_StructuralParent.Usage.ValueElmts, ReportingDefinition);
			RefUsage.Increment((m_StructuralParent.RootContext as StructuralContext).Report.ValueElmts, FullPath);
		}
	}
	#endregion
}
