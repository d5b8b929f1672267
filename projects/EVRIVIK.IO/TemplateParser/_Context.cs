/*
 * Holds the two context chains the template engine walks. The rendering chain carries the current
 * bound object, its sequence number and session-wide values down through nested repeaters. The
 * structural chain names each nesting level so usage reports can key data by dotted path. Both
 * derive from Context, whose ParentContext link and Level count let every node find its root.
 */
using System;
using System.Threading;

using EVRIVIK.Common;

using EVRIVIK.Containers;
using static EVRIVIK.Containers.DynamicBinding;

using EVRIVIK.Reflection;

using Object = EVRIVIK.Containers.DynamicBinding.Object;

namespace EVRIVIK.IO.TemplateParser
{
	//##########################################################
	internal class Context
	{
		#region Data members 

		public Context ParentContext;
		/// <summary>
		/// Root contexts stay at 1, and each child constructor sets its level to the parent's plus
		/// one.
		/// </summary>
		public int Level = 1;

		#endregion


		#region Constructors etc

		protected Context() // root
		{

		}
		protected Context(Context parent)
		{
			ParentContext = parent;
			Level = parent.Level + 1;
		}

		#endregion


		#region Public Properties

		/// <summary>
		/// Follows ParentContext until it reaches a context with no parent and returns that one; on
		/// a root it returns itself.
		/// </summary>
		public Context RootContext
		{
			get
			{
				Context parent = this;
				Context root = this;
				while (parent != null)
				{
					root = parent;
					parent = parent.ParentContext;
				}
				return root;
			}
		}

		#endregion
	}
	//##########################################################
	internal class RenderingContext : Context
	{
		#region Constructors etc

		/// <summary>
		/// Starts a new rendering chain; the session ID, thread ID and timestamp come from the
		/// field initialisers at construction time.
		/// </summary>
		public RenderingContext(Element startElement, Object obj, int sequence)
		{
			Hierarchy = startElement.m_StructuralParent;  
			Obj = obj;
			ObjectSequence = sequence;
			Template = startElement.m_Implementation.Template;
		}

		public RenderingContext(RenderingContext parent, Element startElement, Object obj, int sequence)
			: base(parent)
		{
			Hierarchy = startElement.m_StructuralParent;
			Obj = obj;
			ObjectSequence = sequence;
			Template = startElement.m_Implementation.Template;

			// Session-wide values are copied from the parent, so every context in one rendering
			// chain shares the same session ID, states, thread ID and timestamp.
			RenderingSession = parent.RenderingSession;
			TemplateState = parent.TemplateState;
			RenderingState = parent.RenderingState;
			ThreadID = parent.ThreadID;
			RenderingSessionTS = parent.RenderingSessionTS;
		}
		#endregion


		#region Public Data Members

		public Object Obj;

		public int ObjectSequence;

		public StructuralContext Hierarchy;

		public Guid RenderingSession = Guid.NewGuid();
		public int ThreadID = Thread.CurrentThread.ManagedThreadId;
		public object TemplateState;
		public object RenderingState;
		public ITemplate Template;

		public int TotalElementsInCollection = 1;

		public DateTime RenderingSessionTS = DateTime.Now;

		#endregion


		#region Public Properties

		/// <summary>
		/// Null for a root context; otherwise the parent is cast to RenderingContext, and that cast
		/// throws if the parent is another Context type.
		/// </summary>
		public Object ParentObj
		{
			get
			{
				if (ParentContext != null)
					return ((RenderingContext)ParentContext).Obj;
				return null;
			}
		}

		public Object RootObj
		{
			get
			{
				return ((RenderingContext)RootContext).Obj;
			}
		}


		public string ObjPath
		{
			get
			{
				return Hierarchy.FullPath;
			}
		}

		TemplateContext m_TC;
		/// <summary>
		/// Built once on first read and cached in m_TC, so a change to this context's fields, such
		/// as TotalElementsInCollection, shows only if it happens before the first access.
		/// </summary>
		public TemplateContext PublicContext
		{
			get
			{
				if (m_TC == null)
				{
					m_TC = new TemplateContext
					{
						Template = Template,
						TemplateState = TemplateState,
						RenderingState = RenderingState,
						ThreadID = ThreadID,
						RenderingSession = RenderingSession,
						Obj = Obj,
						ObjSequence = ObjectSequence,
						TotalObjects = TotalElementsInCollection,
						ObjPath = ObjPath,
						ObjRoot = RootObj,
						RenderingSessionTS = RenderingSessionTS
					};
				}
				return m_TC;
			}
		}
		#endregion

	}


	//##########################################################
	internal class StructuralContext :Context
	{
	  #region Data members 
		public UsageReport Report;
		public RefUsage Usage;

		public string CurrentNode = "this";
     
    #endregion

		#region Constructors etc

		public StructuralContext()
		{

		}
		public StructuralContext(StructuralContext parent, string currentNode)
			: base(parent)
		{
			CurrentNode = currentNode;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Walks from this node up to the root and puts each parent's CurrentNode in front with a
		/// dot, so a root "this" with child "Orders" and grandchild "Lines" gives
		/// "this.Orders.Lines".
		/// </summary>
		public string FullPath
		{
			get
			{
				string fullPath = "";
				StructuralContext ctx = this;
				do
				{
					if (fullPath.IsNotEmpty())
						fullPath = "." + fullPath;
					fullPath = ctx.CurrentNode + fullPath;
					ctx = (StructuralContext)ctx.ParentContext;

				} while (ctx!= null);

				return fullPath;
			}

		}
		#endregion
    

		/// <summary>
		/// Needs the root context to have a Report. Registers a fresh RefUsage for this node under
		/// its FullPath, replacing any earlier entry for the same path.
		/// </summary>
		public void BeginUsage()
		{
			StructuralContext root = RootContext as StructuralContext;
			Usage = new RefUsage();
			root.Report.UsagesByContext[FullPath] = Usage;
		}
		
	}
}
