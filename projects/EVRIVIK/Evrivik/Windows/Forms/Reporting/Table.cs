/*
 * Lays out and paints a titled table of text cells on a report. The report calls Draw with its
 * scroll offsets. Bounds, built from Location plus the measured Width and Height, decides whether
 * the table is drawn at all. Width and Height are recomputed on every read by measuring text, so
 * they follow the current title, rows, columns and fonts. The header font draws only the title,
 * the body font draws every cell, and CompareTo orders tables by title when a ReportItemCollection
 * is sorted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Evrivik.Windows.Forms.Reporting
{
	/// <summary>
	/// Represents a "table" to be drawn on the report grid
	/// </summary>
	public class Table : ReportItem, IDisposable
	{
		#region Private Fields

		private TableRowCollection _rows = new TableRowCollection();
		private TableColumnCollection _columns = new TableColumnCollection();
		private string _text = "";
		private Point _location = new Point(0, 0);
		/// <summary>
		/// Body font for cell text. A font assigned through Font replaces it, and Dispose disposes
		/// whichever font is held here at the time.
		/// </summary>
		private Font _font = new Font("Microsoft Sans Serif", 8.25f, GraphicsUnit.Point);
		/// <summary>
		/// Used only for the title, both when measuring and in Draw.
		/// </summary>
		private Font _headerFont = new Font("Microsoft Sans Serif", 10, GraphicsUnit.Point);

		#endregion

		#region Public Properties

        public override Rectangle Bounds
		{
			get { return new Rectangle(Location, Size); }
		}

        public override Font Font
        {
            get 
            {
                return _font; 
            }
            set
            {
                _font = value;
            }
        }

        public override int Height
		{
			// Adds 4 pixels, the measured title height and, for each row, its tallest measured
			// cell. The 4 matches the gap Draw leaves: the rule sits 2 below the title and rows
			// start 2 below the rule. Example: a 16-pixel title and two rows whose tallest cells
			// are 13 give 4 + 16 + 13 + 13 = 46.
			get
			{
                int height = 4;
                Graphics g = Graphics.FromImage(new Bitmap(1, 1));
                height += (int)g.MeasureString(_text, _headerFont).Height;

			    foreach (TableRow row in _rows)
			    {
			        int rowHeight = 0;
                    foreach (TableCell cell in row.Cells)
			        {
                        int cellHeight = (int)g.MeasureString(cell.Text, _font).Height;
                        if (cellHeight > rowHeight)
                            rowHeight = cellHeight;
                    }

			        height += rowHeight;
			    }

				g.Dispose();
				return height;
			}
			set
			{
				// How inappropriate! You can't set this!
			}
		}

		public override Size Size
		{
			get { return new Size(Width, Height); }
			set
			{
				// You cannot set the size of a string being drawn
			}
		}

		public override int Width
		{
			// Example: columns of 100 and 80 with a title measuring 150 give 180, while a title
			// measuring 200 gives 200. With no columns, the width is the title width alone.
			get
			{
				// Get the sum of the widths of the columns
				int sum = 0;
				foreach (TableColumn column in _columns)
					sum += column.Width;

                // See if the title width makes it like
				Graphics g = Graphics.FromImage(new Bitmap(1, 1));
                int titleWidth = (int)g.MeasureString(_text, _headerFont).Width;
                g.Dispose();
                if (titleWidth > sum)
                    sum = titleWidth;

                // Return the width
				return sum;
			}
			set
			{
				// You cannot set the width of a string being drawn
			}
		}

		public override int X
		{
			get { return _location.X; }
			set { _location.X = value; }
		}

		public override int Y
		{
			get { return _location.Y; }
			set { _location.Y = value; }
		}

        public override Point Location
		{
			get { return _location; }
			set { _location = value; }
		}

		public string Text
		{
			get { return _text; }
			set { _text = value; }
		}

		public TableRowCollection Rows
		{
			get { return _rows; }
		}

		public TableColumnCollection Columns
		{
			get { return _columns; }
		}
		#endregion

		#region Internal Methods

		/// <summary>
		/// Performs the drawing operation of the item
		/// </summary>
		internal override void Draw(Graphics g, int offsetX, int offsetY)
		{
			// The report passes the negated scroll positions as offsets, so x and y are client
			// coordinates.
			int x = _location.X + offsetX;
			int y = _location.Y + offsetY;

			Pen p = new Pen(Brushes.Black, 2f);
            int height = (int)g.MeasureString(_text, _headerFont).Height;
            int width = (int)g.MeasureString(_text, _headerFont).Width;
            if (width < Width)
                width = Width;
            Rectangle rect = new Rectangle(x, y, width, height + 1);
            // The 90-degree angle runs the gradient from top to bottom across the header band.
            LinearGradientBrush brush = new LinearGradientBrush(rect, Color.White, Color.LightGray, 90f);
            g.FillRectangle(brush, rect);
            g.DrawString(_text, _headerFont, Brushes.Black, x + 0, y + 0);
			int newY = y + (height + 2);
			g.DrawLine(p, x, newY, (x + width), newY);
            // Added a little space (2) so that the strings are not butting against the lines
		    int startY = newY + 2;
            foreach (TableRow row in _rows)
			{
			    // Counts the columns used so far, so a cell that spans columns pushes later cells
			    // into later columns.
			    int cellIndex = 0;
			    int newX = _location.X + offsetX;
                int rowheight = 0;
			    StringFormat stringFormat = new StringFormat();
			    foreach (TableCell cell in row.Cells)
			    {
			        int cellHeight = (int)g.MeasureString(cell.Text, _font).Height;
			        if (cellHeight > rowheight)
			            rowheight = cellHeight;
			    }

                for (int i = 0; i < row.Cells.Count; i++)
			    {
			        stringFormat.Alignment = row.Cells[i].HorizontalAlignment;
			        Int32 cellWidth=0;
			        // This tests the row's first cell, not the current one, so every cell in a row
			        // takes the same branch. Example: the first cell is "1.5", a cell spans 2 from
			        // column 0, and the columns are 100 and 80 wide; this gives cellWidth 180 and
			        // cellIndex 2. A span past the last column makes the column indexer throw.
			        if (row.Cells[0].Text.Contains(".") || row.Cells[0].Text.Contains("---"))
			        {
			            for (int columnIndex = cellIndex; columnIndex < (cellIndex + row.Cells[i].ColumnSpan); columnIndex++)
			            {
			                cellWidth += _columns[columnIndex].Width;
			            }
			        }
			        else
			        {
			            // A two-row, two-column table sizes its cells by the first row's first cell; otherwise by this row's first cell
			            cellWidth = (_rows.Count == 2) && (_rows[0].Cells.Count == 2) && (_rows[1].Cells.Count == 2) ?  (Int32)Math.Round(g.MeasureString(_rows[0].Cells[0].Text, _font).Width + 10d, MidpointRounding.AwayFromZero) : (Int32)Math.Round(g.MeasureString(row.Cells[0].Text, _font).Width + 10d, MidpointRounding.AwayFromZero);
			        }

			        Rectangle rec = new Rectangle(newX, startY, cellWidth, rowheight);
			        g.DrawString(row.Cells[i].Text, _font, new SolidBrush(row.Cells[i].ForeColor), rec, stringFormat);

			        newX += cellWidth;
			        cellIndex += row.Cells[i].ColumnSpan;
			    }

                // Rows stack by their tallest measured cell, and TableRow.Height is not read.
                startY += rowheight;                
            }
        }

        #endregion

        #region Public Methods

        #region IDisposable Members

        public void Dispose()
		{
            _font.Dispose();
            _headerFont.Dispose();
        }

		#endregion
		#endregion

		#region IComparable

		/// <summary>
		/// Culture-sensitive comparison of titles. A null argument or any item that is not a Table
		/// compares equal.
		/// </summary>
		public override int CompareTo(object obj)
		{
		    int compareResult = 0;
		    if ((obj != null) && (obj is Table))
		    {
		        compareResult = _text.CompareTo(((Table)obj).Text);
		    }

		    return compareResult;
		}

		#endregion
	}
}
