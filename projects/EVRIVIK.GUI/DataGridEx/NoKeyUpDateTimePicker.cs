using System.Windows.Forms;

namespace EVRIVIK.GUI.DataGridEx
{
    /// <summary>
    /// Header file for NoKeyUpDateTimePicker
    /// Definition of public member and private fields
    /// of class NoKeyUpDateTimePicker.
    /// </summary>
    public class NoKeyUpDateTimePicker : DateTimePicker
    {          
        /// <summary>
        /// Value of the Windows WM_KEYUP message.
        /// </summary>
        private const int WM_KEYUP = 257;

        /// Desc:       Removing KeyUp messages avoids the problem that 
        ///             the grid will somehow record the keystrokes over the 
        ///             DateTimePicker control.
        ///             It intercepts the messages, but will probably not
        ///             enough to avoid control keyboard changes being noted 
        ///             as grid key changes.
        /// Params:     Message structure.
        /// Returns:    None.
        protected override void WndProc(ref Message m)
        {

            // Swallowing key-up keeps the hosting grid from reacting to keys already handled by
            // the picker.
            if (m.Msg == WM_KEYUP)
                //message already handled, do not let this message go further
                return; 
            base.WndProc(ref m);
        }
    }
}
