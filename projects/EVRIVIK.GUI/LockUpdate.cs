using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace EVRIVIK.GUI
{
    /// <summary>
    /// This object is an extension that encapsulates the control update lock and unlock to
    /// be used without user worrying for the balance between two events.
    /// </summary>
    public class LockUpdate : IDisposable
    {
        /// <summary>
        /// This special class encapsulates low level functions drawing which constitute
        /// the requested functionality of the main class.
        /// </summary>
        private class Win32
        {
            /// <summary>
            /// Window update message
            /// </summary>
            public const int    WM_SETREDRAW = 0x000B;  // Message constant -- DO NOT CHANGE
            /// <summary>
            /// Asks the system to send message that we required
            /// </summary>
            [DllImport("User32", EntryPoint = "SendMessage")]
            public static extern bool SendMessage(IntPtr hWnd, Int32 msg, Int32 wParam, Int32 lParam);
            }

        private Control m_Ctrl;     // The main enclosed control
        /// <summary>
        /// Guards against double locking: WM_SETREDRAW is a flag, not a counter, so one unlock
        /// undoes any number of locks.
        /// </summary>
        private bool    m_Locked = false;   // does the lock stand now ?

        /// <summary>
        /// This constructor locks the layout right on the creation.
        /// </summary>
        /// <param name="ctrl">
        /// The controls we are going to encapsulate
        /// </param>
        public LockUpdate(Control ctrl) : this(ctrl, true)
        {

        }

        /// <summary>
        /// This constructor locks the layout if the second parameter is true
        /// </summary>
        /// <param name="ctrl">
        /// Controll to encapsulate
        /// </param>
        /// <param name="bLock">
        /// Lock on creation ?
        /// </param>
        public LockUpdate(Control ctrl,bool bLock)
        {
            // A null control makes every later call do nothing.
            m_Ctrl = ctrl;
            if (bLock)
                _Lock();
        }

        /// <summary>
        /// This method locks the controaled object
        /// </summary>
        public void Lock()
        {
            _Lock();
        }

        /// <summary>
        /// This method unlocks the control without using drawing
        /// </summary>
        public void Unlock()
        {
            Unlock(false);
        }

        /// <summary>
        /// This method unlocks the controled object with additional drawing depending on the argument
        /// </summary>
        /// <param name="bRedraw">
        /// Redraw ? 
        /// </param>
        public void Unlock(bool bRedraw)
        {
            _Unlock(bRedraw);
        }

        /// <summary>
        /// Flushes drawings to the screen. It is not supposed to be used that
        /// often. Note that we here temporary turn it on and then back off
        /// right after.
        /// </summary>
        public void Flush()
        {
            Unlock(true);
            // DoEvents runs all pending messages, so other event handlers may execute before the
            // lock is taken again.
            Application.DoEvents();
            Lock();
        }

        /// <summary>
        /// This method is here to create highly efficient visual result of
        /// simultaneous layout of several layout-locked intercorrelated controls.
        /// </summary>
        /// <param name="locks">
        /// The array of locks to release efficiently.
        /// </param>
        public static void Flush(LockUpdate[] locks)
        {
            // First cycle -- unlock with the redraw
            foreach (LockUpdate lck in locks)
            {
                // All locks are released before messages are pumped, so the related controls
                // repaint in the same pass.
                lck.Unlock(true);
            }
            Application.DoEvents(); // sometimes this is important...
            foreach (LockUpdate lck in locks)
            {
                lck.Lock();
            }
        }

        /// <summary>
        /// A disposal function. Unlocks the layout manager. DO NOT redraw
        /// </summary>
        public void Dispose()
        {
            // Unlocks without forcing a refresh. Clearing the control makes a second Dispose, and
            // any later Lock or Unlock, do nothing.
            if (m_Ctrl != null)
            {
                _Unlock(false);
                m_Ctrl = null;
            }
        }

        /// <summary>
        /// This method actually internally locks update
        /// </summary>
        private void _Lock()
        {
            // More = most important condition at the beginning.
            if (m_Locked || m_Ctrl == null) return;
            // lock update if visible
            if (m_Ctrl.Visible == false) return;
            // actually rs the update
            try
            {
                // wParam 0 stops the window from redrawing. Hidden controls are never locked, so
                // unlocking them later does nothing.
                Win32.SendMessage(m_Ctrl.Handle,Win32.WM_SETREDRAW,0,0);
            }
            catch
            {
                // this means that we cannot lock this control manually
                // so this isn't considered to be source of explicit exception
            }
            // The lock is recorded even if the message failed, so a later unlock still sends the
            // enabling message.
            m_Locked = true;
        }
        /// <summary>
        /// This method actually internally unlocks update 
        /// </summary>
        /// <param name="bRedraw">
        /// Redraw the object
        /// </param>
        private void _Unlock(bool bRedraw)
        {
            if (!m_Locked || m_Ctrl == null) return;

            try
            {
                // wParam 1 turns redrawing back on. Changes made meanwhile were never painted, so
                // the control and its children are invalidated. Refresh paints at once instead of
                // waiting for the next paint message.
                Win32.SendMessage(m_Ctrl.Handle,Win32.WM_SETREDRAW,1,0);
                m_Ctrl.Invalidate(true);
                if (bRedraw)
                    m_Ctrl.Refresh();
            }
            catch
            {
                // this means that we cannot lock this control manually
                // so this isn't considered to be source of explicit exception                    
            }
            m_Locked = false;
        }
    }
}
