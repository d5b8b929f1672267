using System;
using System.ComponentModel;

namespace EVRIVIK.GUI
{
    /// <summary>
    /// Arguments of a popup about to open or close; setting Cancel keeps it as it is.
    /// </summary>
    public class PopupCancelEventArgs : CancelEventArgs
    {
    }

    /// <summary>
    /// Arguments of a popup that has closed.
    /// </summary>
    public class PopupClosedEventArgs : EventArgs
    {
    }
}
