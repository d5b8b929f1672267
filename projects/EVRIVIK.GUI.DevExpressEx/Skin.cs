/*
 * Finds and applies DevExpress skins by reading a LookAndFeel property through reflection, so it
 * works on any control or component that exposes a UserLookAndFeel.
 */
using System.Windows.Forms;
using EVRIVIK.Common;

namespace EVRIVIK.GUI.DevExpressEx
{
	internal static class Skin
	{
		public static string DiscoverSkin(Form frm)
		{
			return _DiscoverSkin(frm);
		}

		/// <summary>
		/// Searches depth first, checking the container before its children in Controls order.
		/// Returns the first explicitly set skin, or an empty string if none is found.
		/// </summary>
		private static string _DiscoverSkin(Control container)
		{
			if (container == null)
				return "";
			var prop = container.GetType().GetProperty("LookAndFeel");
			if (prop != null)
			{
				var luf = prop.GetValue(container, null) as DevExpress.LookAndFeel.UserLookAndFeel;
				if (luf != null)
				{
					if (luf.Style == DevExpress.LookAndFeel.LookAndFeelStyle.Skin
						&& !luf.UseDefaultLookAndFeel)
					{
						return luf.SkinName;
					}
				}
			}
			foreach (var subContainerObj in container.Controls)
			{
				var subContainer = (Control)subContainerObj;
				var skin = _DiscoverSkin(subContainer);
				if (skin.IsNotEmpty())
					return skin;
			}
			return "";
		}

		public static void Apply(object obj, string skin)
		{
			var prop = obj.GetType().GetProperty("LookAndFeel");
			if (prop == null)
				return;

			var luf = prop.GetValue(obj, null) as DevExpress.LookAndFeel.UserLookAndFeel;
			if (luf == null)
				return;

			// Turns off the default look and the XP theme so the named skin takes effect.
			luf.UseDefaultLookAndFeel = false;
			luf.UseWindowsXPTheme = false;
			luf.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Skin;
			luf.SkinName = skin;
		}

		/// <summary>
		/// Both overloads reach Apply; objects without a suitable LookAndFeel are left unchanged.
		/// </summary>
		public static void ApplySkin(this Control ctrl, string skin)
		{
			Apply(ctrl, skin);
		}

		public static void ApplySkin(this System.ComponentModel.Component ctrl, string skin)
		{
			Apply(ctrl, skin);
		}
	}
}
