// Stand-in for the DevExpress control library (XtraTreeList), written from the project's calls: an owner-drawn multi-column tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraTreeList.Painter;
using DevExpress.XtraTreeList.ViewInfo;

namespace DevExpress.XtraTreeList
{
	public enum ShowButtonModeEnum { Default, ShowAlways }
	public enum LineStyle { None, Percent50 }

	public class TreeListOptionsSelection
	{
		public bool EnableAppearanceFocusedCell { get; set; } = true;
		public bool EnableAppearanceFocusedRow { get; set; } = true;
	}

	public class TreeListOptionsView
	{
		public bool ShowIndentAsRowStyle { get; set; }
		public bool ShowIndicator { get; set; } = true;
	}

	public class CustomDrawNodeCellEventArgs : EventArgs
	{
		internal CustomDrawNodeCellEventArgs(Graphics g, Rectangle bounds, AppearanceObject appearance, TreeListNode node, TreeListColumn column, RepositoryItem editor, object value)
		{
			Graphics = g; Bounds = bounds; Appearance = appearance; Node = node; Column = column; Editor = editor; CellValue = value;
		}
		public Graphics Graphics { get; }
		public Rectangle Bounds { get; }
		public AppearanceObject Appearance { get; }
		public TreeListNode Node { get; }
		public TreeListColumn Column { get; }
		public object CellValue { get; }
		public string CellText { get { return Convert.ToString(CellValue); } }
		internal RepositoryItem Editor;
	}

	public delegate void CustomDrawNodeCellEventHandler(object sender, CustomDrawNodeCellEventArgs e);

	public class GetCustomNodeCellEditEventArgs : EventArgs
	{
		internal GetCustomNodeCellEditEventArgs(TreeListNode node, TreeListColumn column) { Node = node; Column = column; }
		public TreeListNode Node { get; }
		public TreeListColumn Column { get; }
		public RepositoryItem RepositoryItem { get; set; }
	}

	public delegate void GetCustomNodeCellEditEventHandler(object sender, GetCustomNodeCellEditEventArgs e);

	public class TreeListHitInfo
	{
		public TreeListNode Node { get; internal set; }
		public TreeListColumn Column { get; internal set; }
	}

	/// <summary>
	/// A scrollable tree of nodes with one cell per column. Cells are drawn by the painter's paint
	/// helper with the editor that CustomNodeCellEdit picks; a click on a hyperlink cell opens its link.
	/// </summary>
	public class TreeList : ScrollableControl, ISupportInitialize
	{
		TreeListViewInfo m_ViewInfo;
		int m_NextNodeId;
		int m_LoadCount;

		public TreeList()
		{
			Nodes = new TreeListNodes(this, null);
			DoubleBuffered = true;
			ResizeRedraw = true;
			AutoScroll = true;
			BackColor = SystemColors.Window;
		}

		public TreeListColumnCollection Columns { get; } = new TreeListColumnCollection();
		public TreeListNodes Nodes { get; }
		public TreeListOptionsSelection OptionsSelection { get; } = new TreeListOptionsSelection();
		public TreeListOptionsView OptionsView { get; } = new TreeListOptionsView();
		public ShowButtonModeEnum ShowButtonMode { get; set; }
		public LineStyle TreeLineStyle { get; set; }
		public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
		public RepositoryItemCollection RepositoryItems { get; } = new RepositoryItemCollection();
		public TreeListPainter Painter { get; } = new TreeListPainter();
		public TreeListNode FocusedNode { get; set; }
		public TreeListColumn FocusedColumn { get; set; }

		public TreeListViewInfo ViewInfo { get { return m_ViewInfo ?? (m_ViewInfo = CreateViewInfo()); } }

		public event CustomDrawNodeCellEventHandler CustomDrawNodeCell;
		public event GetCustomNodeCellEditEventHandler CustomNodeCellEdit;
		public event CancelEventHandler ShowingEditor;

		protected virtual TreeListViewInfo CreateViewInfo() { return new TreeListViewInfo(this); }

		protected virtual TreeListNode CreateNode(int nodeID, TreeListNodes owner, object tag) { return new TreeListNode(nodeID, owner); }

		/// <summary>Adds a node under parentNode (or at the root) holding one value per column.</summary>
		public TreeListNode AppendNode(object nodeData, TreeListNode parentNode)
		{
			TreeListNodes owner = parentNode == null ? Nodes : parentNode.Nodes;
			TreeListNode node = CreateNode(m_NextNodeId++, owner, null);
			node.SetData(nodeData);
			owner.Add(node);
			RefreshView();
			return node;
		}

		public void BeginUnboundLoad() { m_LoadCount++; }

		public void EndUnboundLoad()
		{
			if (m_LoadCount > 0) m_LoadCount--;
			RefreshView();
		}

		public void ExpandAll()
		{
			foreach (TreeListNode node in AllNodes(Nodes, false)) node.Expanded = true;
			RefreshView();
		}

		public TreeListHitInfo CalcHitInfo(Point pt)
		{
			var info = new TreeListHitInfo();
			ViewInfo.Calc();
			RowInfo ri = ViewInfo.RowsInfo.FirstOrDefault(r => r.Bounds.Top <= pt.Y && pt.Y < r.Bounds.Bottom);
			if (ri == null) return info;
			info.Node = ri.Node;
			info.Column = ViewInfo.ColumnAt(pt.X);
			// As in the control, a cell under the point has its editor picked, painted yet or not.
			if (info.Column != null) GetCellEditor(info.Node, info.Column);
			return info;
		}

		internal static IEnumerable<TreeListNode> AllNodes(TreeListNodes nodes, bool expandedOnly)
		{
			foreach (TreeListNode node in nodes)
			{
				yield return node;
				if (expandedOnly && !node.Expanded) continue;
				foreach (TreeListNode sub in AllNodes(node.Nodes, expandedOnly)) yield return sub;
			}
		}

		internal int ColumnIndex(object columnID)
		{
			if (columnID is TreeListColumn) return Columns.IndexOf((TreeListColumn)columnID);
			if (columnID is int) return (int)columnID;
			string name = columnID as string;
			for (int i = 0; i < Columns.Count; i++)
			{
				if (Columns[i].FieldName == name) return i;
			}
			return -1;
		}

		/// <summary>Redraws the tree unless an unbound load is under way.</summary>
		internal void RefreshView()
		{
			if (m_LoadCount > 0 || IsDisposed) return;
			ViewInfo.Calc();
			Size min = new Size(0, ViewInfo.ContentHeight);
			if (AutoScrollMinSize != min) AutoScrollMinSize = min;
			Invalidate();
		}

		internal RepositoryItem GetCellEditor(TreeListNode node, TreeListColumn column)
		{
			var e = new GetCustomNodeCellEditEventArgs(node, column) { RepositoryItem = column.ColumnEdit };
			CustomNodeCellEdit?.Invoke(this, e);
			return e.RepositoryItem;
		}

		protected override void OnPaint(PaintEventArgs pe)
		{
			base.OnPaint(pe);
			Graphics g = pe.Graphics;
			TreeListViewInfo vi = ViewInfo;
			vi.Calc();
			foreach (var cb in vi.ColumnBounds)
			{
				Rectangle rc = new Rectangle(cb.Left, vi.Top, cb.Width, vi.RowHeight);
				g.FillRectangle(SystemBrushes.Control, rc);
				g.DrawRectangle(SystemPens.ControlDark, rc.X, rc.Y, rc.Width - 1, rc.Height - 1);
				TextRenderer.DrawText(g, cb.Column.Caption, Font, Rectangle.Inflate(rc, -3, 0), ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
			}
			foreach (RowInfo ri in vi.RowsInfo)
			{
				if (!ri.Bounds.IntersectsWith(pe.ClipRectangle)) continue;
				if (ri.Node == FocusedNode && OptionsSelection.EnableAppearanceFocusedRow) g.FillRectangle(SystemBrushes.ControlLight, ri.Bounds);
				if (ri.Node.Nodes.Count > 0)
				{
					Rectangle b = ri.ButtonBounds;
					g.DrawRectangle(SystemPens.ControlDark, b.X, b.Y, b.Width - 1, b.Height - 1);
					int my = b.Y + b.Height / 2, mx = b.X + b.Width / 2;
					g.DrawLine(SystemPens.ControlText, b.X + 2, my, b.Right - 3, my);
					if (!ri.Node.Expanded) g.DrawLine(SystemPens.ControlText, mx, b.Y + 2, mx, b.Bottom - 3);
				}
				for (int i = 0; i < vi.ColumnBounds.Count; i++)
				{
					var cb = vi.ColumnBounds[i];
					int left = i == 0 ? Math.Max(cb.Left, ri.ButtonBounds.Right + 4) : cb.Left;
					Rectangle cell = new Rectangle(left, ri.Bounds.Y, cb.Left + cb.Width - left, ri.Bounds.Height);
					if (cell.Width <= 0) continue;
					var app = new AppearanceObject { Font = Font, ForeColor = ForeColor };
					var e = new CustomDrawNodeCellEventArgs(g, cell, app, ri.Node, cb.Column, GetCellEditor(ri.Node, cb.Column), ri.Node.GetValue(cb.Column));
					g.SetClip(cell);
					CustomDrawNodeCell?.Invoke(this, e);
					Painter.DefaultPaintHelper.DrawNodeCell(e);
					g.ResetClip();
				}
			}
		}

		protected override void OnScroll(ScrollEventArgs se)
		{
			base.OnScroll(se);
			Invalidate();
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			Invalidate();
		}

		/// <summary>A click on an expand button toggles the node; a click on an editable cell shows its editor, opening a link.</summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			Focus();
			TreeListHitInfo hit = CalcHitInfo(e.Location);
			if (hit.Node == null) return;
			RowInfo ri = ViewInfo.RowsInfo[hit.Node];
			if (hit.Node.Nodes.Count > 0 && ri.ButtonBounds.Contains(e.Location))
			{
				hit.Node.Expanded = !hit.Node.Expanded;
				RefreshView();
				return;
			}
			FocusedNode = hit.Node;
			Invalidate();
			if (hit.Column == null || !hit.Column.OptionsColumn.AllowFocus || !hit.Column.OptionsColumn.AllowEdit) return;
			FocusedColumn = hit.Column;
			RepositoryItem editor = GetCellEditor(hit.Node, hit.Column);
			var ce = new CancelEventArgs();
			ShowingEditor?.Invoke(this, ce);
			if (!ce.Cancel) (editor as RepositoryItemHyperLinkEdit)?.RaiseOpenLink(this, hit.Node.GetValue(hit.Column));
		}

		void ISupportInitialize.BeginInit() { BeginUnboundLoad(); }
		void ISupportInitialize.EndInit() { EndUnboundLoad(); }
	}
}

namespace DevExpress.XtraTreeList.Data
{
	public enum UnboundColumnType { Bound, String }
}

namespace DevExpress.XtraTreeList.Columns
{
	using DevExpress.XtraTreeList.Data;

	public class TreeListOptionsColumn
	{
		public bool AllowEdit { get; set; } = true;
		public bool AllowFocus { get; set; } = true;
		public bool AllowMove { get; set; } = true;
		public bool AllowMoveToCustomizationForm { get; set; } = true;
		public bool AllowSort { get; set; } = true;
		public bool ShowInCustomizationForm { get; set; } = true;
	}

	public class TreeListColumn
	{
		public string Name { get; set; }
		public string Caption { get; set; } = "";
		public string FieldName { get; set; } = "";
		public RepositoryItem ColumnEdit { get; set; }
		public bool Visible { get; set; }
		public int VisibleIndex { get; set; } = -1;
		public int Width { get; set; } = 75;
		public UnboundColumnType UnboundType { get; set; }
		public TreeListOptionsColumn OptionsColumn { get; } = new TreeListOptionsColumn();
	}

	public class TreeListColumnCollection : Collection<TreeListColumn>
	{
		public void AddRange(TreeListColumn[] columns) { foreach (var c in columns) Add(c); }
	}
}

namespace DevExpress.XtraTreeList.Nodes
{
	/// <summary>A row of the tree, holding one value per column and its child nodes.</summary>
	public class TreeListNode
	{
		object[] m_Values = new object[0];

		public TreeListNode(int id, TreeListNodes owner)
		{
			Owner = owner;
			Nodes = new TreeListNodes(owner.TreeList, this);
		}

		public TreeListNodes Owner { get; }
		public TreeListNodes Nodes { get; }
		public TreeList TreeList { get { return Owner.TreeList; } }
		public TreeListNode ParentNode { get { return Owner.ParentNode; } }
		public int Level { get { return ParentNode == null ? 0 : ParentNode.Level + 1; } }
		public bool Expanded { get; set; }

		/// <summary>The value of a column given by its FieldName, index or object.</summary>
		public object GetValue(object columnID)
		{
			int i = TreeList.ColumnIndex(columnID);
			return i >= 0 && i < m_Values.Length ? m_Values[i] : null;
		}

		public void SetValue(object columnID, object value)
		{
			int i = TreeList.ColumnIndex(columnID);
			if (i < 0) return;
			if (i >= m_Values.Length) Array.Resize(ref m_Values, i + 1);
			m_Values[i] = value;
			TreeList.RefreshView();
		}

		internal void SetData(object data)
		{
			var values = data as object[];
			m_Values = values != null ? (object[])values.Clone() : new[] { data };
		}
	}

	public class TreeListNodes : IEnumerable<TreeListNode>
	{
		readonly List<TreeListNode> m_Nodes = new List<TreeListNode>();

		internal TreeListNodes(TreeList tree, TreeListNode parent) { TreeList = tree; ParentNode = parent; }

		public TreeList TreeList { get; }
		public TreeListNode ParentNode { get; }
		public int Count { get { return m_Nodes.Count; } }
		public TreeListNode this[int index] { get { return m_Nodes[index]; } }

		internal void Add(TreeListNode node) { m_Nodes.Add(node); }

		public void Clear()
		{
			m_Nodes.Clear();
			TreeList.RefreshView();
		}

		public IEnumerator<TreeListNode> GetEnumerator() { return m_Nodes.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}

namespace DevExpress.XtraTreeList.ViewInfo
{
	public class IndicatorInfo
	{
		public Rectangle Bounds;
	}

	/// <summary>The place of one displayed node: its row, indicator and expand button.</summary>
	public class RowInfo
	{
		internal RowInfo(TreeListNode node, Rectangle bounds) { Node = node; Bounds = bounds; }
		public TreeListNode Node { get; }
		public Rectangle Bounds { get; }
		public Rectangle ButtonBounds;
		public IndicatorInfo IndicatorInfo { get; } = new IndicatorInfo();
	}

	public class RowInfoCollection : List<RowInfo>
	{
		public RowInfo this[TreeListNode node] { get { return Find(r => r.Node == node); } }
	}

	internal class ColumnBound
	{
		public TreeListColumn Column;
		public int Left, Width;
	}

	/// <summary>Lays out the header, the columns and one row per displayed node.</summary>
	public class TreeListViewInfo
	{
		const int Indent = 18;

		public TreeListViewInfo(TreeList tree) { TreeList = tree; }

		public TreeList TreeList { get; }
		public RowInfoCollection RowsInfo { get; } = new RowInfoCollection();
		internal List<ColumnBound> ColumnBounds { get; } = new List<ColumnBound>();
		internal int RowHeight, Top, ContentHeight;

		internal void Calc()
		{
			RowHeight = Math.Max(TreeList.Font.Height + 6, 20);
			Top = TreeList.AutoScrollPosition.Y;
			int indicator = TreeList.OptionsView.ShowIndicator ? 12 : 0;
			ColumnBounds.Clear();
			int x = indicator;
			var cols = TreeList.Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex).ToList();
			for (int i = 0; i < cols.Count; i++)
			{
				int w = i == cols.Count - 1 ? Math.Max(cols[i].Width, TreeList.ClientSize.Width - x) : cols[i].Width;
				ColumnBounds.Add(new ColumnBound { Column = cols[i], Left = x, Width = w });
				x += w;
			}
			RowsInfo.Clear();
			int y = Top + RowHeight;
			foreach (TreeListNode node in TreeList.AllNodes(TreeList.Nodes, true))
			{
				var ri = new RowInfo(node, new Rectangle(0, y, Math.Max(x, TreeList.ClientSize.Width), RowHeight));
				ri.IndicatorInfo.Bounds = new Rectangle(0, y, indicator, RowHeight);
				CalcRowIndentInfo(ri);
				RowsInfo.Add(ri);
				y += RowHeight;
			}
			ContentHeight = y - Top;
		}

		internal TreeListColumn ColumnAt(int x)
		{
			return ColumnBounds.FirstOrDefault(c => c.Left <= x && x < c.Left + c.Width)?.Column;
		}

		/// <summary>Places the expand button after the indicator, indented by the node's level.</summary>
		protected virtual void CalcRowIndentInfo(RowInfo ri)
		{
			int x = ri.IndicatorInfo.Bounds.Right + ri.Node.Level * Indent + 4;
			ri.ButtonBounds = new Rectangle(x, ri.Bounds.Y + (ri.Bounds.Height - 11) / 2, 11, 11);
		}
	}
}

namespace DevExpress.XtraTreeList.Painter
{
	public class TreeListPainter
	{
		public TreeListPaintHelper DefaultPaintHelper { get; set; } = new TreeListPaintHelper();
	}

	/// <summary>Draws a cell with its editor: a progress bar, an underlined link or plain text.</summary>
	public class TreeListPaintHelper
	{
		public virtual void DrawNodeCell(CustomDrawNodeCellEventArgs e)
		{
			Graphics g = e.Graphics;
			var bar = e.Editor as RepositoryItemProgressBar;
			if (bar != null)
			{
				double v;
				double.TryParse(Convert.ToString(e.CellValue), out v);
				double range = Math.Max(1, bar.Maximum - bar.Minimum);
				double frac = Math.Max(0, Math.Min(1, (v - bar.Minimum) / range));
				Rectangle rc = Rectangle.Inflate(e.Bounds, -2, -2);
				if (rc.Width <= 0 || rc.Height <= 0) return;
				g.FillRectangle(SystemBrushes.Window, rc);
				Rectangle fill = new Rectangle(rc.X, rc.Y, (int)(rc.Width * frac), rc.Height);
				if (fill.Width > 0)
				{
					using (var brush = new LinearGradientBrush(rc, bar.StartColor, bar.EndColor, bar.Appearance.GradientMode))
						g.FillRectangle(brush, fill);
				}
				g.DrawRectangle(SystemPens.ControlDark, rc.X, rc.Y, rc.Width - 1, rc.Height - 1);
				if (bar.ShowTitle)
				{
					Color text = bar.Appearance.Options.UseForeColor ? bar.Appearance.ForeColor : e.Appearance.ForeColor;
					TextRenderer.DrawText(g, string.Format("{0:0}%", v), e.Appearance.Font, rc, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
				}
				return;
			}
			Font font = e.Appearance.Font;
			Color color = e.Appearance.ForeColor;
			bool link = e.Editor is RepositoryItemHyperLinkEdit;
			if (link)
			{
				font = new Font(font, font.Style | FontStyle.Underline);
				color = Color.Blue;
			}
			TextRenderer.DrawText(g, e.CellText, font, Rectangle.Inflate(e.Bounds, -2, 0), color,
				TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
			if (link) font.Dispose();
		}
	}
}
