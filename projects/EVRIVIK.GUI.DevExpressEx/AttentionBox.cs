/*
 * Shows OK-only message boxes through MessageBoxEx; each pair of overloads differs only in its
 * icon and in the default caption used when none is given.
 */
using System.Windows.Forms;
using EVRIVIK.GUI.DevExpressEx;

namespace EVRIVIK.GUI.DevExpressEx
{
	public class AttentionBox
	{
		public static void DisplayError(string text)
		{
			DisplayError(text, "Error");
		}
		public static void DisplayError(string text, string caption)
		{
			// Hand is the same enum value as Error, so MessageBoxImpl shows the system error icon.
			MessageBoxEx.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}
		public static void DisplayInformation(string text)
		{
			DisplayInformation(text, "Information");
		}
		public static void DisplayInformation(string text, string caption)
		{
			MessageBoxEx.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		}
		public static void DisplayAlert(string text)
		{
			DisplayAlert(text, "Attention");
		}
		public static void DisplayAlert(string text, string caption)
		{
			MessageBoxEx.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}
	}
}
