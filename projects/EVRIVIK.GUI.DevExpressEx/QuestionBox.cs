/*
 * Shows Yes/No confirmation boxes through MessageBoxEx, defaulting to a Question icon and a
 * Confirmation caption. Overloads taking a Confirmation object use its string form as the text,
 * with its own buttons and default button.
 */
using System.Windows.Forms;
using EVRIVIK.GUI.DevExpressEx;

namespace EVRIVIK.GUI.DevExpressEx
{
	public class QuestionBox
	{
		public class Confirmation : EVRIVIK.GUI.MessageBoxServices.Question.Confirmation
		{
			public Confirmation()
			{
			}
		};

		public static DialogResult DisplayConfirmation(string text)
		{
			return DisplayConfirmation(text, "Confirmation");
		}
		public static DialogResult DisplayConfirmation(string text, string caption)
		{
			return DisplayConfirmation(text, caption, MessageBoxIcon.Question);
		}
		public static DialogResult DisplayConfirmation(string text, string caption, MessageBoxDefaultButton def)
		{
			return DisplayConfirmation(text, caption, MessageBoxIcon.Question, def);
		}
		public static DialogResult DisplayConfirmation(string text, string caption, MessageBoxIcon icon)
		{
			return DisplayConfirmation(text, caption, icon, MessageBoxDefaultButton.Button1);
		}
		public static DialogResult DisplayConfirmation(string text, string caption, MessageBoxIcon icon, MessageBoxDefaultButton def)
		{
			// With no owner passed, MessageBoxEx uses Form.ActiveForm as the owner.
			return MessageBoxEx.Show(text, caption, MessageBoxButtons.YesNo, icon, def);
		}

		public static DialogResult DisplayConfirmation(Confirmation cfm)
		{
			return DisplayConfirmation(cfm, "Confirmation");
		}
		public static DialogResult DisplayConfirmation(Confirmation cfm, string caption)
		{
			return DisplayConfirmation(cfm, caption, MessageBoxIcon.Question);
		}
		/// <summary>
		/// Unlike the text overloads, this one takes the button set from cfm, so it need not be
		/// Yes/No.
		/// </summary>
		public static DialogResult DisplayConfirmation(Confirmation cfm, string caption, MessageBoxIcon icon)
		{
			return MessageBoxEx.Show(cfm.ToString(), caption, cfm.Buttons, icon, cfm.DefaultButton);
		}
	}
}
