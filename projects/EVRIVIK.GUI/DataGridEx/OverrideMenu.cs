using System;
using System.Drawing;
using System.Windows.Forms;

namespace EVRIVIK.GUI.DataGridEx
{
    /// <summary>
    /// Context menu of a text box that edits an overridable value. It offers removing the
    /// override and shows an overridden value in the override color.
    /// </summary>
    public abstract class OverrideMenu : ContextMenu
    {
        private readonly TextBox m_TextBox;
        private readonly Color m_OverrideColor;
        private readonly Color m_NormalColor;
        private readonly MenuItem m_RemoveItem;

        protected OverrideMenu(TextBox txt, Color ovdColor)
        {
            m_TextBox = txt;
            m_OverrideColor = ovdColor;
            m_NormalColor = txt.ForeColor;
            m_RemoveItem = MenuItems.Add("Remove override", new EventHandler(OnRemove));
            Popup += new EventHandler(OnPopup);
            txt.ContextMenu = this;
        }

        public void UpdateForeColor()
        {
            m_TextBox.ForeColor = IsOverriden() ? m_OverrideColor : m_NormalColor;
        }

        protected abstract bool IsOverriden();

        protected abstract void RemoveOverride();

        private void OnPopup(object sender, EventArgs e)
        {
            m_RemoveItem.Enabled = IsOverriden();
        }

        private void OnRemove(object sender, EventArgs e)
        {
            RemoveOverride();
        }
    }
}
