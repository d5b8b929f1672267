using System;

namespace DaltaLio.UI
{
    /// <summary>
    /// Tells the RowSelectionChanged handlers whether a row of the list is now selected.
    /// </summary>
    public class LineEventArgs : EventArgs
    {
        public bool RowSelected { get; set; }
    }
}
