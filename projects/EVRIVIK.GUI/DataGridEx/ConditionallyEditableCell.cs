using System.Drawing;
using System.Windows.Forms;

namespace EVRIVIK.GUI.DataGridEx
{
    /// <summary>
    /// Text column whose cells may be read-only row by row. A read-only cell never takes focus and
    /// is painted with the Grid's read-only brush.
    /// </summary>
    public class ConditionallyEditableCell : DataGridExColumnStyle
    {
        /// <summary>
        /// Derived columns decide per row; the default follows the column's ReadOnly.
        /// </summary>
        protected virtual bool IsReadOnly(CurrencyManager source, int rowNum)
        {
            return ReadOnly;
        }

        public override bool CanHaveFocus(int rowNum)
        {
            return !IsReadOnly(DataSource, rowNum);
        }

        /// <summary>
        /// The grid of the table style holding this column; null before the column is added.
        /// </summary>
        protected DataGrid ParentGrid
        {
            get
            {
                return null != DataGridTableStyle ? DataGridTableStyle.DataGrid : null;
            }
        }

        protected Grid ParentGridEx
        {
            get
            {
                return ParentGrid as Grid;
            }
        }

        /// <summary>
        /// The currency manager of the grid's binding; null while the grid is not bound.
        /// </summary>
        protected CurrencyManager DataSource
        {
            get
            {
                DataGrid g = ParentGrid;
                return null == g || null == g.DataSource ? null : g.BindingContext[g.DataSource, g.DataMember] as CurrencyManager;
            }
        }

        protected override void Paint(Graphics g, Rectangle bounds, CurrencyManager source,
            int rowNum, Brush backBrush, Brush foreBrush, bool alignToRight)
        {
            Grid grid = ParentGridEx;
            if(null != grid && false == grid.IsSelected(rowNum) && IsReadOnly(source, rowNum))
            {
                backBrush = grid.ReadOnlyBrush;
            }

            base.Paint(g, bounds, source, rowNum, backBrush, foreBrush, alignToRight);
        }
    }
}
