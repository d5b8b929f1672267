using System;

namespace EVRIVIK.GUI.DataGridEx
{
    /// <summary>
    /// Arguments of a boolean cell whose value changed.
    /// </summary>
    public class BoolValueChangedEventArgs : EventArgs
    {
    }
}
