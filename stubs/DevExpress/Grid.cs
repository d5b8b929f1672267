// Stand-in for the DevExpress control library (XtraGrid), written from the project's calls: the grid is a WinForms DataGridView.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid
{
	public enum FormatConditionEnum { None, Equal }

	/// <summary>Gives the cells of Column whose value equals Value1 the font and colour of Appearance.</summary>
	public class StyleFormatCondition
	{
		public AppearanceObject Appearance { get; } = new AppearanceObject();
		public GridColumn Column { get; set; }
		public FormatConditionEnum Condition { get; set; }
		public object Value1 { get; set; }
	}

	public class GridLevelNode
	{
		public string RelationName { get; set; }
	}

	public class GridLevelTree
	{
		public List<GridLevelNode> Nodes { get; } = new List<GridLevelNode>();
	}

	public class EmbeddedNavigator
	{
		public Padding Margin { get; set; }
		public NavigatorButtonsTextLocation TextLocation { get; set; }
	}

	/// <summary>
	/// A DataGridView showing its DataSource through the columns of its main GridView. Row handles are
	/// the displayed row indexes.
	/// </summary>
	public class GridControl : DataGridView
	{
		readonly BindingSource m_Source = new BindingSource();
		readonly CheckEdit m_CellCheck = new CheckEdit();
		BaseView m_MainView;

		public GridControl()
		{
			AutoGenerateColumns = false;
			AllowUserToAddRows = false;
			AllowUserToDeleteRows = false;
			SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			BackgroundColor = SystemColors.Window;
		}

		public BaseView MainView
		{
			get { return m_MainView; }
			set { m_MainView = value; if (value != null) value.GridControl = this; SyncColumns(); }
		}

		public List<BaseView> ViewCollection { get; } = new List<BaseView>();
		public RepositoryItemCollection RepositoryItems { get; } = new RepositoryItemCollection();
		public GridLevelTree LevelTree { get; } = new GridLevelTree();
		public EmbeddedNavigator EmbeddedNavigator { get; } = new EmbeddedNavigator();
		public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
		public ToolTipController ToolTipController { get; set; }

		public new object DataSource
		{
			get { return m_Source.DataSource; }
			set
			{
				m_Source.DataSource = value;
				base.DataSource = m_Source;
				SyncColumns();
			}
		}

		GridView View { get { return m_MainView as GridView; } }

		/// <summary>Builds one DataGridView column per visible GridColumn, in VisibleIndex order.</summary>
		internal void SyncColumns()
		{
			GridView view = View;
			if (view == null) return;
			Columns.Clear();
			RowHeadersVisible = view.OptionsView.ShowIndicator;
			if (view.OptionsView.RowAutoHeight) AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
			foreach (GridColumn col in view.Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex))
			{
				DataGridViewColumn dc;
				if (col.ColumnEdit is RepositoryItemCheckEdit) dc = new DataGridViewCheckBoxColumn();
				else if (col.ColumnEdit is RepositoryItemPictureEdit) dc = new DataGridViewImageColumn();
				else dc = new DataGridViewTextBoxColumn();
				if (col.ColumnEdit is RepositoryItemMemoEdit) dc.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
				dc.Name = col.Name ?? col.FieldName;
				dc.DataPropertyName = col.FieldName;
				dc.HeaderText = col.OptionsColumn.ShowCaption ? col.Caption : "";
				if (col.Width > 0) dc.Width = col.Width;
				dc.ReadOnly = col.ColumnEdit is RepositoryItemCheckEdit || !(view.OptionsBehavior.Editable && col.OptionsColumn.AllowEdit);
				dc.SortMode = col.OptionsColumn.AllowSort == DefaultBoolean.False ? DataGridViewColumnSortMode.NotSortable : DataGridViewColumnSortMode.Automatic;
				dc.Tag = col;
				Columns.Add(dc);
			}
			ApplySort();
		}

		/// <summary>Sorts the rows by the view's SortInfo where the data source can sort.</summary>
		internal void ApplySort()
		{
			GridView view = View;
			if (view == null || m_Source.DataSource == null || !m_Source.SupportsAdvancedSorting) return;
			PropertyDescriptorCollection props = m_Source.GetItemProperties(null);
			string sort = string.Join(", ", view.SortInfo
				.Where(s => s.Column != null && props.Find(s.Column.FieldName, true) != null)
				.Select(s => s.Column.FieldName + (s.SortOrder == ColumnSortOrder.Descending ? " DESC" : " ASC")));
			if (sort.Length > 0) m_Source.Sort = sort;
		}

		internal GridColumn ColumnAt(int index) { return index < 0 ? null : Columns[index].Tag as GridColumn; }

		internal object GetCellValue(int row, string field)
		{
			if (row < 0 || row >= Rows.Count) return null;
			object item = Rows[row].DataBoundItem;
			PropertyDescriptor pd = item == null ? null : TypeDescriptor.GetProperties(item).Find(field, true);
			if (pd != null) return pd.GetValue(item);
			DataGridViewColumn dc = Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.DataPropertyName == field);
			return dc == null ? null : Rows[row].Cells[dc.Index].Value;
		}

		internal void SetCellValue(int row, string field, object value)
		{
			if (row < 0 || row >= Rows.Count) return;
			object item = Rows[row].DataBoundItem;
			PropertyDescriptor pd = item == null ? null : TypeDescriptor.GetProperties(item).Find(field, true);
			if (pd != null) pd.SetValue(item, value);
			else
			{
				DataGridViewColumn dc = Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.DataPropertyName == field);
				if (dc != null) Rows[row].Cells[dc.Index].Value = value;
			}
			InvalidateRow(row);
		}

		/// <summary>
		/// A click on a check cell flips its value and reports it through the column's CheckEdit item. The
		/// grid's own toggling is off (the column is read-only) so that it works alike on every runtime.
		/// </summary>
		protected override void OnCellContentClick(DataGridViewCellEventArgs e)
		{
			base.OnCellContentClick(e);
			GridColumn col = ColumnAt(e.ColumnIndex);
			var item = col?.ColumnEdit as RepositoryItemCheckEdit;
			if (item == null || e.RowIndex < 0 || !View.OptionsBehavior.Editable || !col.OptionsColumn.AllowEdit) return;
			object value = GetCellValue(e.RowIndex, col.FieldName);
			bool on = !(value is bool && (bool)value);
			SetCellValue(e.RowIndex, col.FieldName, on);
			m_CellCheck.Checked = on;
			item.RaiseCheckedChanged(m_CellCheck);
		}

		protected override void OnCellFormatting(DataGridViewCellFormattingEventArgs e)
		{
			base.OnCellFormatting(e);
			GridColumn col = ColumnAt(e.ColumnIndex);
			if (View == null || col == null) return;
			foreach (StyleFormatCondition fc in View.FormatConditions)
			{
				if (fc.Column != col || fc.Condition != FormatConditionEnum.Equal || !Equals(Convert.ToString(e.Value), Convert.ToString(fc.Value1))) continue;
				if (fc.Appearance.Options.UseFont) e.CellStyle.Font = fc.Appearance.Font;
				if (fc.Appearance.Options.UseForeColor) e.CellStyle.ForeColor = fc.Appearance.ForeColor;
			}
		}

		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			View?.RaiseClick();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			ToolTipController?.ShowFor(this, e.Location);
		}
	}
}

namespace DevExpress.XtraGrid.Columns
{
	public class OptionsColumn
	{
		public bool AllowEdit { get; set; } = true;
		public bool AllowFocus { get; set; } = true;
		public bool AllowMove { get; set; } = true;
		public DefaultBoolean AllowSort { get; set; } = DefaultBoolean.Default;
		public bool ShowInCustomizationForm { get; set; } = true;
		public bool ShowCaption { get; set; } = true;
	}

	public class OptionsColumnFilter
	{
		public bool AllowAutoFilter { get; set; } = true;
	}

	/// <summary>A column of a GridView: the FieldName it shows, its caption, place and editor.</summary>
	public class GridColumn
	{
		bool m_Visible;
		internal GridView View;

		public string Name { get; set; }
		public string Caption { get; set; } = "";
		public string FieldName { get; set; } = "";
		public RepositoryItem ColumnEdit { get; set; }
		public int VisibleIndex { get; set; } = -1;
		public int Width { get; set; }
		public StringAlignment ImageAlignment { get; set; }
		public AppearanceObject AppearanceCell { get; } = new AppearanceObject();
		public OptionsColumn OptionsColumn { get; } = new OptionsColumn();
		public OptionsColumnFilter OptionsFilter { get; } = new OptionsColumnFilter();

		public bool Visible
		{
			get { return m_Visible; }
			set { m_Visible = value; View?.GridControl?.SyncColumns(); }
		}
	}

	public class GridColumnCollection : Collection<GridColumn>
	{
		readonly GridView m_View;
		internal GridColumnCollection(GridView view) { m_View = view; }

		public GridColumn this[string fieldName] { get { return this.FirstOrDefault(c => c.FieldName == fieldName); } }

		public void AddRange(GridColumn[] columns) { foreach (var c in columns) Add(c); }

		protected override void InsertItem(int index, GridColumn item)
		{
			base.InsertItem(index, item);
			item.View = m_View;
		}
	}

	public class GridColumnSortInfo
	{
		public GridColumnSortInfo(GridColumn column, ColumnSortOrder sortOrder) { Column = column; SortOrder = sortOrder; }
		public GridColumn Column { get; }
		public ColumnSortOrder SortOrder { get; }
	}

	public class GridColumnSortInfoCollection : Collection<GridColumnSortInfo>
	{
		readonly GridView m_View;
		internal GridColumnSortInfoCollection(GridView view) { m_View = view; }

		public void Add(GridColumn column, ColumnSortOrder sortOrder) { Add(new GridColumnSortInfo(column, sortOrder)); }
		public void AddRange(GridColumnSortInfo[] infos) { foreach (var i in infos) Add(i); }

		protected override void InsertItem(int index, GridColumnSortInfo item)
		{
			base.InsertItem(index, item);
			m_View.GridControl?.ApplySort();
		}
	}
}

namespace DevExpress.XtraGrid.Views.Base
{
	public class BaseView : Component, ISupportInitialize
	{
		public string Name { get; set; }
		public GridControl GridControl { get; set; }
		public event EventHandler Click;
		internal void RaiseClick() { Click?.Invoke(this, EventArgs.Empty); }
		void ISupportInitialize.BeginInit() { }
		void ISupportInitialize.EndInit() { }
	}
}

namespace DevExpress.XtraGrid.Views.Grid
{
	using DevExpress.XtraGrid.Views.Grid.ViewInfo;

	public class GridViewAppearances
	{
		public AppearanceObject Row { get; } = new AppearanceObject();
	}

	public class GridOptionsBehavior { public bool Editable { get; set; } = true; }

	public class GridOptionsCustomization
	{
		public bool AllowColumnMoving { get; set; } = true;
		public bool AllowFilter { get; set; } = true;
		public bool AllowGroup { get; set; } = true;
		public bool AllowSort { get; set; } = true;
	}

	public class GridOptionsMenu { public bool EnableColumnMenu { get; set; } = true; }
	public class GridOptionsNavigation { public bool AutoFocusNewRow { get; set; } }

	public class GridOptionsSelection
	{
		public bool EnableAppearanceFocusedCell { get; set; } = true;
		public bool EnableAppearanceFocusedRow { get; set; } = true;
	}

	public class GridOptionsView
	{
		public bool RowAutoHeight { get; set; }
		public bool ShowAutoFilterRow { get; set; }
		public bool ShowGroupPanel { get; set; } = true;
		public bool ShowIndicator { get; set; } = true;
		public bool ShowPreview { get; set; }
	}

	/// <summary>The columns, options and row access of a GridControl.</summary>
	public class GridView : BaseView
	{
		public GridView()
		{
			Columns = new GridColumnCollection(this);
			SortInfo = new GridColumnSortInfoCollection(this);
		}

		public GridColumnCollection Columns { get; }
		public GridColumnSortInfoCollection SortInfo { get; }
		public List<StyleFormatCondition> FormatConditions { get; } = new List<StyleFormatCondition>();
		public GridViewAppearances Appearance { get; } = new GridViewAppearances();
		public Rectangle CustomizationFormBounds { get; set; }
		public string PreviewFieldName { get; set; }
		public int PreviewLineCount { get; set; }
		public GridOptionsBehavior OptionsBehavior { get; } = new GridOptionsBehavior();
		public GridOptionsCustomization OptionsCustomization { get; } = new GridOptionsCustomization();
		public GridOptionsMenu OptionsMenu { get; } = new GridOptionsMenu();
		public GridOptionsNavigation OptionsNavigation { get; } = new GridOptionsNavigation();
		public GridOptionsSelection OptionsSelection { get; } = new GridOptionsSelection();
		public GridOptionsView OptionsView { get; } = new GridOptionsView();

		public int RowCount { get { return GridControl?.Rows.Count ?? 0; } }

		/// <summary>The row of the current cell, or -1.</summary>
		public int FocusedRowHandle { get { return GridControl?.CurrentCell?.RowIndex ?? -1; } }

		public object GetRowCellValue(int rowHandle, string fieldName) { return GridControl?.GetCellValue(rowHandle, fieldName); }
		public void SetRowCellValue(int rowHandle, string fieldName, object value) { GridControl?.SetCellValue(rowHandle, fieldName, value); }

		public GridHitInfo CalcHitInfo(Point pt)
		{
			var info = new GridHitInfo();
			DataGridView.HitTestInfo hit = GridControl.HitTest(pt.X, pt.Y);
			if (hit.Type == DataGridViewHitTestType.Cell)
			{
				info.InRowCell = true;
				info.RowHandle = hit.RowIndex;
				info.Column = GridControl.ColumnAt(hit.ColumnIndex);
				info.ColumnIndex = hit.ColumnIndex;
			}
			return info;
		}

		public void InvalidateHitObject(GridHitInfo info)
		{
			if (info.InRowCell) GridControl.InvalidateCell(info.ColumnIndex, info.RowHandle);
		}

		public void RefreshRowCell(int rowHandle, GridColumn column)
		{
			for (int i = 0; i < GridControl.Columns.Count; i++)
			{
				if (GridControl.ColumnAt(i) == column) GridControl.InvalidateCell(i, rowHandle);
			}
		}
	}
}

namespace DevExpress.XtraGrid.Views.Grid.ViewInfo
{
	using DevExpress.XtraGrid.Columns;

	public class GridHitInfo
	{
		public bool InRowCell { get; internal set; }
		public int RowHandle { get; internal set; } = -1;
		public GridColumn Column { get; internal set; }
		internal int ColumnIndex;
	}
}

// Namespaces that the project imports without using a type from them.
namespace DevExpress.XtraGrid.StyleFormatConditions { internal static class NamespaceMarker { } }
namespace DevExpress.XtraGrid.Drawing { internal static class NamespaceMarker { } }
namespace DevExpress.XtraGrid.Registrator { internal static class NamespaceMarker { } }
namespace DevExpress.XtraGrid.Views.Base.Handler { internal static class NamespaceMarker { } }
namespace DevExpress.XtraGrid.Views.Grid.Drawing { internal static class NamespaceMarker { } }
namespace DevExpress.XtraGrid.Views.Grid.Handler { internal static class NamespaceMarker { } }
