/*
 * Offers MessageBox-style Show overloads that all funnel into one method, which fills a
 * MessageBoxImpl form, shows it modally and disposes it. Overloads without a parent use
 * Form.ActiveForm. ButtonSkin sets the skin shared by every box shown afterwards.
 */
using System.Windows.Forms;
using System.IO;

namespace EVRIVIK.GUI.DevExpressEx
{
	public class MessageBoxEx
	{
		/// <summary>
		/// Stored in a static field of MessageBoxImpl, so changing it affects all later boxes.
		/// </summary>
		public static string ButtonSkin
		{
			get {return MessageBoxImpl.s_ButtonSkin;}
			set {MessageBoxImpl.s_ButtonSkin = value;}
		}

		public static DialogResult Show(string text)                                                                                          { return Show(text, (string)null); }
		public static DialogResult Show(string text, string caption)                                                                        { return Show(text, caption, MessageBoxButtons.OK); }
		public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)                                                 { return Show(text, caption, buttons, MessageBoxIcon.None); }
		public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)                            { return Show(text, caption, buttons, icon, MessageBoxDefaultButton.Button1); }
		public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) { return Show(Form.ActiveForm, text, caption, buttons, icon, defaultButton); }
		/// <summary>
		/// Passes an empty caption, which the final overload treats the same as null.
		/// </summary>
		public static DialogResult Show(Form parent, string text)                                                                                             { return Show(parent, text, ""); }
		public static DialogResult Show(Form parent, string text, string caption)                                                                           { return Show(parent, text, caption, MessageBoxButtons.OK); }
		public static DialogResult Show(Form parent, string text, MessageBoxIcon icon)                                                                           { return Show(parent, text, "", MessageBoxButtons.OK, icon); }
		public static DialogResult Show(Form parent, string text, string caption, MessageBoxButtons buttons)                                          { return Show(parent, text, caption, buttons, MessageBoxIcon.None); }
		public static DialogResult Show(Form parent, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)                      { return Show(parent, text, caption, buttons, icon, MessageBoxDefaultButton.Button1); }
		/// <summary>
		/// The settings go into the form's internal fields before ShowDialog because its Load
		/// handler reads them to build the icon, text and buttons.
		/// </summary>
		public static DialogResult Show(Form parent, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
		{
			MessageBoxImpl mb = new MessageBoxImpl();
			mb.m_Buttons = buttons;
			mb.m_DefaultButton = defaultButton;
			mb.m_Icon = icon;
			mb.m_Message = text;
			mb.Owner = parent;
			// A null or empty caption takes the owner's title, or, with no owner, the executable's
			// file name such as app.exe.
			if (caption==null || caption.Length==0)
			{
				if (parent!=null)
					mb.Text = parent.Text;
				else
					mb.Text = Path.GetFileName(Application.ExecutablePath);
			}
			else
				mb.Text = caption;
			// ShowDialog returns the result set by the clicked button; the finally block disposes
			// the form even if showing throws.
			try { return mb.ShowDialog(); } finally { mb.Dispose(); }
		}
	}
}
