/*
 * Shows a tree of execution tasks, one row per task, with a Status cell that follows each task's
 * progress and status events. LoadTasks walks the task hierarchy depth-first and creates one
 * ProgressNode per task, using a dictionary keyed by task ID so each child finds its parent's
 * node. Each node subscribes to its task's events, moves them onto the UI thread and rewrites its
 * Status cell. For each cell, the tree chooses a progress bar, read-only text or a hyperlink
 * editor, and a custom paint helper draws a status icon in a 20-pixel strip that the view info
 * opens up. Clicking an error link raises OnErrorDisplay, and nodes detach from their tasks on
 * reload and on dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils.Drawing;
using DevExpress.XtraEditors.ViewInfo;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using System.Collections;
using EVRIVIK.Progress;
using DevExpress.XtraTreeList.ViewInfo;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors;
using EVRIVIK.Reflection;
using DevExpress.XtraTreeList.Painter;
using EVRIVIK.GUI.ProgressControl;

namespace EVRIVIK.DevExpressEx.ProgressControl
{
	public class ExecutionProgress : UserControl
	{
		/// <summary>
		/// Tree row bound to one task; Task must be assigned before Initialize, because Initialize
		/// subscribes to the task's events.
		/// </summary>
		private class ProgressNode : TreeListNode
		{
			public ExecutionTask Task;
			/// <summary>
			/// Created only for the ElapsedExecutionTime display, so the elapsed clock keeps
			/// advancing between task events; null otherwise.
			/// </summary>
			Timer m_tm;
			/// <summary>
			/// The delegate instances are kept so that Uninitialize removes exactly the handlers
			/// that Initialize added.
			/// </summary>
			ExecutionTask.TaskEvent m_ProgressTracking;
			ExecutionTask.TaskEvent m_StatusChanged;
			/// <summary>
			/// The editor last chosen for this row's Status cell by CustomNodeCellEdit; null until
			/// the grid first asks for it. The cursor logic and ShowingEditor read it to tell link
			/// cells apart.
			/// </summary>
			public RepositoryItem CurrentEditor;

			public ProgressNode(int id, TreeListNodes owner)
				: base(id, owner)
			{
			}

			/// <summary>
			/// The timer is built with the control's container, so disposing the container also
			/// disposes the timer. The final two calls fill the cell at once rather than waiting
			/// for the first task event, and start the timer if the task is already executing.
			/// </summary>
			public void Initialize(IContainer container)
			{
				m_ProgressTracking = (Task_ProgressTrackingUpdate);
				m_StatusChanged = (Task_StatusChanged);

				Task.ProgressTrackingUpdate += m_ProgressTracking;
				Task.StatusChanged += m_StatusChanged;

				if (Task.StatusDisplay == StatusDisplayOption.ElapsedExecutionTime)
				{
					m_tm = new Timer(container);
					m_tm.Interval = 750;
					m_tm.Tick += (m_tm_Tick);
				}

				UpdateStatus();
				UpdateNode();
			}

			/// <summary>
			/// Detaches from the task so later task events no longer reach this node; the timer is
			/// stopped and dropped but stays in the container until it is disposed.
			/// </summary>
			public void Uninitialize()
			{
				Task.ProgressTrackingUpdate -= m_ProgressTracking;
				Task.StatusChanged -= m_StatusChanged;

				if (m_tm != null)
				{
					m_tm.Enabled = false;
					m_tm = null;
				}
			}

			/// <summary>
			/// Redraws the elapsed time about every 750 ms, often enough for a seconds display.
			/// DoEvents lets pending window messages run before returning.
			/// </summary>
			void m_tm_Tick(object sender, EventArgs e)
			{
				UpdateNode();
				Application.DoEvents();
			}

			/// <summary>
			/// Task events can fire on a worker thread. BeginInvoke reposts this same handler to
			/// the tree's UI thread without blocking the caller, and the repost then takes the else
			/// branch.
			/// </summary>
			void Task_StatusChanged(ExecutionTask tsk)
			{
				if (this.TreeList.InvokeRequired)
				{
					this.TreeList.BeginInvoke(new ExecutionTask.TaskEvent(Task_StatusChanged), tsk);
				}
				else
				{
					UpdateStatus();
					UpdateNode();
				}
			}

			void Task_ProgressTrackingUpdate(ExecutionTask tsk)
			{
				if (this.TreeList.InvokeRequired)
				{
					this.TreeList.BeginInvoke(new ExecutionTask.TaskEvent(Task_ProgressTrackingUpdate), tsk);
				}
				else
				{
					UpdateNode();
				}
			}

			/// <summary>
			/// An error always overrides the display option: the cell shows the error message, or
			/// the status display name when no error info exists. For ElapsedExecutionTime the cell
			/// shows the display name plus hh:mm:ss. For example, 1 h 2 min 5 s gives "&lt;name&gt;
			/// 01:02:05". Because span.Hours excludes whole days, 25 h 30 min shows as "01:30:00".
			/// Status and RemainingExecutionTime leave the cell value unchanged.
			/// </summary>
			private void UpdateNode()
			{
				string strStatus = EnumElement.ToEnumElement(Task.Status).DisplayName;
				if (Task.Status == ProgressStatus.Error)
				{
					if (Task.ErrorInfo != null)
						strStatus = Task.ErrorInfo.Message;
					SetValue("Status", strStatus);
					return;
				}
				StatusDisplayOption optStatus = Task.EffectiveStatusDisplayOption;

				switch (optStatus)
				{
					case StatusDisplayOption.UnitCount:
						SetValue("Status", Task.UnitsComplete);
						break;

					case StatusDisplayOption.PercentComplete:
					case StatusDisplayOption.ProgressBarByPercent:
					case StatusDisplayOption.ProgressBarByElapsedTime:
						// These options all store the raw percentage, which the 0–100 progress bar
						// or the text editor renders.
						SetValue("Status", Task.PercentageOfCompletion);
						break;

					case StatusDisplayOption.ElapsedExecutionTime:
						TimeSpan span = Task.ElapsedExecutionTime;
						string strElapsed = string.Format("{0:00}:{1:00}:{2:00}", span.Hours, span.Minutes, span.Seconds);
						SetValue("Status", strStatus + " " + strElapsed);
						break;

					case StatusDisplayOption.None:
						SetValue("Status", strStatus);
						break;

					case StatusDisplayOption.Status:
					case StatusDisplayOption.RemainingExecutionTime:
						break;
				}
			}

			/// <summary>
			/// Keeps the timer running only while the task executes. It then re-checks the cursor,
			/// because a status change such as entering Error can turn this row's cell into a link.
			/// The cast assumes the owning tree is a ProgressTree.
			/// </summary>
			private void UpdateStatus()
			{
				if (m_tm != null)
				{
					if (Task.IsExecuting)
					{
						if (!m_tm.Enabled)
						{
							m_tm.Start();
						}
					}
					else
					{
						if (m_tm.Enabled)
						{
							m_tm.Stop();
						}
					}
				}
				ProgressTree tree = TreeList as ProgressTree;
				tree.UpdateCursor();
			}
		}

		/// <summary>
		/// Shifts both the cell data and the expand button 20 pixels to the right. This leaves the
		/// strip where ProgressPaintHelper draws the 20-pixel-wide status icon.
		/// </summary>
		class ProgressTreeInfo : TreeListViewInfo
		{
			public ProgressTreeInfo(TreeList tree)
				: base(tree)
			{
			}

			protected override Point GetDataBoundsLocation(TreeListNode node, int top)
			{
				Point pt = base.GetDataBoundsLocation(node, top);
				pt.X += 20;
				return pt;
			}

			protected override void CalcRowIndentInfo(RowInfo ri)
			{
				base.CalcRowIndentInfo(ri);
				ri.ButtonBounds.X += 20;
			}
		}

		/// <summary>
		/// Tree whose nodes are always ProgressNode, so the casts elsewhere in the control hold. It
		/// owns the three repository items that all Status cells share.
		/// </summary>
		class ProgressTree : TreeList
		{
			private RepositoryItemProgressBar repitemProgressBar;
			private RepositoryItemTextEdit repitemTextEdit;
			private RepositoryItemHyperLinkEdit repItemLink;
			private Point m_LastPoint;

			public RepositoryItemTextEdit TextEdit
			{
				get { return repitemTextEdit; }
			}

			public RepositoryItemHyperLinkEdit LinkEdit
			{
				get { return repItemLink; }
			}

			public RepositoryItemProgressBar ProgressBar
			{
				get { return repitemProgressBar; }
			}

			protected override TreeListViewInfo CreateViewInfo()
			{
				return new ProgressTreeInfo(this);
			}

			protected override TreeListNode CreateNode(int nodeID, TreeListNodes owner, object tag)
			{
				return new ProgressNode(nodeID, owner);
			}

			/// <summary>
			/// The three editor properties stay null until this runs; ConfigureTree calls it from
			/// the control's constructor. The 0–100 bar range matches the percentage values that
			/// UpdateNode writes.
			/// </summary>
			public void InitializeProgressEditors()
			{
				repitemProgressBar = new RepositoryItemProgressBar();
				repitemProgressBar.Minimum = 0;
				repitemProgressBar.Maximum = 100;
				repitemProgressBar.ShowTitle = true;
				repitemProgressBar.AllowFocused = false;
				this.RepositoryItems.Add(repitemProgressBar);

				repitemTextEdit = new RepositoryItemTextEdit();
				repitemTextEdit.ReadOnly = true;
				repitemTextEdit.AllowFocused = false;
				this.RepositoryItems.Add(repitemTextEdit);

				repItemLink = new RepositoryItemHyperLinkEdit();
				repItemLink.ReadOnly = true;
				repItemLink.SingleClick = true;
				this.RepositoryItems.Add(repItemLink);
				repItemLink.OpenLink += new OpenLinkEventHandler(repItemLink_OpenLink);

				this.MouseMove += new MouseEventHandler(ProgressTree_MouseMove);
				this.MouseLeave += new EventHandler(ProgressTree_MouseLeave);
			}

			/// <summary>
			/// Re-evaluates the cursor at the last mouse position. The cursor therefore updates
			/// when the cell under a motionless mouse changes editor.
			/// </summary>
			public void UpdateCursor()
			{
				AdjustCursor();
			}

			void ProgressTree_MouseLeave(object sender, EventArgs e)
			{
				this.Cursor = Cursors.Default;
				// After the mouse leaves, later UpdateCursor calls hit-test the top-left corner
				// instead of a stale point.
				m_LastPoint = new Point(0,0);
			}

			void ProgressTree_MouseMove(object sender, MouseEventArgs e)
			{
				m_LastPoint = new Point(e.X, e.Y);
				AdjustCursor();
			}

			/// <summary>
			/// Shows the hand cursor only over a Status cell whose current editor has the hyperlink
			/// editor's type name; every other position gets the default cursor.
			/// </summary>
			private void AdjustCursor()
			{
				TreeListHitInfo hit = this.CalcHitInfo(m_LastPoint);

				ProgressNode node = hit.Node as ProgressNode;
				TreeListColumn col = hit.Column;

				if (node == null || col == null)
				{
					this.Cursor = Cursors.Default;
					return;
				}

				if (col.FieldName != "Status")
				{
					this.Cursor = Cursors.Default;
					return;
				}

				if (node.CurrentEditor == null || node.CurrentEditor.EditorTypeName != LinkEdit.EditorTypeName)
				{
					this.Cursor = Cursors.Default;
					return;
				}

				this.Cursor = Cursors.Hand;
			}

			public event EventHandler OnOpenLink;

			/// <summary>
			/// Marking the event handled suppresses the editor's own link opening, so that clicking
			/// only raises OnOpenLink, whose arguments are null.
			/// </summary>
			void repItemLink_OpenLink(object sender, OpenLinkEventArgs e)
			{
				e.Handled = true;
				if (OnOpenLink != null) OnOpenLink(sender, null);
			}
		}

		/// <summary>
		/// The error argument can be null, in which case the message falls back to the cell's text.
		/// </summary>
		public delegate void ErrorDisplayHandler(string strErrorMessage, ExecutionTask tsk, TaskError error);
		private ErrorDisplayHandler m_ErrorHandler;
		/// <summary>
		/// Subscribing matters beyond notification: error cells are shown as links only while at
		/// least one handler is attached.
		/// </summary>
		public event ErrorDisplayHandler OnErrorDisplay
		{
			add { m_ErrorHandler += value; }
			remove { m_ErrorHandler -= value; }
		}

		public class ProgressPaintHelper : TreeListPaintHelper
		{ 
			ImageList m_imgStatusIcons;
			/// <summary>
			/// When true, the icon index comes from the task ID parsed as a ProgressStatus name,
			/// because sample tasks are named after the enum elements.
			/// </summary>
			bool m_bSampleMode;

			public ProgressPaintHelper(ImageList lstStatusIcons)
			{
				this.m_imgStatusIcons = lstStatusIcons;
			}

			public bool SampleMode
			{
				get { return m_bSampleMode; }
				set { m_bSampleMode = value; }
			}

			/// <summary>
			/// After the default drawing of a Status cell, the icon is drawn outside the cell's own
			/// bounds. The clip is therefore cleared and replaced by the icon rectangle, clamped to
			/// the original clip. For example, a rectangle bottom of 120 against a clip bottom of
			/// 115 gives extra = 5, so the height shrinks by 6. The saved clip is restored
			/// afterward so the rest of the row paints normally.
			/// </summary>
			public override void DrawNodeCell(CustomDrawNodeCellEventArgs e)
			{
				base.DrawNodeCell(e);

				if (e.Column.FieldName == "Status")
				{
					ProgressNode node = e.Node as ProgressNode;
					int iImageIdx = GetImage(node.Task);

					if (iImageIdx != -1)
					{
						// Get the image from the internal ImageList for the node
						Image imgStatus = m_imgStatusIcons.Images[iImageIdx];

						// Save the clipping region so it can be restored later
						Region saveClip = e.Graphics.Clip;

						RectangleF rectGraphicsClip = e.Graphics.ClipBounds;
						// Clear the clipping.
						e.Graphics.ResetClip();
						IndicatorInfo ii = e.Node.TreeList.ViewInfo.RowsInfo[e.Node].IndicatorInfo;

						// Display the image next to the row indicator,
						// and use the default height of the node.
						Rectangle paintArea = new Rectangle();
						paintArea.X = ii.Bounds.Right + 7;
						paintArea.Y = e.Bounds.Y;
						paintArea.Width = 20;
						paintArea.Height = e.Bounds.Height;

						if (paintArea.Top < rectGraphicsClip.Top)
							paintArea.Y = (int)rectGraphicsClip.Top;

						if (paintArea.Bottom > rectGraphicsClip.Bottom)
						{
							int iExtra = (int)(paintArea.Bottom - rectGraphicsClip.Bottom);
							paintArea.Height -= iExtra + 1;
						}

						e.Graphics.SetClip(paintArea);
						e.Graphics.DrawImage(imgStatus, paintArea.Location);

						// Reset it so that printing of the row can continue.
						e.Graphics.ResetClip();
						e.Graphics.Clip = saveClip;
					}
				}
			}

			/// <summary>
			/// Returns -1 for no icon, as for the sample root whose ID is empty. Otherwise it
			/// returns the status's integer value, used directly as the image list index.
			/// </summary>
			private int GetImage(ExecutionTask tsk)
			{
				if (!this.m_bSampleMode)
				{
					return (int)tsk.Status;
				}
				else if (tsk.ID == "")
				{
					return -1;
				}
				else
				{
					return (int)EnumElement.ToEnum(typeof(ProgressStatus), tsk.ID);
				}
			}
		}

		private IContainer components;
		private ProgressTree treeProgress;
		private TreeListColumn treecolStep;
		private TreeListColumn treecolStatus;
		private ImageList imgStatusIcons;

		/// <summary>
		/// Keyed by task ID. Add throws on a repeated ID, and a parent must be added before its
		/// children for them to attach under it.
		/// </summary>
		private Dictionary<string, TreeListNode> m_mapTaskToNode = new Dictionary<string, TreeListNode>();
		private Color m_ProgressBackground = Color.Navy;
		private Color m_ProgressText = Color.Yellow;

		/// <summary>
		/// Order matters: InitializeComponent creates the tree and image list, which the next two
		/// calls fill and configure.
		/// </summary>
		public ExecutionProgress()
		{
			InitializeComponent();
			PreloadImages();
			ConfigureTree();
		}

		/// <summary>
		/// Images are added in ConstructList order. GetImage indexes them by the status's integer
		/// value, so the two line up when that order follows the enum values from zero.
		/// </summary>
		void PreloadImages()
		{
			ArrayList lstElements = EnumElement.ConstructList(typeof(EVRIVIK.Progress.ProgressStatus));
			Bitmap imgStatus;
			foreach (EnumElement elem in lstElements)
			{
				imgStatus = LoadStatusImage((ProgressStatus)elem.Value);
				imgStatusIcons.Images.Add(imgStatus);
			}
		}

		void ConfigureTree()
		{
			treeProgress.Painter.DefaultPaintHelper = new ProgressPaintHelper(this.imgStatusIcons);
			this.treeProgress.InitializeProgressEditors();
			this.UpdateProgressBarAppearance();
			this.treeProgress.OnOpenLink += new EventHandler(treeProgress_OnOpenLink);
		}

		public Color ProgressBackground
		{
			get { return m_ProgressBackground; }
			set
			{
				m_ProgressBackground = value; 
				UpdateProgressBarAppearance();
			}
		}

		public Color ProgressForeground
		{
			get { return m_ProgressText; }
			set 
			{ 
				m_ProgressText = value;
				UpdateProgressBarAppearance(); 
			}
		}

		/// <summary>
		/// The bar shades vertically from the background colour to white and centres its percentage
		/// text.
		/// </summary>
		private void UpdateProgressBarAppearance()
		{
			this.treeProgress.ProgressBar.StartColor = m_ProgressBackground;
			this.treeProgress.ProgressBar.EndColor = Color.White;

			this.treeProgress.ProgressBar.Appearance.BackColor = m_ProgressBackground;
			this.treeProgress.ProgressBar.Appearance.ForeColor = m_ProgressText;
			this.treeProgress.ProgressBar.Appearance.GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical;
			this.treeProgress.ProgressBar.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
		}

		/// <summary>
		/// Takes the bar off the default look and feel so the named skin applies to it alone.
		/// </summary>
		public void SetProgressBarSkin(string strSkinName)
		{
			this.treeProgress.ProgressBar.LookAndFeel.UseDefaultLookAndFeel = false;
			this.treeProgress.ProgressBar.LookAndFeel.UseWindowsXPTheme = false;
			this.treeProgress.ProgressBar.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Skin;
			this.treeProgress.ProgressBar.LookAndFeel.SkinName = strSkinName;
		}

		/// <summary>
		/// Builds a preview tree of a root unit with an empty ID plus one step per status, each
		/// named after its enum element for sample-mode icons. AddSubtask runs before
		/// CreateProgressNode so that each step's Parent already points to the root node.
		/// </summary>
		public void PopulateStatusSamples()
		{
			((ProgressPaintHelper)this.treeProgress.Painter.DefaultPaintHelper).SampleMode = true;
			this.treeProgress.BeginUnboundLoad();

			ArrayList lstElements = EnumElement.ConstructList(typeof(EVRIVIK.Progress.ProgressStatus));

			ExecutionUnit tskUnit = new ExecutionUnit("");
			tskUnit.Description = "All status samples";
			CreateProgressNode(tskUnit);

			ExecutionTask tsk;
			foreach (EnumElement elem in lstElements)
			{
				tsk = new ExecutionStep(elem.ToString());
				tsk.Description = elem.DisplayName;
				tskUnit.AddSubtask(tsk);
				CreateProgressNode(tsk);
			}

			this.treeProgress.EndUnboundLoad();
			this.treeProgress.ExpandAll();
		}

		/// <summary>
		/// Detaches every existing node from its task before clearing the map and the rows. It then
		/// rebuilds inside one unbound load, so the tree refreshes once.
		/// </summary>
		public void LoadTasks(List<ExecutionTask> rootTasks)
		{
			((ProgressPaintHelper)this.treeProgress.Painter.DefaultPaintHelper).SampleMode = false;
			this.treeProgress.BeginUnboundLoad();

			foreach (ProgressNode nd in m_mapTaskToNode.Values)
			{
				nd.Uninitialize();
			}

			m_mapTaskToNode.Clear();
			this.treeProgress.Nodes.Clear();

			foreach (ExecutionTask tsk in rootTasks)
			{
				BuildNode(tsk);
			}
			this.treeProgress.EndUnboundLoad();
			this.treeProgress.ExpandAll();
		}

		/// <summary>
		/// Depth-first order guarantees each parent's node is in the map before any of its subtasks
		/// look it up.
		/// </summary>
		private void BuildNode(ExecutionTask task)
		{
			CreateProgressNode(task);

			List<ExecutionTask> subtasks = task.Subtasks;
			if (subtasks != null)
			{
				foreach (ExecutionTask subtask in subtasks)
				{
					BuildNode(subtask);
				}
			}
		}

		/// <summary>
		/// A parent task with no mapped node, or no parent at all, yields a root row. The Status
		/// value starts null, and Initialize fills it in.
		/// </summary>
		private ProgressNode CreateProgressNode(ExecutionTask tsk)
		{
			TreeListNode parentNode = null;
			ExecutionTask parentTask = tsk.Parent;
			string strParentID;
			if (parentTask != null)
			{
				strParentID = parentTask.ID;
				if (m_mapTaskToNode.ContainsKey(strParentID))
				{
					parentNode = m_mapTaskToNode[strParentID];
				}
			}

			ProgressNode nd = (ProgressNode)this.treeProgress.AppendNode(
				new object[] { tsk.Description, null },
				parentNode
				);

			nd.Task = tsk;
			this.m_mapTaskToNode.Add(tsk.ID, nd);
			nd.Initialize(components);
			return nd;
		}

		private Bitmap LoadStatusImage(ProgressStatus status)
		{
			return StatusImageManager.LoadStatusImage(status);
		}

		/// <summary>
		/// Italicises the Status text of rows whose effective display option is None, where the
		/// cell shows only the status name.
		/// </summary>
		private void treeProgress_CustomDrawNodeCell(object sender, CustomDrawNodeCellEventArgs e)
		{
			if (e.Column.FieldName == "Status")
			{
				ProgressNode nd = e.Node as ProgressNode;
				if (nd.Task.EffectiveStatusDisplayOption == StatusDisplayOption.None)
				{
					e.Appearance.Font = new
						Font(e.Appearance.Font.FontFamily, e.Appearance.Font.SizeInPoints, System.Drawing.FontStyle.Italic);
				}
			}
		}

		/// <summary>
		/// Non-error rows get the progress bar only for the two progress-bar options, and text
		/// otherwise. Error rows get the link only when the task has error info and an error
		/// handler is attached.
		/// </summary>
		private void treeProgress_CustomNodeCellEdit(object sender, GetCustomNodeCellEditEventArgs e)
		{
			if (e.Column.FieldName == "Status")
			{
				ProgressNode nd = e.Node as ProgressNode;

				if (nd.Task.Status != ProgressStatus.Error)
				{
					StatusDisplayOption option = nd.Task.EffectiveStatusDisplayOption;
					if (option == StatusDisplayOption.ProgressBarByElapsedTime ||
						option == StatusDisplayOption.ProgressBarByPercent)
					{
						e.RepositoryItem = this.treeProgress.ProgressBar;
					}
					else
						e.RepositoryItem = this.treeProgress.TextEdit;
				}
				else 
				{
					if (nd.Task.ErrorInfo != null && m_ErrorHandler != null)
						e.RepositoryItem = this.treeProgress.LinkEdit;
					else
						e.RepositoryItem = this.treeProgress.TextEdit;
				}

				nd.CurrentEditor = e.RepositoryItem; 
			}
		}

		/// <summary>
		/// Cancels editing of the Status cell unless it holds the link editor, so only links can be
		/// activated; the Step column already disallows editing.
		/// </summary>
		private void treeProgress_ShowingEditor(object sender, CancelEventArgs e)
		{
			ProgressNode nd = this.treeProgress.FocusedNode as ProgressNode;
			TreeListColumn col = this.treeProgress.FocusedColumn;
			if (col.FieldName == "Status")
			{
				if (nd.CurrentEditor.EditorTypeName != this.treeProgress.LinkEdit.EditorTypeName)
				{
					e.Cancel = true;
				}
			}
		}

		/// <summary>
		/// Relies on the focused node being the row whose link was clicked. The cell text is used
		/// as the message when the task carries no error info.
		/// </summary>
		void treeProgress_OnOpenLink(object sender, EventArgs e)
		{
			if (m_ErrorHandler != null)
			{
				ProgressNode nd = treeProgress.FocusedNode as ProgressNode;
				ExecutionTask tsk = nd.Task;
				
				TaskError tskError = tsk.ErrorInfo;
				string strError = (tskError != null) ? tskError.Message : nd.GetValue("Status").ToString();
				m_ErrorHandler(strError, tsk, tskError);
			}
		}

		/// <summary>
		/// Nodes are detached before the container disposes their timers, so no task event reaches
		/// a node after disposal begins.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				foreach (ProgressNode nd in m_mapTaskToNode.Values)
				{
					nd.Uninitialize();
				}
				m_mapTaskToNode.Clear();
			}
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.treeProgress = new ProgressTree();
			this.treecolStep = new DevExpress.XtraTreeList.Columns.TreeListColumn();
			this.treecolStatus = new DevExpress.XtraTreeList.Columns.TreeListColumn();
			this.imgStatusIcons = new System.Windows.Forms.ImageList(this.components);
			((System.ComponentModel.ISupportInitialize)(this.treeProgress)).BeginInit();
			this.SuspendLayout();
			// 
			// treeProgress
			// 
			this.treeProgress.Columns.AddRange(new DevExpress.XtraTreeList.Columns.TreeListColumn[] {
				this.treecolStep,
				this.treecolStatus});
			this.treeProgress.Dock = System.Windows.Forms.DockStyle.Fill;
			this.treeProgress.Location = new System.Drawing.Point(0, 0);
			this.treeProgress.Margin = new System.Windows.Forms.Padding(4);
			this.treeProgress.Name = "treeProgress";
			this.treeProgress.OptionsSelection.EnableAppearanceFocusedCell = false;
			this.treeProgress.OptionsSelection.EnableAppearanceFocusedRow = false;
			this.treeProgress.OptionsView.ShowIndentAsRowStyle = true;
			this.treeProgress.OptionsView.ShowIndicator = false;
			this.treeProgress.ShowButtonMode = DevExpress.XtraTreeList.ShowButtonModeEnum.Default;
			this.treeProgress.Size = new System.Drawing.Size(709, 367);
			this.treeProgress.TabIndex = 0;
			this.treeProgress.TreeLineStyle = DevExpress.XtraTreeList.LineStyle.Percent50;
			this.treeProgress.CustomDrawNodeCell += new DevExpress.XtraTreeList.CustomDrawNodeCellEventHandler(this.treeProgress_CustomDrawNodeCell);
			this.treeProgress.CustomNodeCellEdit += new DevExpress.XtraTreeList.GetCustomNodeCellEditEventHandler(this.treeProgress_CustomNodeCellEdit);
			this.treeProgress.ShowingEditor += new System.ComponentModel.CancelEventHandler(this.treeProgress_ShowingEditor);
			// 
			// treecolStep
			// 
			this.treecolStep.Caption = "Execution Step";
			this.treecolStep.FieldName = "Step";
			this.treecolStep.Name = "treecolStep";
			this.treecolStep.OptionsColumn.AllowEdit = false;
			this.treecolStep.OptionsColumn.AllowFocus = false;
			this.treecolStep.OptionsColumn.AllowMove = false;
			this.treecolStep.OptionsColumn.AllowMoveToCustomizationForm = false;
			this.treecolStep.OptionsColumn.AllowSort = false;
			this.treecolStep.OptionsColumn.ShowInCustomizationForm = false;
			this.treecolStep.UnboundType = DevExpress.XtraTreeList.Data.UnboundColumnType.String;
			this.treecolStep.Visible = true;
			this.treecolStep.VisibleIndex = 0;
			this.treecolStep.Width = 286;
			// 
			// treecolStatus
			// 
			this.treecolStatus.Caption = "Progress Status";
			this.treecolStatus.FieldName = "Status";
			this.treecolStatus.Name = "treecolStatus";
			this.treecolStatus.OptionsColumn.AllowMove = false;
			this.treecolStatus.OptionsColumn.AllowMoveToCustomizationForm = false;
			this.treecolStatus.OptionsColumn.AllowSort = false;
			this.treecolStatus.OptionsColumn.ShowInCustomizationForm = false;
			this.treecolStatus.Visible = true;
			this.treecolStatus.VisibleIndex = 1;
			this.treecolStatus.Width = 225;
			// 
			// imgStatusIcons
			// 
			this.imgStatusIcons.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
			this.imgStatusIcons.ImageSize = new System.Drawing.Size(16, 16);
			this.imgStatusIcons.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// ExecutionProgress
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.treeProgress);
			this.Margin = new System.Windows.Forms.Padding(4);
			this.Name = "ExecutionProgress";
			this.Size = new System.Drawing.Size(709, 367);
			((System.ComponentModel.ISupportInitialize)(this.treeProgress)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
