/*
 * Represents one grid row: it holds display and behavior settings plus a cell collection, and
 * reports changes to an owner inside the assembly through internal events. Every assignment to
 * Height or Name raises HeightChanged or NameChanged, with the row as sender and null arguments,
 * even when the value is the same. The constructor subscribes to the row's own cell collection, so
 * cell additions, changes and removals are raised again as the row's CellAdded, CellChanged and
 * CellRemoved events with the original sender and arguments.
 */
using System;
using System.Drawing;
using System.ComponentModel;

namespace Evrivik.Windows.Forms
{
    public class GridRow
    {
		#region Private members

        private bool _check = false;
        private object _tag = null;
        private StringAlignment _horizontalAlignment;
        /// <summary>
        /// Created with the row and never replaced, since Cells has no setter, so the handlers
        /// attached in the constructor stay bound to the only collection the row exposes.
        /// </summary>
        private GridCellCollection _cells = new GridCellCollection ();
        private string _name = "";
        /// <summary>
        /// Rows start at a height of 20 until Height is assigned.
        /// </summary>
        private int _height = 20;

		#endregion

        internal event EventHandler NameChanged;
        internal event EventHandler HeightChanged;
        internal event EventHandler CellAdded;
        internal event EventHandler CellChanged;
        internal event EventHandler CellRemoved;

        #region Properties

        [Browsable(true)]
        [Category ("Appearance")]
        public System.Drawing.StringAlignment HorizontalAlignment
        {
            get { return _horizontalAlignment; }
            set { _horizontalAlignment = value; }
        }

        [Browsable(true)]
        [Category("Behavior")]
        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        [Browsable(true)]
        [Category("Behavior")]
        public bool Checked
        {
            get { return _check; }
            set { _check = value; }
        }

        [Browsable(true)]
        [Category("Appearance")]
        public int Height
        {
            get { return _height; }
            set 
            { 
                _height = value;
                if (HeightChanged != null)
                    HeightChanged(this, null);
            }
        }
        [Browsable(true)]
        [Category("Behavior")]
        public GridCellCollection Cells
        {
            get { return _cells; }
        }
        
        [Browsable(true)]
        [Category("Appearance")]
        public string Name
        {
            get { return _name; }
            set 
            { 
                _name = value;
                if (NameChanged != null)
                    NameChanged(this, null);
            }
        }

		#endregion

        public GridRow()
        {
            Cells.CellAdded += new EventHandler(Cells_CellAdded);
            Cells.CellChanged += new EventHandler(Cells_CellChanged);
            Cells.CellRemoved += new EventHandler(Cells_CellRemoved);
        }

        /// <summary>
        /// Drops all listeners of HeightChanged and NameChanged only; subscribers to the three cell
        /// events stay attached.
        /// </summary>
        internal void RemoveEventHandlers()
        {
            this.HeightChanged = null;
            this.NameChanged = null;
        }
        internal void Cells_CellAdded(object sender, EventArgs e)
        {
            if (CellAdded != null)
                CellAdded(sender, e);
        }
        internal void Cells_CellChanged(object sender, EventArgs e)
        {
            if (CellChanged != null)
                CellChanged(sender, e);
        }
        internal void Cells_CellRemoved(object sender, EventArgs e)
        {
            if (CellRemoved != null)
                CellRemoved(sender, e);
        }
    }
}
