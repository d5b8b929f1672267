/*
 * Edits a grid cell by laying a drop-down list over the current cell, in place of the grid's text
 * box. Edit records the row and CurrencyManager, places the combo over the current cell's bounds,
 * fills its items and preselects the row's item, then shows and focuses it. A user selection marks
 * the column as editing, and each index change is reported to the optional callback. The chosen
 * value goes back to the row through ValueToSet, either from Commit or when the combo loses focus.
 * Derived classes supply the items, the preselection and the stored value through the virtual
 * methods.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EVRIVIK.GUI.DataGridEx
{
    /// <summary>
    /// Notifies about a value being chosen in the drop-down list of a row.
    /// </summary>
    public delegate void ComboValueChanged(int changingRow, object newValue);

    /// <summary>
    /// Data grid column that edits its values with a drop-down list.
    /// </summary>
    public class DataGridComboBoxColumn : ConditionallyEditableCell
    {
        #region Private fields
        /// <summary>
        /// Stored by Edit so that LeaveComboBox, which gets no row arguments, can commit to the row
        /// being edited.
        /// </summary>
        private CurrencyManager     _source;
        private int                 _rowNum;
        protected NoKeyUpCombo       ColumnComboBox;
        private bool                _isEditing;
        private ComboValueChanged   _valueChanging;
        /// <summary>
        /// Set by SetPossibleValues; once true, FillCombo stops asking GetPossibleValues, so the
        /// items stay as given.
        /// </summary>
        private bool        possibleValuesCached;
        #endregion

        #region Constructor
        /// <summary>
        /// valueChanging may be null, and then index changes are not reported; DropDownList limits
        /// the text to one of the items.
        /// </summary>
        public DataGridComboBoxColumn(ComboValueChanged valueChanging)
            : base() 
        {
            _valueChanging  = valueChanging;
            ColumnComboBox = new NoKeyUpCombo();
            ColumnComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            ColumnComboBox.Leave += new EventHandler(LeaveComboBox);
            ColumnComboBox.SelectedIndexChanged += new EventHandler(ComboIndexChanged);
            // SelectionChangeCommitted is raised only for a user's choice, so the preselection
            // made by InitComboItem does not count as an edit.
            ColumnComboBox.SelectionChangeCommitted += new EventHandler(ComboStartEditing);
        }
        #endregion

        private void ComboStartEditing(object sender, EventArgs e)
        {
            _isEditing = true;
            base.ColumnStartedEditing((Control) sender);
        }

        /// <summary>
        /// Also runs when the index is changed from code, such as the preselection in
        /// InitComboItem; the row reported is the one last passed to Edit.
        /// </summary>
        private void ComboIndexChanged(object sender, EventArgs e)
        {
            if (_valueChanging != null)
                _valueChanging(_rowNum, ColumnComboBox.Text);
        }

        /// <summary>
        /// Writes to the row only if the user picked a value since the last commit; otherwise the
        /// combo is just hidden and the data is left as it was.
        /// </summary>
        private void LeaveComboBox(object sender, EventArgs e)
        {
            if(_isEditing)
            {
                CommitComboChanges(_source, _rowNum);
                this.Invalidate();
            }

            ColumnComboBox.Hide();
        }

        /// <summary>
        /// Opens the drop-down list for editing the cell.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="rowNum"></param>
        /// <param name="bounds"></param>
        /// <param name="readOnly"></param>
        /// <param name="instantText"></param>
        /// <param name="cellIsVisible"></param>
        protected override void Edit(CurrencyManager source, int rowNum, Rectangle bounds, bool readOnly, string instantText, bool cellIsVisible)
        {
            // Read-only cells, whether for the whole grid or per row, never show the combo.
            if(readOnly || this.IsReadOnly(source, rowNum))
                return;

            base.Edit(source, rowNum, bounds, readOnly, instantText, cellIsVisible);

            _rowNum = rowNum;
            _source = source;
            // TextBox and ComboBox can not be nested => Move everything up one level
            ColumnComboBox.Parent = this.TextBox.Parent;
            // Uses the grid's current-cell bounds rather than the bounds argument, raised by one
            // pixel.
            Rectangle rect = ParentGrid.GetCurrentCellBounds();
            ColumnComboBox.Location = new Point(rect.Location.X, rect.Location.Y - 1);
            ColumnComboBox.Size = rect.Size;
            // Re-attaches the handler so only one stays attached, as from the constructor.
            ColumnComboBox.SelectedIndexChanged -= new EventHandler(ComboIndexChanged);
            ColumnComboBox.SelectedIndexChanged += new EventHandler(ComboIndexChanged);
            TextBox.Visible = false;

            // Items must be filled first, because InitComboItem looks the selection up among them.
            FillCombo();
            InitComboItem(source, rowNum);

            ColumnComboBox.Visible = true;
            ColumnComboBox.BringToFront();
            ColumnComboBox.Focus();

            return;
        }

        /// <summary>
        /// Commits changes and ends editing mode
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="rowNum"></param>
        /// <returns></returns>
        protected override bool Commit(CurrencyManager dataSource, int rowNum)
        {
            // Always reports success, and writes only when a selection is pending.
            if (_isEditing)
                CommitComboChanges(dataSource, rowNum);

            return true;
        }

        protected void CommitComboChanges(CurrencyManager dataSource, int rowNum)
        {
            // Cleared before writing so that a following Leave or Commit does not write the same
            // value again.
            _isEditing = false;
            // With the default ValueToSet, choosing the item "B" stores the string "B".
            SetColumnValueAtRow(dataSource, rowNum, ValueToSet(dataSource, rowNum, ColumnComboBox.Text, ColumnComboBox.SelectedIndex, ColumnComboBox.SelectedItem));
        }

        public void SetPossibleValues(object[] values)
        {
            _FillCombo(values);
            this.possibleValuesCached = true;
        }

        /// <summary>
        /// The default returns false, so the existing items are kept; an override returning true
        /// refills the list on every Edit until SetPossibleValues is called.
        /// </summary>
        protected virtual bool GetPossibleValues(out object[] values)
        {
            values = null;
            return false;
        }

        protected virtual object GetSelection(CurrencyManager dataSource, int rowNum)
        {
            return null;
        }

        /// <summary>
        /// Overrides can store the index or the item instead of the shown text.
        /// </summary>
        protected virtual object ValueToSet(CurrencyManager dataSource, int rowNum, string strComboText, int selectedIndex, object selectedItem)
        {
            return strComboText; // default implementation;
        }

        protected void FillCombo()
        {
            if(false == this.possibleValuesCached)
            {
                object[] obj = null;

                if (this.GetPossibleValues(out obj))
                {
                    _FillCombo(obj);
                }
            }
        }

        protected void InitComboItem(CurrencyManager dataSource, int rowNum)
        {
            // A null result or an item not in the list leaves the combo's previous selection in
            // place.
            object selectedItem = this.GetSelection(dataSource, rowNum);
            if(null != selectedItem)
            {
                int index = ColumnComboBox.Items.IndexOf(selectedItem);
                if(index != -1)
                {
                    ColumnComboBox.SelectedItem = ColumnComboBox.Items[index];
                }
            }
        }

        /// <summary>
        /// Replaces all items, in the given order.
        /// </summary>
        private void _FillCombo(object[] values)
        {
            ColumnComboBox.Items.Clear();
            ColumnComboBox.Items.AddRange(values);
        }
    }
}
