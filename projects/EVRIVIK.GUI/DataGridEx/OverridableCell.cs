using System;
using System.Drawing;
using System.Windows.Forms;

namespace EVRIVIK.GUI.DataGridEx
{
    /// <summary>
    /// Text column whose cell values can be overridden and are then shown in a distinct color.
    /// </summary>
    public class OverridableCell : ConditionallyEditableCell
    {
        #region Private fields
        /// <summary>
        /// Created on first Edit and reused for every later edit of this column, so it stays
        /// parented to the grid's edit container between edits.
        /// </summary>
        protected OvdTextBox txt;

        /// <summary>
        /// Exists only while a cell is in edit; a null context means no row is being edited, which
        /// IsEditing and RowEditing rely on.
        /// </summary>
        private class EditingContext {
            public int editRow; /// Holds row number of edited cell
            public bool wasChanged;     /// Holds the information about wheter a value of edited cell was changed
        }

        /// <summary>
        /// Replaced by a fresh context on each Edit and cleared by _finishEditing, so a stale row
        /// number never survives an ended edit.
        /// </summary>
        private EditingContext m_Editing;
        #endregion

        public OverridableCell()
            : base()
        {
        }


        #region Methods that allow derived classes to change behaviour
        /// <summary>
        /// Override this for a column to have different color for overrides.
        /// The default is to use the color for the entire grid (red without a grid).
        /// </summary>
        /// <returns></returns>
        protected virtual Color GetOverrideColor()
        {
            Grid g = this.ParentGridEx;
            return null != g ? g.OverrideColor : Color.Red;
        }

        /// <summary>
        /// Override this for a column to have different color for overrides.
        /// The default is to use the brush for the entire grid (red without a grid).
        /// </summary>
        /// <returns></returns>
        protected virtual Brush GetOverrideBrush()
        {
            Grid g = this.ParentGridEx;
            // A new brush is created on each call when the column has no grid, so callers without
            // a grid get an undisposed brush per paint.
            return null != g ? g.OverrideBrush : new SolidBrush(Color.Red);
        }
        #endregion

        /// <summary>
        /// Paint a Cell contents to a Graphics object
        /// </summary>
        /// <param name="g">Graphics Object to paint into</param>
        /// <param name="bounds">Cell Bounds to be used for painting</param>
        /// <param name="source">CurrencyManager object that we can obtain a DataRowView from</param>
        /// <param name="rowNum">Row within the CurrencyManager</param>
        /// <param name="backBrush">Background brush to use for painting the Cell</param>
        /// <param name="foreBrush">Foreground brush to use for painting the Cell</param>
        /// <param name="alignToRight">Specifies alignment</param>
        protected override void Paint(Graphics g, Rectangle bounds, CurrencyManager source, 
            int rowNum, Brush backBrush, Brush foreBrush, bool alignToRight)
        {
            // Selected rows keep the grid's selection brush so overridden text stays readable
            // against the highlight.
            if(false == ParentGridEx.IsSelected(rowNum) && IsOverriden(source, rowNum))
            {
                foreBrush = this.GetOverrideBrush();
            }

            base.Paint (g, bounds, source, rowNum, backBrush, foreBrush, alignToRight);
        }
        
        /// <summary>
        /// Enters editing mode
        /// </summary>
        /// <param name="source">CurrencyManager object that we can obtain a DataRowView from</param>
        /// <param name="rowNum">Row within the CurrencyManager.ListBoxControl.SelectedItems</param>
        /// <param name="bounds">Bounds to use for rendering the cell</param>
        /// <param name="readOnly">Specifies, whether a cell is to be edited or viewed</param>
        /// <param name="instantText">Not used</param>
        /// <param name="cellIsVisible">Usually == not readOnly</param>
        protected override void Edit(CurrencyManager source, int rowNum, 
            Rectangle bounds, bool readOnly, string instantText, bool cellIsVisible)
        {
            // Read-only cells return before base.Edit, so no edit context is created and Commit
            // for that row does nothing.
            if(readOnly || this.IsReadOnly(source, rowNum))
                return;

            // Base edit must run first because it positions and fills the inner TextBox that the
            // overlay copies location, size and text from.
            base.Edit (source, rowNum, bounds, readOnly, instantText, cellIsVisible);

            // Save editing row information
            this.m_Editing = new EditingContext();
            m_Editing.editRow = rowNum;
            m_Editing.wasChanged = false;

            // Create new OvdTextBox or use one of a previously created object
            if(null == this.txt)
            {
                // The override color is captured once here; later changes to the grid or column
                // color do not reach an existing text box.
                this.txt = new OvdTextBox(this.GetOverrideColor(), this);
            }

            // TextBox and OvdTextBox can not be nested => Move everything up one level
            txt.Parent = TextBox.Parent;

            // Move OvdTextBox directly over the TextBox control
            txt.Location = new Point(TextBox.Location.X, TextBox.Location.Y);
            txt.Size = new Size(TextBox.Size.Width, TextBox.Size.Height);
            
            // Recolored on every edit because the override state differs from row to row.
            txt.UpdateForeColor();

            // Turn off visibility of the TextBox created by DataGridTextBoxColumn
            TextBox.Visible = false;

            // The overlay starts from the text the base editor loaded and selects all of it, so
            // typing replaces the whole value.
            txt.Text = TextBox.Text;
            txt.SelectionStart = 0;
            txt.SelectionLength = this.txt.Text.Length;

            // Lets the grid-aware text box route keys to the grid while it stands in for the
            // hidden inner box.
            txt.SetDataGrid(ParentGrid);

            // Add Event Handlers
            txt.TextChanged += new EventHandler(OnTextChanged);
            
            // Move the control to the forside and focus it.
            txt.Visible = true;
            // Must come after Visible so the overlay sits above the hidden TextBox and receives
            // focus, not the grid.
            txt.BringToFront();
            txt.Focus();

            return;
        }

        /// <summary>
        /// Commits changes (when applicable) and ends editing mode
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="rowNum"></param>
        /// <returns></returns>
        protected override bool Commit(CurrencyManager dataSource, int rowNum)
        {
            // Rows other than the one in edit are accepted unchanged, and true is returned either
            // way so the grid never stays stuck in edit.
            if(rowNum == this.RowEditing)
            {
                // Save Changes
                if(null != this.m_Editing && m_Editing.wasChanged)
                {
                    // Only written when the user typed something, so merely entering and leaving a
                    // cell never turns a value into an override.
                    base.SetColumnValueAtRow(dataSource, rowNum, ValueToSet(dataSource, rowNum, txt.Text));
                }
                
                // Finish Editing
                ConcedeFocus();
            }

            return true;
        }

        /// <summary>
        /// Hook for derived columns to convert or validate the typed text; the default stores the
        /// raw string.
        /// </summary>
        protected virtual object ValueToSet(CurrencyManager dataSource, int rowNum, string strOverride)
        {
            // Default implementation
            return strOverride;
        }


        /// <summary>
        /// Finishs editing and hides the auxilliary controls inserted into 
        /// a container that covers the whole control area of the grid
        /// </summary>
        protected override void ConcedeFocus()
        {
            // Clearing the context and unhooking TextChanged must happen before the base hands
            // focus back, or focus changes could mark the edit as changed.
            _finishEditing();

            base.ConcedeFocus ();
        }

        /// <summary>
        /// Does only maintenance ops but no concess to the data grid.
        /// </summary>
        protected void _finishEditing()
        {
            // Nulling first makes any late TextChanged a no-op through the null check in
            // OnTextChanged.
            m_Editing = null;

            if(null == this.txt)
                return;

            //Remove Event Handler
            txt.TextChanged -= new EventHandler(OnTextChanged);
            // Hide the overlayed box
            this.txt.Visible = false;
        }

        /// <summary>
        /// Abort editing and close edit control
        /// </summary>
        /// <param name="rowNum">the row in edit</param>
        protected override void Abort(int rowNum)
        {
            // Clearing the flag means a later Commit for this row writes nothing, discarding the
            // typed text.
            if(this.RowEditing == rowNum)
            {
                // cancel the editing
                this.m_Editing.wasChanged = false;
                _finishEditing();
            }

            base.Abort (rowNum);
        }

        /// <summary>
        /// Event Handler for TextBox Event TextChanged
        /// Purpose is to record modification via user input
        /// </summary>
        /// <param name="sender">sender of this event</param>
        /// <param name="e">Event arguments</param>
        private void OnTextChanged(Object sender, EventArgs e)
        {
            // Ignores text set programmatically while the overlay is hidden, such as the initial
            // copy in Edit before it is shown.
            if(this.txt.Visible && null != m_Editing)
            {
                m_Editing.wasChanged = true;
            }
        }

        /// <summary>
        /// Called from the context menu; does nothing when no cell is in edit, since there is no
        /// row to reset.
        /// </summary>
        private void _RemoveOverride()
        {
            if(null == this.m_Editing)
                return;

            // Uses the edited row saved at Edit time rather than the grid's current row.
            RemoveOverride(this.DataSource, this.m_Editing.editRow);

            // Finish editing
            this.ConcedeFocus();
        }

        /// <summary>
        /// Derived columns reset the stored value to its non-overridden state here; the default
        /// changes nothing.
        /// </summary>
        protected virtual void RemoveOverride(CurrencyManager source, int rowNum)
        {
            // Do nothing
        }

        private bool _IsOverriden()
        {
            return null == this.m_Editing ? false : IsOverriden(this.DataSource, this.m_Editing.editRow);
        }

        protected virtual bool IsOverriden(CurrencyManager source, int rowNum)
        {
            return false;
        }

        public bool IsEditing
        {
            get
            {
                return null != this.m_Editing;
            }
        }

        public int RowEditing
        {
            get
            {
                // -1 when not editing, so it never matches a real row index in Commit or Abort.
                return IsEditing ? this.m_Editing.editRow : -1;
            }
        }

        /// <summary>
        /// Derived TextBox to filter the context menu and avoid OnMouseDown event
        /// (caused the editing to be stopped on MouseDown, opening the context menu)
        /// </summary>
        protected class OvdTextBox : DataGridTextBox
        {
            /// <summary>
            /// Context menu that offers resetting the override; it queries the cell each time
            /// rather than caching state.
            /// </summary>
            private OvdMenu m_Menu;

            public OvdTextBox(Color ovdColor, OverridableCell cl)
            {
                this.m_Menu = new OvdMenu(this, ovdColor, cl);
                BorderStyle = BorderStyle.None;
            }

            public void UpdateForeColor()
            {
                m_Menu.UpdateForeColor();
            }

            private class OvdMenu : OverrideMenu
            {
                private readonly OverridableCell cell;

                public OvdMenu(TextBox txt, Color ovdColor, OverridableCell cl) 
                    : base(txt, ovdColor)
                {
                    this.cell = cl;
                }

                protected override bool IsOverriden()
                {
                    // Without a cell the reset entry reports nothing to reset.
                    return null != cell ? cell._IsOverriden() : false;
                }

                protected override void RemoveOverride()
                {
                    if(null != cell)
                    {
                        cell._RemoveOverride();
                    }
                }
            }
        }
    }
}
