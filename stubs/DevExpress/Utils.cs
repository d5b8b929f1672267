// Stand-in for the DevExpress control library (utilities, look and feel, skins), written from the project's calls.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DevExpress.Utils
{
	public enum DefaultBoolean { True, False, Default }
	public enum HorzAlignment { Default, Near, Center }
	public enum VertAlignment { Default, Top, Center }
	public enum WordWrap { Default, Wrap }

	public class TextOptions
	{
		public HorzAlignment HAlignment { get; set; }
		public VertAlignment VAlignment { get; set; }
		public WordWrap WordWrap { get; set; }
	}

	public class AppearanceOptions
	{
		public bool UseTextOptions { get; set; }
		public bool UseFont { get; set; }
		public bool UseForeColor { get; set; }
		public bool UseBackColor { get; set; }
	}

	/// <summary>Colours, font and text layout of a control or cell; Changed lets the owner apply them.</summary>
	public class AppearanceObject
	{
		Color m_BackColor, m_ForeColor;
		Font m_Font;
		internal event EventHandler Changed;

		public Color BackColor { get { return m_BackColor; } set { m_BackColor = value; Options.UseBackColor = true; OnChanged(); } }
		public Color BackColor2 { get; set; }
		public Color ForeColor { get { return m_ForeColor; } set { m_ForeColor = value; Options.UseForeColor = true; OnChanged(); } }
		public Font Font { get { return m_Font ?? Control.DefaultFont; } set { m_Font = value; Options.UseFont = true; OnChanged(); } }
		public LinearGradientMode GradientMode { get; set; }
		public TextOptions TextOptions { get; } = new TextOptions();
		public AppearanceOptions Options { get; } = new AppearanceOptions();

		void OnChanged() { Changed?.Invoke(this, EventArgs.Empty); }

		/// <summary>Puts the colours and font that were set on a WinForms control.</summary>
		internal void ApplyTo(Control ctrl)
		{
			if (m_Font != null && Options.UseFont) ctrl.Font = m_Font;
			if (!m_ForeColor.IsEmpty && Options.UseForeColor) ctrl.ForeColor = m_ForeColor;
			if (!m_BackColor.IsEmpty && Options.UseBackColor) ctrl.BackColor = m_BackColor;
		}
	}

	public class SerializableAppearanceObject : AppearanceObject { }

	public class KeyShortcut
	{
		public KeyShortcut(Keys key) { }
	}

	public class ToolTipControlInfo
	{
		public ToolTipControlInfo(object obj, string text) { Object = obj; Text = text; }
		public object Object { get; }
		public string Text { get; }
	}

	public class ToolTipControllerGetActiveObjectInfoEventArgs : EventArgs
	{
		public ToolTipControllerGetActiveObjectInfoEventArgs(Control control, Point position) { SelectedControl = control; ControlMousePosition = position; }
		public Control SelectedControl { get; }
		public Point ControlMousePosition { get; }
		public ToolTipControlInfo Info { get; set; }
	}

	public delegate void ToolTipControllerGetActiveObjectInfoEventHandler(object sender, ToolTipControllerGetActiveObjectInfoEventArgs e);

	/// <summary>Asks its listener which tooltip fits the mouse position and shows it in a WinForms ToolTip.</summary>
	public class ToolTipController : Component
	{
		readonly ToolTip m_Tip = new ToolTip();
		string m_Shown;

		public ToolTipController() { }
		public ToolTipController(IContainer container) : this() { container.Add(this); }

		public event ToolTipControllerGetActiveObjectInfoEventHandler GetActiveObjectInfo;

		internal void ShowFor(Control ctrl, Point pt)
		{
			var e = new ToolTipControllerGetActiveObjectInfoEventArgs(ctrl, pt);
			GetActiveObjectInfo?.Invoke(this, e);
			string text = e.Info?.Text;
			if (text == m_Shown) return;
			m_Shown = text;
			if (text == null) m_Tip.Hide(ctrl);
			else m_Tip.Show(text, ctrl, pt.X + 12, pt.Y + 16);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing) m_Tip.Dispose();
			base.Dispose(disposing);
		}
	}
}

namespace DevExpress.LookAndFeel
{
	public enum LookAndFeelStyle { Skin }

	/// <summary>Keeps the chosen skin settings; nothing is drawn differently.</summary>
	public class UserLookAndFeel
	{
		public string SkinName { get; set; } = "";
		public bool UseDefaultLookAndFeel { get; set; } = true;
		public bool UseWindowsXPTheme { get; set; }
		public LookAndFeelStyle Style { get; set; } = LookAndFeelStyle.Skin;
	}
}

namespace DevExpress.UserSkins
{
	public static class BonusSkins
	{
		/// <summary>The stand-in draws no skins, so there is nothing to register.</summary>
		public static void Register() { }
	}
}

namespace DevExpress.Data
{
	public enum ColumnSortOrder { Ascending, Descending }
}

// Namespaces that the project imports without using a type from them.
namespace DevExpress.Skins { internal static class NamespaceMarker { } }
namespace DevExpress.XtraSplashScreen { internal static class NamespaceMarker { } }
