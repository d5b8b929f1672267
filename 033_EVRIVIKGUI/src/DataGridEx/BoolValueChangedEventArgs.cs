using System;

namespace EVRIVIK.GUI.DataGridEx
{
    /// <summary>
    /// The row whose boolean cell changed and its new value.
    /// </summary>
    public class BoolValueChangedEventArgs : EventArgs
    {
        public readonly int Row;
        public readonly bool Value;

        public BoolValueChangedEventArgs(int row, bool value)
        {
            Row = row;
            Value = value;
        }
    }
}
