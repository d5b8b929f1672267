using System;
using System.Drawing;
using System.Windows.Forms;

namespace EVRIVIK.GUI.DataGridEx
{
    /// <summary>
    /// Notifies about a date being chosen in the date picker of a row.
    /// </summary>
    public delegate void DateTimePickerValueChanged(int changingRow, object newValue);

    /// <summary>
    /// Data grid column that edits its values with a date picker.
    /// </summary>
    public class DataGridDateTimePickerColumn : ConditionallyEditableCell
    {
        #region Private fields
        /// <summary>
        /// Source and row of the last Edit call; LeaveDateTimePicker commits into these because the
        /// Leave event carries no row.
        /// </summary>
        private CurrencyManager _source;
        private int _rowNum;
        protected NoKeyUpDateTimePicker ColumnDateTime;
        private bool _isEditing;
        private DateTimePickerValueChanged _valueChanging;
        #endregion

        #region Constructor
        public DataGridDateTimePickerColumn(DateTimePickerValueChanged valueChanging)
            : base() 
        {
            _valueChanging = valueChanging;
            ColumnDateTime = new NoKeyUpDateTimePicker();
            ColumnDateTime.Value = DateTime.Today;
            ColumnDateTime.Leave += new EventHandler(LeaveDateTimePicker);
            // Any value change, including the text assignment in Edit, marks the cell as edited;
            // the order puts the flag before the consumer is notified.
            ColumnDateTime.ValueChanged += new EventHandler(StartEditing);
            ColumnDateTime.ValueChanged += new EventHandler(NotifyConsumer);
        }
        #endregion

        private void StartEditing(object sender, EventArgs e)
        {
            _isEditing = true;
            base.ColumnStartedEditing((Control) sender);
        }

        private void NotifyConsumer(object sender, EventArgs e)
        {
            if (_valueChanging != null)
                _valueChanging(_rowNum, ColumnDateTime.Value);
        }

        private void LeaveDateTimePicker(object sender, EventArgs e)
        {
            if(_isEditing)
            {
                CommitDateTimeChanges(_source, _rowNum);
                this.Invalidate();
            }

            ColumnDateTime.Hide();
        }

        /// <summary>
        /// Opens the date picker for editing the cell.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="rowNum"></param>
        /// <param name="bounds"></param>
        /// <param name="readOnly"></param>
        /// <param name="instantText"></param>
        /// <param name="cellIsVisible"></param>
        protected override void Edit(CurrencyManager source, int rowNum, Rectangle bounds, 
            bool readOnly, string instantText, bool cellIsVisible)
        {
            if(readOnly || this.IsReadOnly(source, rowNum))
                return;

            base.Edit (source, rowNum, bounds, readOnly, instantText, cellIsVisible);
            _rowNum = rowNum;
            _source = source;
            // TextBox and DateTimePicker can not be nested => Move everything up one level
            ColumnDateTime.Parent = this.TextBox.Parent;
            // The picker is a little wider and shorter than the text box; offsets are X-2, Y-3,
            // width+5, height-4.
            ColumnDateTime.Location = new Point(TextBox.Location.X - 2 /* Adjusting X location a bit offset to left */, TextBox.Location.Y - 3);
            ColumnDateTime.Size = new Size(TextBox.Size.Width + 5, TextBox.Size.Height - 4);
            ParentGrid.GetCurrentCellBounds();
            // Setting Text may raise ValueChanged and set the edit flag, which is why it is reset
            // right after.
            ColumnDateTime.Text = TextBox.Text;
            // Resetting here means only changes after the picker opens count as edits.
            _isEditing = false;
            TextBox.Visible = false;

            this.InitializeAppearance();

            // Move the control to the forside and focus it.
            ColumnDateTime.Visible = true;
            ColumnDateTime.BringToFront();
            ColumnDateTime.Focus();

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
            // Nothing is written unless the value changed after the picker opened.
            if (_isEditing)
                CommitDateTimeChanges(dataSource, rowNum);

            return true;
        }

        protected void CommitDateTimeChanges(CurrencyManager dataSource, int rowNum)
        {
            // Cleared before writing so a Leave triggered by the write does not commit a second
            // time.
            _isEditing = false;
            SetColumnValueAtRow(dataSource, rowNum, ColumnDateTime.Value);
        }

        protected virtual void InitializeAppearance()
        {
            // Derived columns can override this to choose another format; it runs on every Edit.
            ColumnDateTime.Format = DateTimePickerFormat.Short;
        }
    }
}
