/*
 * Declares the handler signature for events carrying BoolValueChangedEventArgs.
 */
using System.Windows.Forms;

namespace EVRIVIK.GUI.DataGridEx
{
    public delegate void BoolValueChangedEventHandler(object sender, BoolValueChangedEventArgs e);
}
