using System.Windows.Forms;

namespace EVRIVIK.GUI.DataGridEx
{
    /// <summary>
    /// Summary description for NoKeyUpCombo.
    /// </summary>
    public class NoKeyUpCombo : ComboBox
    {
        /// <summary>
        /// Value of the Windows WM_KEYUP message.
        /// </summary>
        private const int WM_KEYUP = 257;

        /// <summary>
        /// Removing KeyUp messages avoids the problem that the grid will somehow
        /// record the keystrokes over the ComboBox control.
        /// It intercepts the messages, but will probably not enough to avoid combo
        /// box item keyboard changes being noted as grid key changes.
        /// </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref Message m)
        {
            // Swallowing key-up keeps the hosting grid from reacting to keys already handled by
            // the drop-down.
            if (m.Msg == WM_KEYUP)
                //message already handled, do not let this message go further
                return; 

            base.WndProc(ref m);
        }
    }
}
