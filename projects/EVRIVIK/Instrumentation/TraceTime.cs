/*
 * Measures elapsed wall-clock time between named points recorded in call order and writes a timing
 * report to a logging channel. Each point is stamped with DateTime.Now ticks both before and after
 * it is stored, so the cost of recording can be removed from later points. At report time,
 * consecutive points are paired into legs, and legs with the same description are merged into one
 * set of statistics. If any point is marked as a branch Begin or End, the points are also nested
 * into a tree of branches. The report is rendered as text, or as XML that can be turned into HTML
 * by an embedded XSLT. Dispose ends and reports an instance that has not been ended or reported
 * yet.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Collections;
using System.Xml;
using System.Xml.Xsl;

using EVRIVIK.Logging.Output;
using EVRIVIK.Logging;
using EVRIVIK.Common;

namespace EVRIVIK.Instrumentation
{
	public class TraceTime : IDisposable
	{
		#region Data

		/// <summary>
		/// When true, each constructor walks the stack to find its caller's method, which is used
		/// in the report title.
		/// </summary>
		public static bool TraceMethodName = true;
		public static string TraceCategory = typeof(TraceTime).Name;
		/// <summary>
		/// Read by each new instance's field initializer, so a change only affects instances
		/// created afterwards.
		/// </summary>
		public static LoggingLevel TraceLoggingLevel = LoggingLevel.Undefined;

		public enum PointType
		{
			Undefined,
			Begin,
			End

		}
		/// <summary>
		/// One recorded point. TickB and TickE are the raw ticks taken just before and just after
		/// the point was stored. Tick is the time relative to the first point once PrepareReport
		/// has adjusted it.
		/// </summary>
		private class TE
		{
			public string Point;
			public long TickE;
			public long TickB;
			public long Tick;
			public PointType Type;

			public TE(long t)
			{
				TickB= t;
			}
			/// <summary>
			/// Gives this point's time relative to the running base that PrepareReport passes in,
			/// with the recording overhead of earlier points already subtracted.
			/// </summary>
			public void AdjustBy(long ticks)
			{
				Tick = TickB - ticks;
			}
			public long Overhead
			{
				get	{	return TickE - TickB; }
			}

			public override string ToString()
				{	return Description;	}			

			/// <summary>
			/// A point of type Begin named "Load" reads "Entering Load", an End reads "Leaving
			/// Load", and an Undefined point reads just "Load".
			/// </summary>
			public string Description
			{
				get
				{
					string strPoint = Point;

					if (Type != PointType.Undefined)
					{
						string strPrefix = Type == PointType.Begin ? "Entering " : "Leaving ";
						strPoint = strPrefix + strPoint;
					}

					return strPoint;
				}
			}
		}
		/// <summary>
		/// Statistics for one leg, or for several legs merged into one. All time values are raw
		/// ticks.
		/// </summary>
		private class SE
		{
			public long Total;
			public long Times;
			public long Min;
			public long Max;

			public double Percentage;

			/// <summary>
			/// A placeholder with zero totals and Times of -1. The report prints it when a leg has
			/// no statistics yet.
			/// </summary>
			public SE()
			{
				Times = -1;
			}
			public SE(TE te1, TE te2)
			{
				Total = te2.Tick - te1.Tick;

				Times = 1;
				Min = Max = Total;
			}
			/// <summary>
			/// Counts one more occurrence for each merged entry, whatever that entry's own Times
			/// is, and widens Min and Max to cover it.
			/// </summary>
			public void Add(SE se)
			{
				Total += se.Total;
				Times ++;
				if (Max < se.Max)
					Max = se.Max;
				if (Min > se.Min)
					Min = se.Min;
			}

			public void Add(TE te1, TE te2)
				{	Add(new SE(te1, te2));	}

			public long Average
				{	get {	return Times == 0 ? 0 : Total / Times;	}	}
		}
		/// <summary>
		/// A span between two points. A leg built from a single Begin point stays open, with no
		/// statistics, until Finish supplies its closing point.
		/// </summary>
		private class Leg
		{
			TE m_te1, m_te2;
			SE m_se;

			public Leg(TE te1, TE te2)
			{
				m_te1 = te1;
				m_te2 = te2;

				m_se = new SE(m_te1, m_te2);
			}
			public Leg(TE te)
				{	m_te1= te;	}        
			public void Finish(TE te)
			{
				m_te2 = te;

				m_se = new SE(m_te1, m_te2);
			}
			public void Add(TE te1, TE te2)
				{	Add(new SE(te1, te2));	}

			/// <summary>
			/// Merged statistics are ignored while the leg is still open, because an open leg has
			/// no SE to add to.
			/// </summary>
			public void Add(SE se)
			{
				if (m_te2 == null)
					return;
				m_se.Add(se);
			}

			public SE SE
				{	get {	return m_se;	}	}
			/// <summary>
			/// An open typed leg is named after its Begin point. A closed Begin/End pair with the
			/// same name is named after that name, for example "Load". Any other pair falls back to
			/// the two-point description "Entering Load - Leaving Save".
			/// </summary>
			public string Name
			{
				get 
				{
					if (IsOpen)
					{
						if (m_te1.Type != PointType.Undefined)
							return m_te1.Point;
						else
							return "";
					}
					else if (m_te1.Point == m_te2.Point && m_te1.Type == PointType.Begin && m_te2.Type == PointType.End)
						return m_te1.Point;
					else
						return Description;
				}
			}

			public string Description
			{
				get 
				{
					if (IsOpen)
						return Name;
					else
						return m_te1.Description + " - " + m_te2.Description;
				}
			}
	
			public override string ToString()
				{	return Description;	}

			public bool IsOpen
				{	get {	return m_te2 == null;	}	}
			/// <summary>
			/// Legs compare equal by Name, and a leg also compares equal to a string that matches
			/// its Name.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj is Leg)
				{
					return Name == ((Leg) obj).Name;
				}
				else if (obj is string)
				{
					return Name == obj.ToString();
				}
				else
					return base.Equals (obj);
			}
		}
		/// <summary>
		/// One frame on the branch stack while the tree is being built. It holds the leg opened by
		/// a Begin point and the tree node that leg belongs under.
		/// </summary>
		private class PE
		{
			EVRIVIK.Containers.Tree.Node m_Node;
			Leg m_Leg, m_NodeLeg;

			/// <summary>
			/// When the parent already has a child with the same name, the new leg is not added to
			/// the tree. Its time is added to that existing node's leg when the branch finishes, so
			/// repeated branches share one node.
			/// </summary>
			public PE(EVRIVIK.Containers.Tree.Node parent, Leg legNew)
			{
				m_Leg = legNew;

				m_Node = parent.FindChild(legNew.Name);
				if (m_Node == null)
				{
					m_Node = parent.AddChild(legNew);
				}
				else
				{
					m_NodeLeg = (Leg) m_Node.Data;
				}
			}
			/// <summary>
			/// Returns false, and leaves the leg open, when the End point's name differs from the
			/// open branch's name.
			/// </summary>
			public bool Finish(TE pt)
			{
				if (m_Leg.Name != pt.Point)
					return false;

				m_Leg.Finish(pt);

				if (m_NodeLeg != null)
					m_NodeLeg.Add(m_Leg.SE);

				return true;
			}

			public EVRIVIK.Containers.Tree.Node Node 
				{	get {	return m_Node;	}	}
			public Leg Leg
				{	get {	return m_Leg;	}	}
		}
		/// <summary>
		/// A disposable scope that records a Begin point for the branch on construction and the
		/// matching End point on the first Dispose. Later Dispose calls do nothing because the
		/// owner reference is cleared.
		/// </summary>
		public class Branch : IDisposable
		{
			TraceTime m_tt;
			string m_Branch;

			internal Branch(TraceTime tt, string strBranch)
			{
				m_tt = tt;
				m_Branch = strBranch;

				m_tt.BeginBranch(m_Branch);
			}
			public void Dispose()
			{
				if (m_tt != null)
				{
					m_tt.EndBranch(m_Branch);
					m_tt = null;
				}
			}
		}
		#endregion

		#region Construction
		/// <summary>
		/// NoInlining keeps each constructor as its own stack frame, so the frame counts passed to
		/// TraverseCaller stay exact.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public TraceTime() : this(1)
		{
		}
		/// <summary>
		/// Field initializers run before any constructor body, so these defaults apply unless
		/// SetChannel replaces them.
		/// </summary>
		LoggingChannel m_TraceChannel = LoggingChannel.Globals.Trace;
		LoggingLevel  m_TraceLevel = TraceLoggingLevel;
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public TraceTime(int additionalStackFrames)
		{
			InitGlobalChannel();

			// Frame 0 is TraverseCaller and frame 1 is this constructor. The extra frames passed
			// in skip any chaining constructors, so the frame reached is the caller's.
			TraverseCaller(additionalStackFrames);

			Begin();
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public TraceTime(LoggingChannel channel) : this(channel, 1)
			{}
		/// <summary>
		/// This overload and the one taking a level do not call Begin, so no "__BEGIN__" point is
		/// recorded until Begin is called.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public TraceTime(LoggingChannel channel, int additionalStackFrames)
		{
			InitGlobalChannel();

			SetChannel(channel);

			TraverseCaller(additionalStackFrames);
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public TraceTime(LoggingChannel channel, LoggingLevel level) : this(channel, level, 1)
			{}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public TraceTime(LoggingChannel channel, LoggingLevel level, int additionalStackFrames)
		{
			InitGlobalChannel();

			SetChannel(channel, level);

			TraverseCaller(additionalStackFrames);
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public TraceTime(LoggingChannel channel, string strHeader) : this(channel, strHeader, 1)
			{}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public TraceTime(LoggingChannel channel, string strHeader, int additionalStackFrames)
		{
			InitGlobalChannel();

			SetChannel(channel);

			TraverseCaller(additionalStackFrames);

			m_strHeader = strHeader;
			Begin();
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public TraceTime(LoggingChannel channel, LoggingLevel level, string strHeader) : this(channel, level, strHeader, 1)
			{}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public TraceTime(LoggingChannel channel, LoggingLevel level, string strHeader, int additionalStackFrames)
		{
			InitGlobalChannel();

			SetChannel(channel, level);

			TraverseCaller(additionalStackFrames);

			m_strHeader = strHeader;
			Begin();
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public TraceTime(string strHeader) : this(strHeader, 1) 
			{}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public TraceTime(string strHeader, int additionalStackFrames) 
		{
			InitGlobalChannel();

			TraverseCaller(additionalStackFrames);

			m_strHeader = strHeader;
			Begin();
		}
		private void InitGlobalChannel()
		{
			// Each instance registers one usage of the global channels here. Dispose releases it
			// with RemoveUsage.
			Singleton<LoggingChannel.Globals>.Instance.AddUsage();
		}
		private void SetChannel(LoggingChannel channel)
			{	SetChannel(channel, LoggingLevel.Undefined);	}
		/// <summary>
		/// A null channel keeps the defaults. A non-null channel switches this instance's own copy
		/// of the options to HTML; the shared DefaultReportOptions are left unchanged.
		/// </summary>
		private void SetChannel(LoggingChannel channel, LoggingLevel level)
		{
			if (channel != null)
			{
				m_TraceChannel = channel;
				m_TraceLevel = level;

				TraceOptions.OuputType = ReportOptions.Output.HTML;
			}
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void TraverseCaller(int additionalStackFrames)
		{
			if (TraceMethodName)
			{
				StackTrace st = new StackTrace(true);
				// Example: new TraceTime() chains to TraceTime(1). From inside TraverseCaller the
				// frames are TraverseCaller (0), TraceTime(int) (1) and TraceTime() (2), so
				// GetFrame(2 + 1) reaches the method that wrote new TraceTime().
				StackFrame sf = st.GetFrame(2 + additionalStackFrames);
				MethodBase mb = sf.GetMethod();

				m_strMethodName= mb.Signature();
			}
		}

		#endregion

		#region Data
		string m_strHeader="";
		string m_strMethodName = "";

		bool m_Paused = false;
		bool m_Ended = false;
		bool m_Reported = false;

		ArrayList m_pts = new ArrayList();

		ReportOptions m_TraceOptions = null;
		/// <summary>
		/// The first read clones DefaultReportOptions, so later changes made through this property
		/// affect only this instance.
		/// </summary>
		public ReportOptions TraceOptions
		{
			get
			{
				if (m_TraceOptions == null)
				{
					m_TraceOptions = (ReportOptions) DefaultReportOptions.Clone();
				}
				return m_TraceOptions;
			}
			set	{	m_TraceOptions = value;	}
		}

		/// <summary>
		/// Reads the options without creating a copy: the shared defaults until this instance has
		/// its own.
		/// </summary>
		internal ReportOptions _TraceOptions
			{	get {	return m_TraceOptions == null ? DefaultReportOptions : m_TraceOptions;	}	}
		#endregion

		#region Implementation
		public void Begin(string strHeader)
		{
			m_strHeader = strHeader;
			Begin();
		}
		/// <summary>
		/// Restarts the timing by clearing all earlier points. It does not reset the ended flag, so
		/// after End, later Point calls stay ignored even after a new Begin.
		/// </summary>
		public void Begin()
		{
			m_pts.Clear();
			AddTick("__BEGIN__", PointType.Undefined);
		}
		public void End()
			{	End(false);	}
		/// <summary>
		/// The end marker is added even when the instance is paused or already ended.
		/// </summary>
		public void End(bool bReport)
		{
			AddTick("__END__", PointType.Undefined);
			m_Ended = true;

			if (bReport) 
				Report();
		}
		public void Pause()
			{	m_Paused = true;	}
		public void Resume()
			{	m_Paused = false;	}
		public void Point(string strPoint)
			{	Point(strPoint, PointType.Undefined);	}
		/// <summary>
		/// Clearing the reported flag makes Dispose report again, so points added after an explicit
		/// Report are not lost.
		/// </summary>
		public void Point(string strPoint, PointType type)
		{ 
			if (m_Paused || m_Ended)
				return;

			m_Reported = false;
			AddTick(strPoint, type);
		}
		public void BeginBranch(string strBranch)
			{	Point(strBranch, PointType.Begin);	}
		public void EndBranch(string strBranch)
			{	Point(strBranch, PointType.End);	}
		/// <summary>
		/// Appends the source's point objects themselves, keeping their raw ticks and order, after
		/// this instance's own points. With skipEnds set, the source's begin and end markers are
		/// left out. Because the objects are shared, adjusting them for one report also changes
		/// their Tick in the other instance.
		/// </summary>
		public void Merge(TraceTime ttSrc, bool skipEnds=true)
		{
			foreach(TE te in ttSrc.m_pts)
			{
				if (skipEnds)
				{
					if (te.Point == "__BEGIN__" || te.Point == "__END__")
					{
						continue;
					}
				}
				AddTick(te);
			}
		}
		public Branch SetupBranch(string strBranch)
		{
			return new Branch(this, strBranch);
		}
		/// <summary>
		/// Only this overload and Report() mark the instance as reported. Sending a report to
		/// another channel does not.
		/// </summary>
		public void Report(ReportOptions options)
		{
			DisplayReport(options);
			m_Reported = true;
		}
		public void Report()
		{
			Report(_TraceOptions);
		}
		public void Report(LoggingChannel channel, ReportOptions options)
		{
			// Swaps the channel for one report and then restores it, so later reports go to the
			// instance's own channel again.
			LoggingChannel tc = m_TraceChannel;

			m_TraceChannel = channel;
			DisplayReport(options);
			m_TraceChannel = tc;
		}
		/// <summary>
		/// Routes the report through a temporary channel whose primary output is an in-memory
		/// StringBufferWriter. After flushing, the buffered text is returned.
		/// </summary>
		public string GetReport(ReportOptions options)
		{
			using (StringBufferWriter sbw = new StringBufferWriter())
			{
				using (LoggingChannel lc = new LoggingChannel(false))
				{
					lc.InitPrimaryType(sbw);
					lc.Start();
					Report(lc, options);
					lc.Flush(true);
					return sbw.Buffer;
				}
			}
		}
		public void MarkAsReported()
			{	m_Reported = true;	}
		/// <summary>
		/// Ends and reports the timing if that has not happened yet, then drops the point list. The
		/// null list makes a second Dispose do nothing, and the global channel usage taken in the
		/// constructor is released exactly once.
		/// </summary>
		public void Dispose()
		{
			if (m_pts != null)
			{
				if (!m_Ended) End();
				if (!m_Reported) Report();

				m_pts.Clear();
				m_pts = null;

				Singleton<LoggingChannel.Globals>.Instance.RemoveUsage();
				GC.Collect();
			}
		}
		#endregion

		#region Support
		void AddTick(string strPoint, PointType type)
		{
			// The time is read once before storing the point and again after, so the difference
			// covers the cost of recording that point.
			long l = DateTime.Now.Ticks;
			TE te = new TE(l);
			te.Type = type;
			te.Point = strPoint;

			m_pts.Add(te);

			te.TickE = DateTime.Now.Ticks;
		}

		void AddTick(TE teSrc)
		{
			lock(m_pts)
			{
				m_pts.Add(teSrc);
			}
		}
		/// <summary>
		/// Turns the raw points into three things: a list of distinct legs with merged statistics,
		/// a branch tree when any typed point exists, and the total recording overhead. It also
		/// writes adjusted Tick values into the stored points.
		/// </summary>
		void PrepareReport(out ArrayList lstLegs, out EVRIVIK.Containers.Tree treeLegs, out long lTotalOverhead)
		{			
			lstLegs = new ArrayList();
			treeLegs = null;
			lTotalOverhead = 0;

			Hashtable ht = new Hashtable();
			bool bHasBranches = false;

			if (m_pts.Count > 0)
			{
				TE teA, teB= (TE)m_pts[0];

				// Example: point 0 has TickE 105. Point 1 has TickB 200 and TickE 203, so its Tick
				// is 95 and the base becomes 108. Point 2 with TickB 300 then gets Tick 192, with
				// point 1's recording cost taken out.
				long lCur = teB.TickE;
				teB.Tick = 0;

				for (int i = 1; i < m_pts.Count; i ++)
				{
					teA = (TE)m_pts[i];
					teA.AdjustBy(lCur);
					lCur += teA.Overhead;

					lTotalOverhead += teA.Overhead;

					Leg leg = new Leg(teB, teA);
					string sKey = leg.Description;
					SE se = leg.SE;

					// The first leg seen for each description is the one kept in the list, and its
					// SE object is the one stored in the table. Later legs with the same
					// description therefore add into that listed leg's statistics.
					if (ht.ContainsKey(sKey))
					{
						((SE)ht[sKey]).Add(se);
					}
					else
					{
						ht.Add(sKey, se);
						lstLegs.Add(leg);
					}

					if (teA.Type != PointType.Undefined)
						bHasBranches = true;

					teB = teA;
				}
			}

			if (bHasBranches)
			{
				#region Build tree out of branches

				// The begin marker is renamed and turned into a Begin point, and the end marker
				// into a matching End, so the whole run becomes the outer "Profiling" branch. This
				// changes the stored points, so the legs already listed and any later report show
				// the new names.
				TE teA = (TE) m_pts[0];

				if (teA.Point == "__BEGIN__")
				{
					teA.Point = "Profiling";
					teA.Type = PointType.Begin;

					teA = (TE) m_pts[m_pts.Count - 1];
					if (teA.Point == "__END__")
					{
						teA.Point = "Profiling";
						teA.Type = PointType.End;
					}
				}

				treeLegs = new EVRIVIK.Containers.Tree();
				treeLegs.SetRootNode();

				Stack stk = new Stack();
				PE peCur = null;
				foreach (TE te in m_pts)
				{
					if (te.Type == PointType.Undefined)
						continue;
					else if (te.Type == PointType.Begin)
					{
						// A Begin nests under the innermost open branch, or under the root when no
						// branch is open.
						EVRIVIK.Containers.Tree.Node nodeParent = peCur == null ? treeLegs.Root : peCur.Node;
						Leg leg = new Leg(te);
						PE pe = new PE(nodeParent, leg);
						stk.Push(pe);
						peCur = pe;
					}
					else
					{
						// An End point is expected to close the innermost open Begin of the same
						// name. On a mismatch the frame is popped anyway, which keeps the stack
						// depth in step with Begin/End counts. An End with no open Begin is
						// skipped.
						if (peCur == null)
							continue;
						if (!peCur.Finish(te))
						{
							string s = string.Format("Time point is unbalanced: balancing {0}, expected balance for {1}", te.Description, peCur.Leg.Description);
						}
						stk.Pop();
						if (stk.Count == 0)
							peCur = null;
						else
							peCur = (PE) stk.Peek();
					}
				}
				#endregion
			}

			// Each distinct leg's share is its merged total divided by the sum over all distinct
			// legs. When that sum is 0, every percentage stays 0.
			long lTotal = 0;
			foreach(Leg leg in lstLegs)
			{
				lTotal += leg.SE.Total;
			}

			if (lTotal > 0)
			{
				foreach(Leg leg in lstLegs)
				{
					leg.SE.Percentage = (leg.SE.Total * 100) / (double) (lTotal);
				}
			}

			if (treeLegs!= null)
			{
				PrepareSEPercentage(treeLegs.Root, lTotal);
			}
		}
		/// <summary>
		/// Children of the node are given percentages of parentTotal. A zero parentTotal is
		/// replaced by this node's own leg total first, and a node without a leg stops the walk.
		/// The recursion then uses each child's own total for that child's children.
		/// </summary>
		void PrepareSEPercentage(EVRIVIK.Containers.Tree.Node node, long parentTotal)
		{
			// find parental total
			if (parentTotal == 0)
			{
				Leg legParent = (Leg) node.Data;								
				if (legParent == null)
					return;

				if (legParent.SE != null)
				{
					parentTotal = legParent.SE.Total;
				}
			}
			EVRIVIK.Containers.Tree.Node[] nodeChildren = node.Children;

			// calculate individual legs
			foreach(EVRIVIK.Containers.Tree.Node nodeChild in nodeChildren)
			{
				Leg legChild = (Leg) nodeChild.Data;
				if (legChild == null)
				{
					continue;
				}
				if (legChild.SE == null)
				{
					continue;
				}
				legChild.SE.Percentage = (legChild.SE.Total * 100) / (double) (parentTotal);
			} 
			// recurse for children with known total
			foreach(EVRIVIK.Containers.Tree.Node nodeChild in nodeChildren)
			{
				PrepareSEPercentage(nodeChild, 0);	// let it find parents
			}
		}
		/// <summary>
		/// Returns int.MinValue when there are no points. The result is used to pad point
		/// descriptions into one column.
		/// </summary>
		int MaxPointWidth()
		{
			int iWidth = int.MinValue;

			foreach(TE te in m_pts)
			{
				int i = te.Description.Length;
				if (i > iWidth) iWidth = i;
			}

			return iWidth;
		}
		int MaxLegWidth (ArrayList lstLegs)
		{
			int iWidth = int.MinValue;

			foreach(Leg le in lstLegs)
			{
				int i = le.Description.Length;
				if (i > iWidth) iWidth = i;
			}

			return iWidth;
		}
		int MaxLegWidth(EVRIVIK.Containers.Tree treeLegs)
			{	return MaxLegWidth(treeLegs.Root, 0, int.MinValue);	}
		/// <summary>
		/// Widest branch name at any depth, counting the two-space indent per level that
		/// DisplayNode uses for that depth.
		/// </summary>
		int MaxLegWidth(EVRIVIK.Containers.Tree.Node nodeParent, int level, int currentMax)
		{
			int cMax = currentMax;
			int iWidth = MaxLegWidth(nodeParent);

			string strIndent = Indent(level);
			iWidth += strIndent.Length;

			if (iWidth > cMax) cMax = iWidth;

			foreach(EVRIVIK.Containers.Tree.Node nodeChild in nodeParent.Children)
			{
				int i = MaxLegWidth(nodeChild, level + 1, cMax);
				if (i > cMax) cMax = i;
			}

			return cMax;
		}
		int MaxLegWidth(EVRIVIK.Containers.Tree.Node nodeParent)
		{
			int iMax = int.MinValue;

			foreach(EVRIVIK.Containers.Tree.Node nodeChild in nodeParent.Children)
			{
				Leg leg = (Leg)nodeChild.Data;
				if (leg == null)
				{
					continue;
				}
				int iWidth = leg.Name.Length;
				if (iWidth > iMax) iMax = iWidth;
			}

			return iMax;
		}
		string Indent(int level)
		{
			string strIndent = "";

			string strPad = "  ";
			for (int i = 0 ; i < level; i ++)
			{
				strIndent += strPad;
			}

			return strIndent;
		}
		/// <summary>
		/// Pads each name by the full width minus its indent, so the ":" separators line up at
		/// every depth.
		/// </summary>
		void DisplayNode(EVRIVIK.Containers.Tree.Node node, string strTab, StringBuilder sb, int level, int maxWidth)
		{
			Leg leg = (Leg)node.Data;
			if (leg != null)
			{
				string strName = Indent(level);

				int iPad = maxWidth - strName.Length;
				sb.Append(strTab).Append("  ").Append(strName).Append(leg.Name.PadRight(iPad)).Append(" : ");
				FinishLine(sb, leg.SE);
			}
			foreach(EVRIVIK.Containers.Tree.Node nodeChild in node.Children)
			{
				DisplayNode(nodeChild, strTab, sb, level + 1, maxWidth);
			}
		}
		/// <summary>
		/// Raw ticks are divided by 10000 to get whole milliseconds. For example, 25,000,000 ticks
		/// over 4 times prints 2500 msec with an average of 625 msec.
		/// </summary>
		void FinishLine(StringBuilder sb, SE se)
		{
			if (se == null)
				se = new SE();
			sb.Append((se.Total / 10000).ToString().PadLeft(8)).Append(" msec ").Append(se.Times.ToString().PadLeft(4)).Append(" time(s) (")
				.Append((se.Average / 10000).ToString().PadLeft(8)).Append(" msec) ").Append(((double)se.Percentage).ToString("0.00").PadLeft(6)).Append(" %")
				.Append(Environment.NewLine);
		}
		/// <summary>
		/// Writes a Leg element with its name, whether it is open, its description as text, and a
		/// nested Stats element. Open legs get the placeholder statistics.
		/// </summary>
		XmlElement OutputToXml(XmlElement eltParent, Leg leg)
		{
			XmlElement el = eltParent.OwnerDocument.CreateElement("Leg");

			eltParent.AppendChild(el);

			el.SetAttribute("name", leg.Name);
			el.SetAttribute("open", leg.IsOpen ? "Y" : "N");
			el.InnerText = leg.Description;

			OutputToXml(el, leg.SE);
			return el;
		}
		XmlElement OutputToXml(XmlElement eltParent, SE se)
		{
			if (se == null)
				se = new SE();

			XmlElement el = eltParent.OwnerDocument.CreateElement("Stats");

			eltParent.AppendChild(el);

			el.SetAttribute("max", (se.Max / 10000).ToString());
			el.SetAttribute("min", (se.Min/ 10000).ToString());
			el.SetAttribute("avg", (se.Average/ 10000).ToString());
			el.SetAttribute("total", (se.Total/ 10000).ToString());
			el.SetAttribute("times", se.Times.ToString());
			el.SetAttribute("percent", se.Percentage.ToString("0.00"));

			return el;
		}
		XmlElement OutputToXml(XmlElement eltParent, TE te)
		{
			XmlElement el = eltParent.OwnerDocument.CreateElement("Time");

			eltParent.AppendChild(el);

			el.SetAttribute("tick", (te.Tick / 10000).ToString());
			el.InnerText = te.Description;

			return el;
		}
		void OutputToXmlPoints(XmlElement eltParent, ArrayList lstPoints)
		{
			foreach(TE te in lstPoints)
			{
				OutputToXml(eltParent, te);
			}
		}
		void OutputToXml(XmlElement eltParent, ArrayList lstLegs)
		{
			foreach(Leg leg in lstLegs)
			{
				OutputToXml(eltParent, leg);
			}
		}
		/// <summary>
		/// Nodes that carry a leg become nested Leg elements. Nodes without one pass their parent
		/// element through, so their children attach one level up.
		/// </summary>
		void OutputToXml(XmlElement eltParent, EVRIVIK.Containers.Tree.Node node)
		{
			// output the node
			if  (node.Data != null)
			{
				eltParent = OutputToXml(eltParent, (Leg)node.Data);
			}
			// do children
			foreach (EVRIVIK.Containers.Tree.Node child in node.Children)
			{
				OutputToXml(eltParent, child);
			}
		}
		void OutputToXml(XmlElement eltParent, EVRIVIK.Containers.Tree tree)
		{
			OutputToXml(eltParent, tree.Root);
		}
		/// <summary>
		/// Clone copies every field, so per-instance options never alias the shared defaults.
		/// </summary>
		public class ReportOptions : ICloneable
		{
			public object Clone()
			{
				ReportOptions ro = new ReportOptions();

				ro.OuputType = OuputType;
				ro.TraceLegs = TraceLegs;
				ro.TracePoints = TracePoints;
				ro.TraceTree = TraceTree;

				return ro;
			}
			public bool TracePoints = false;
			public bool TraceLegs = true;
			public bool TraceTree = true;

			public Output OuputType = Output.Text;

			public enum Output
			{
				None,
				Text,
				XML,
				HTML
			}
		}

		/// <summary>
		/// Incremented for each HTML report and passed to the stylesheet as XML_ID, giving each
		/// HTML fragment produced in the process its own number.
		/// </summary>
		static int s_XMLID = 0;
		static public ReportOptions DefaultReportOptions = new ReportOptions();
		void DisplayReport(ReportOptions options)
		{
			if (options.OuputType == ReportOptions.Output.None)
				return;

			ArrayList lstLegs = null;
			EVRIVIK.Containers.Tree treeLegs = null;
			long lOverhead;

			PrepareReport(out lstLegs, out treeLegs, out lOverhead);			

			// There are no legs with fewer than two points, so nothing is written in that case.
			if (lstLegs == null || lstLegs.Count == 0)
				return;

			// Example: method name "M" with header "load" gives the title "M:load". When either is
			// empty, the other is used alone, with no colon.
			string strTitle = (m_strMethodName.Length > 0 ? m_strMethodName + (m_strHeader.Length > 0 ? ":" : "") : "") + m_strHeader;
			string strPref = strTitle.Length > 0 ? "  " : "";

			// A null buffer means the channel does not accept this report, so the method returns
			// before any formatting is done.
			LoggingChannel.Buffer lcb = m_TraceChannel.AllocateBuffer(m_TraceLevel, TraceCategory, strTitle, "", "");
			if (lcb == null)
				return;

			TE tFirst = (TE) m_pts[0];
			TE tLast = (TE) m_pts[m_pts.Count - 1];

            DateTime dtB = new DateTime(tFirst.TickB);
            DateTime dtE = new DateTime(tLast.TickE);
            // The duration is measured from the first point's raw start to the last point's raw
            // end, so it includes the recording overhead reported beside it.
            long tsDuration = tLast.TickE - tFirst.TickB;

			switch (options.OuputType)
			{
				case ReportOptions.Output.Text:
				{
					StringBuilder sb = lcb.Builder;
					sb.Append(strPref).Append("Begin: ").Append(dtB.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(Environment.NewLine);
					sb.Append(strPref).Append("End:   ").Append(dtE.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(Environment.NewLine);

					if (options.TracePoints)
					{
						sb.Append(strPref).Append("Points:").Append(Environment.NewLine);

						int iPadding = MaxPointWidth();

						foreach(TE te in m_pts)
						{
							sb.Append(strPref).Append("  ").Append(te.Description.PadRight(iPadding)).Append(" = ").Append(te.Tick / 10000).Append(Environment.NewLine);
						}
					}
					else
					{
						sb.Append(strPref).Append("Points:").Append(Environment.NewLine);
						// Without full point tracing, only the first and last points are shown,
						// with "..." in between.
						sb.Append(strPref).Append("  ").Append(tFirst.Description).Append(" = ").Append(tFirst.Tick / 10000).Append(Environment.NewLine);
						sb.Append(strPref).Append("  ").Append("...").Append(Environment.NewLine);
						sb.Append(strPref).Append("  ").Append(tLast.Description).Append(" = ").Append(tLast.Tick / 10000).Append(Environment.NewLine);
					}

					if (options.TraceLegs)
					{
						sb.Append(strPref).Append("Legs:").Append(Environment.NewLine);
						int iPadding = MaxLegWidth(lstLegs);

						foreach(Leg leg in lstLegs)
						{
							sb.Append(strPref).Append("  ").Append(leg.Description.PadRight(iPadding)).Append(" : ");	
							FinishLine(sb, leg.SE);
						}
					}

					if (options.TraceTree && treeLegs != null)
					{
						sb.Append(strPref).Append("Branches:").Append(Environment.NewLine);
						int iMax = MaxLegWidth(treeLegs);

						foreach(EVRIVIK.Containers.Tree.Node nodeChild in treeLegs.Root.Children)
						{
							DisplayNode(nodeChild, strPref, sb, 0, iMax);
						}
					}
					// Both figures are printed in whole milliseconds.
					sb.Append(strPref).Append("Total test time: ").Append(tsDuration / 10000).Append(" ").Append("(test overhead: ").Append(lOverhead / 10000).Append(")");
				}

				break;
				case ReportOptions.Output.XML:
				case ReportOptions.Output.HTML:
				{
					XmlDocument doc = new XmlDocument();
					doc.LoadXml("<time/>");
					XmlElement tElt = doc.DocumentElement;

					tElt.SetAttribute("begin", dtB.ToString("yyyy-MM-ddTHH:mm:ss.fff"));
					tElt.SetAttribute("end", dtE.ToString("yyyy-MM-ddTHH:mm:ss.fff"));
					tElt.SetAttribute("duration", (tsDuration / 10000).ToString());
					tElt.SetAttribute("overhead", (lOverhead / 10000).ToString());
					tElt.InnerText = strTitle;

					XmlElement pntsElt = doc.CreateElement("Points");

					tElt.AppendChild(pntsElt);
					if (options.TracePoints)
					{
						OutputToXmlPoints(pntsElt, m_pts);
					}
					else
					{
						OutputToXml(pntsElt, tFirst);
						OutputToXml(pntsElt, tLast);
					}

					if (options.TraceLegs)
					{
						XmlElement legsElt = doc.CreateElement("Legs");

						tElt.AppendChild(legsElt);
						OutputToXml(legsElt, lstLegs);
					}

					if (options.TraceTree && treeLegs != null)
					{
						XmlElement treeElt = doc.CreateElement("Tree");

						tElt.AppendChild(treeElt);
						OutputToXml(treeElt, treeLegs);
					}

					if (options.OuputType == ReportOptions.Output.HTML)
					{
						using (MemoryStream ms = new MemoryStream())
						{
							// The stylesheet is loaded and compiled from the embedded resource
							// each time an HTML report is produced.
							s_XMLID++;
							using (Stream s = EVRIVIK.Reflection.ResourceStream.ReadResourceStream(this, "XSL.TraceTime.xsl"))
							{					
								using(XmlReader reader = XmlReader.Create(s))
								{
									XsltArgumentList xal = new XsltArgumentList();
									XslCompiledTransform xslt = new XslCompiledTransform();
									xslt.Load(reader);

									xal.AddParam("XML_ID", "", s_XMLID.ToString());

									xslt.Transform(doc, xal, ms);
								}
							}
							lcb.AppendHTML(EVRIVIK.IO.TextIO.StringFromStream(ms));
						}
					}
					else
					{
						lcb.AppendXML(doc);
					}
				}
				break;
			}

			// The buffer is committed only after one of the output formats has filled it.
			lcb.Commit();
		}
		#endregion
	}
}
