using System.ComponentModel;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace EVRIVIK.GUI.DataGridEx
{
    /// <summary>
    /// This Data Grid extends the capabilities of standard .Net DataGrid.
    /// To do so, it acts largely as Controller of the shown data.
    /// It assumes that it is bound to a collection (IList interface).
    /// </summary>
    public class Grid : DataGrid
    {
        private bool m_DrawCurrentCell = true;
        private Pen m_CurrentCellPen = new Pen(Color.Black);
        private Color m_OverrideColor = Color.Red;
        private Brush m_OverrideBrush = new SolidBrush(Color.Red);
        
        // ReadOnly Color (default: lightyellow)
        private Color m_ReadOnlyColor = Color.LightYellow;
        private Brush m_ReadOnlyBrush = new SolidBrush(Color.LightYellow);

        public bool DrawCurrentCell
        {
            get
            {               
                return m_DrawCurrentCell;
            }
            set
            {
                m_DrawCurrentCell = value;
                Invalidate();
            }
        }
        
        public Color CurrentCellColor
        {
            get
            {
                return null != m_CurrentCellPen ? m_CurrentCellPen.Color : Color.Black;
            }
            set
            {
                m_CurrentCellPen = new Pen(value);
                Invalidate();
            }
        }
        
        public Pen CurrentCellPen
        {
            get
            {
                return m_CurrentCellPen;
            }
            set
            {
                m_CurrentCellPen = value;
                Invalidate();
            }
        }

        protected override void OnPaint( PaintEventArgs pe ) 
        {
            // Calling the base class OnPaint
            base.OnPaint (pe);

            // Mark the current cell
            if (!DesignMode)
            {
                // The frame is drawn only on cells that may take focus, so read-only cells never
                // look current.
                if(CanHaveFocus(this.CurrentCell) && this.m_DrawCurrentCell)
                {
                    pe.Graphics.DrawRectangle(this.m_CurrentCellPen, GetCurrentCellBounds());
                }
            }
            
            return;
        }

        public Color OverrideColor
        {
            get
            {
                return this.m_OverrideColor;
            }
            set
            {
                this.m_OverrideColor = value;
                // Setting the color replaces the brush; setting OverrideBrush afterwards can make
                // the two disagree.
                this.m_OverrideBrush = new SolidBrush(this.m_OverrideColor);
                Invalidate();
            }
        }

        public Brush OverrideBrush
        {
            get
            {
                return this.m_OverrideBrush;
            }
            set
            {
                this.m_OverrideBrush = value;
                Invalidate();
            }
        }

        public Color ReadOnlyCellColor
        {
            get
            {
                return this.m_ReadOnlyColor;
            }
            set
            {
                this.m_ReadOnlyColor = value;
                // Setting the color replaces the brush; setting ReadOnlyBrush afterwards can make
                // the two disagree.
                this.m_ReadOnlyBrush = new SolidBrush(this.m_ReadOnlyColor);
                Invalidate();
            }
        }

        public Brush ReadOnlyBrush
        {
            get
            {
                return this.m_ReadOnlyBrush;
            }
            set
            {
                this.m_ReadOnlyBrush = value;
                Invalidate();
            }
        }

        // Retains the last valid cell
        DataGridCell m_PrevCell = new DataGridCell(-1, -1);


        /// <summary>
        /// This will subvert the grid default behaviour with respect to opening the cell
        /// editor if the user presses a key over a cell.
        /// </summary>
        /// <param name="kpe"></param>
        protected override void OnKeyPress(KeyPressEventArgs kpe)
        {
            // suppress
        }

        /// <summary>
        /// Uses the first table style only; returns null for columns that are not extended styles,
        /// which callers treat as always focusable.
        /// </summary>
        protected DataGridExColumnStyle GetExtendedColumn(int column)
        {
            DataGridColumnStyle extColumn = TableStyles[0].GridColumnStyles[column];
            DataGridExColumnStyle cst = null;
            try
            {
                cst = (DataGridExColumnStyle) extColumn;
            }
            catch(System.Exception)
            {
            }
            return cst;
        }

        public virtual int GetEffectiveWidth()
        {
            int colCount = TableStyles[0].GridColumnStyles.Count;
            int rowHeaderWidth = TableStyles[0].RowHeaderWidth;
            int vertScrollbarWidth = SystemInformation.VerticalScrollBarWidth;
            // Two pixels of border per column plus one more pair; with 4 columns that is 10
            // pixels.
            int border = 2 * (colCount + 1);
            return Width - border - rowHeaderWidth - vertScrollbarWidth;
        }


        /// <summary>
        /// This is a facade method that accepts a collection of objects (ie. ArrayList)
        /// and uses it to set up a list binding for the grid.
        /// The grid will then show the objects in the list (if you have set up the Grid appropriately).
        /// </summary>
        /// <param name="lst">The collection to bind to</param>
        public void BindList(IList lst)
        {
            // The old binding is cleared first so a null list leaves the grid empty.
            this.SetDataBinding(null, null);

            if (lst != null)
            {
                // Set data binding to the object
                SetDataBinding(lst, null);
                CurrencyMgr.Refresh();
                // Row headers are hidden for an empty list.
                TableStyles[0].RowHeadersVisible = (lst.Count > 0);
            }
        }

        public CurrencyManager CurrencyMgr
        {
            get
            {
                object o = this.BindingContext[DataSource, DataMember];
                return null == o ? null : (o as CurrencyManager);
            }
        }

        public IList RowList
        {
            get
            {
                CurrencyManager cmgr = this.CurrencyMgr;
                if(null == cmgr)
                    return null;
                
                // Note that cmgr.List returns inherited members of IList
                // which have no meaning in such situation.
                // Cast them to IList to retain our raw data.
                IList lst = (IList) cmgr.List;
                return null == lst ? null : lst;
            }
        }

        /// <summary>
        /// Throws when rowNum is outside the bound list.
        /// </summary>
        public object Record(int rowNum)
        {
            IList rows = this.RowList;
            return null == rows ? null : rows[rowNum];
        }

        protected bool CanHaveFocus(DataGridCell cell)
        {	
            if(cell.RowNumber <= -1 || cell.ColumnNumber <= -1)
                return false;

            return CanHaveFocus(cell.RowNumber, cell.ColumnNumber);
        }

        protected virtual bool CanHaveFocus(int rowNum, int columnNum)
        {	
            DataGridExColumnStyle cst = GetExtendedColumn(columnNum);
            return (null != cst ? cst.CanHaveFocus(rowNum) : true);
        }

        /// <summary>
        /// Method to check if the current cell is valid and to modify it accordingly
        /// </summary>
        /// <returns>true if the state is valid</returns>
        protected bool AdjustCurrentCell()
        {			
            if(null == DataSource)
                return false;

            // Assumes DataSource is an IList, as BindList sets it; any other source throws here.
            if ( ((IList) DataSource).Count == 0 )
                return false;

            DataGridExColumnStyle cst = GetExtendedColumn(CurrentCell.ColumnNumber);
            if(null != cst)
            {
                // Check if the current cell is valid for focus (may be invalid for certain rows)
                if(!cst.CanHaveFocus(CurrentCell.RowNumber))
                {
                    // Ups, deal with the invalid cell focus
                    if(m_PrevCell.ColumnNumber == -1 || m_PrevCell.RowNumber == -1)
                    {
                        // Prev cell is also invalid
                        // use brute force to find a valid one
                        for(int col = 1; col < TableStyles[0].GridColumnStyles.Count; ++col)
                        {			
                            if(CanHaveFocus(CurrentCell.RowNumber, col))
                            {
                                CurrentCell = new DataGridCell(CurrentCell.RowNumber, col);
                                return false; // Don't fire "CurrentCellChanged" event
                            }
                        }
                    }
                    else
                    {
                        int rowDif = m_PrevCell.RowNumber - CurrentCell.RowNumber;
                        int colDif = m_PrevCell.ColumnNumber - CurrentCell.ColumnNumber;

                        // A diagonal move is undone by returning to the last valid cell.
                        if(rowDif != 0 && colDif != 0)
                        {
                            // Not changing using the default behaviour
                            CurrentCell = m_PrevCell;
                        }
                        else
                        {
                            // Try to get the last valid cell in the grid
                            if(rowDif == 0)
                            { // Same row
                                if(colDif < 0)
                                { // Gonna move right
                                    for(int col = CurrentCell.ColumnNumber + 1; col < TableStyles[0].GridColumnStyles.Count; ++col)
                                    {			
                                        if(CanHaveFocus(CurrentCell.RowNumber, col))
                                        {
                                            CurrentCell = new DataGridCell(CurrentCell.RowNumber, col);
                                            return false; // Don't fire "CurrentCellChanged" event
                                        }
                                    }
                                }
                                else
                                { // Gonna move left
                                    for(int col = CurrentCell.ColumnNumber - 1; col >= 0 ; --col)
                                    {			
                                        if(CanHaveFocus(CurrentCell.RowNumber, col))
                                        {
                                            CurrentCell = new DataGridCell(CurrentCell.RowNumber, col);
                                            return false; // Don't fire "CurrentCellChanged" event
                                        }
                                    }
                                }
                            }
                            else
                            { // Same column
                                if(rowDif < 0)
                                { // Gonna move down	
                                    for(int row = CurrentCell.RowNumber + 1; row < ((IList) DataSource).Count; ++row)
                                    {
                                        if(cst.CanHaveFocus(row))
                                        {
                                            CurrentCell = new DataGridCell(row, CurrentCell.ColumnNumber);
                                            return false; // Don't fire "CurrentCellChanged" event
                                        }
                                    }
                                }
                                else
                                { // Gonna move up
                                    for(int row = CurrentCell.RowNumber - 1;  row >= 0 ; --row)
                                    {
                                        if(cst.CanHaveFocus(row))
                                        {
                                            CurrentCell = new DataGridCell(row, CurrentCell.ColumnNumber);
                                            return false; // Don't fire "CurrentCellChanged" event
                                        }
                                    }
                                }
                            }
                            // When no focusable cell lies in the direction of travel, the last
                            // valid cell is restored.
                            CurrentCell = m_PrevCell;
                        }
                    }

                    // Returns false after redirecting, so the base event is raised only once the
                    // next change lands on a valid cell.
                    return false;
                }
            }

            // Ok, remember the current cell
            m_PrevCell = CurrentCell;
            return true;
        }

        protected override void OnCurrentCellChanged(System.EventArgs e)
        {
            if(AdjustCurrentCell())
            {
                base.OnCurrentCellChanged (e);
            }
        }

        protected override void OnGotFocus(System.EventArgs e)
        {
            // do nothing
        }
    }
}
