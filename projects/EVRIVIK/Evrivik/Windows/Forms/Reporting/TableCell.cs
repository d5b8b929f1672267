/*
 * Holds the text, color, alignment and column span of one table cell, which Table reads when it
 * measures and draws rows.
 */
using System.Drawing;

namespace Evrivik.Windows.Forms.Reporting
{
	/// <summary>
	/// Represents a cell within a table row
	/// </summary>
	public class TableCell
	{
		#region Private Fields

		private string _text = "";
        /// <summary>
        /// Defaults to StringAlignment.Near, the enum's zero value. Table copies it into each
        /// cell's StringFormat.
        /// </summary>
        private StringAlignment _horizontalAlignment;
        private Color _foreColor = Color.Black;
        /// <summary>
        /// Number of columns this cell covers. Table sums that many column widths only in rows
        /// whose first cell contains "." or "---".
        /// </summary>
        private int _columnSpan = 1;

        #endregion

        #region Constructors

        public TableCell()
		{
		}

		public TableCell(string text)
		{
			// Set through the property, so a null text is stored as an empty string.
			Text = text;
		}

        public TableCell(string text, Color foreColor)
        {
            Text = text;
            _foreColor = foreColor;
        }

        public TableCell(string text, StringAlignment horizontalAlignment)
        {
            Text = text;
            _horizontalAlignment = horizontalAlignment;
        }

        public TableCell(string text, StringAlignment horizontalAlignment, int columnSpan)
        {
            Text = text;
            _horizontalAlignment = horizontalAlignment;
            _columnSpan = columnSpan;
        }


        public TableCell(string text, Color foreColor, StringAlignment horizontalAlignment)
        {
            Text = text;
            _foreColor = foreColor;
            _horizontalAlignment = horizontalAlignment;
        }
        #endregion

        #region Public Properties

        public int ColumnSpan
        {
            get
            {
                return _columnSpan;
            }
            set
            {
                _columnSpan = value;
            }
        }

        public StringAlignment HorizontalAlignment
        {
            get
            {
                return _horizontalAlignment;
            }
            set
            {
                _horizontalAlignment = value;
            }
        }
 
        public Color ForeColor
        {
            get
            {
                return _foreColor;
            }
            set
            {
                _foreColor = value;
            }
        }
        
        public string Text
		{
			get { return _text; }
			// Stores the value and then tests it, replacing null with an empty string so that
			// Table's measuring and Contains calls always get a string.
			set { if ((_text = value) == null) _text = ""; }
		}

		#endregion
	}
}
