using System.Windows.Forms;

namespace EVRIVIK.GUI.DataGridEx
{
    /// <summary>
    /// Column style that the Grid asks whether the cell of a row may become its current cell.
    /// </summary>
    public class DataGridExColumnStyle : DataGridTextBoxColumn
    {
        /// <summary>
        /// Every row may take focus unless a derived column says otherwise.
        /// </summary>
        public virtual bool CanHaveFocus(int rowNum)
        {
            return true;
        }
    }
}
