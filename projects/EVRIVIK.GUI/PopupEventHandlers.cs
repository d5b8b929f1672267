/*
 * Declares handler signatures for popup cancel and popup closed events.
 */
namespace EVRIVIK.GUI
{
    public delegate void PopupCancelEventHandler(object sender, PopupCancelEventArgs e);

    public delegate void PopupClosedEventHandler(object sender, PopupClosedEventArgs e);
}
