/*
 * Wraps the Windows visual-styles API in uxtheme.dll so themed backgrounds can be drawn into a
 * GDI+ Graphics. A Theme opens a theme handle for a class name, draws parts through the native
 * device context of a Graphics, and closes the handle on Dispose. Any native failure is recorded
 * in one static flag shared by all instances, and from then on Themed reports false.
 */
using System;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Evrivik.Windows.Forms
{
	public sealed class Theme : IDisposable
	{
		[DllImport("uxtheme.dll")]
		private static extern bool IsAppThemed();
		[DllImport("uxtheme.dll")]
		private static extern IntPtr OpenThemeData(IntPtr hWnd, byte[] classList);
		[DllImport("uxtheme.dll")]
		private static extern IntPtr CloseThemeData(IntPtr hTheme);
		[DllImport("uxtheme.dll")]
		private static extern IntPtr DrawThemeBackground(
			IntPtr hTheme,
			IntPtr hDc,
			Int32 iPartId,
			Int32 iStateId,
			ref Rect rect,
			ref Rect clipRect);
		/// <summary>
		/// This overload lets callers pass IntPtr.Zero for the clip rectangle instead of a Rect.
		/// </summary>
		[DllImport("uxtheme.dll")]
		private static extern IntPtr DrawThemeBackground(
			IntPtr hTheme,
			IntPtr hDc,
			Int32 iPartId,
			Int32 iStateId,
			ref Rect rect,
			IntPtr clipRect);

		/// <summary>
		/// Set when a native call throws and never cleared, so later checks skip the native call.
		/// </summary>
		static bool _themeFailed = false;
		public static bool Themed {
			get {
				try {
					return !_themeFailed && IsAppThemed();
				} catch {
					_themeFailed = true;
					return false;
				}
			}
		}

		IntPtr _themeData = IntPtr.Zero;
		
		public Theme(string name)
		{
			try {
				// The window handle is zero, so the class name alone selects the theme data.
				_themeData = OpenThemeData(IntPtr.Zero,	GetUnicodeString(name));
			} catch {
				_themeFailed = true;
			}
		}
		private Theme() {}

		private byte[] GetUnicodeString(string str)
		{
			// Appends the terminating NUL and widens the ASCII bytes to UTF-16, which is the form
			// the native call reads; characters outside ASCII become '?' in the ASCII step.
			return Encoding.Convert(Encoding.ASCII, Encoding.Unicode, Encoding.ASCII.GetBytes(str + "\0"));
		}

		public void DrawBackground(ThemeParts part, Graphics g, Rectangle client)
		{
			Rect rect = new Rect(client);
			// The device context must be released before the Graphics is used again.
			IntPtr hdc = g.GetHdc();
			DrawThemeBackground(_themeData, hdc, (int)part, 0, ref rect, IntPtr.Zero);
			g.ReleaseHdc(hdc);
		}
		public void DrawBackground(ThemeParts part, Graphics g, ThemeStateHeaderItem state, Rectangle client)
		{
			Rect rect = new Rect(client);
			IntPtr hdc = g.GetHdc();
			DrawThemeBackground(_themeData, hdc, (int)part, (int)state, ref rect, IntPtr.Zero);
			g.ReleaseHdc(hdc);
		}
		public void DrawBackground(ThemeParts part, Graphics g, ThemeStateTabItem state, Rectangle client)
		{
			Rect rect = new Rect(client);
			IntPtr hdc = g.GetHdc();
			DrawThemeBackground(_themeData, hdc, (int)part, (int)state, ref rect, IntPtr.Zero);
			g.ReleaseHdc(hdc);
		}
		public void DrawBackground(ThemeParts part, Graphics g, ThemeStateCheckbox state, Rectangle client)
		{
			Rect rect = new Rect(client);
			IntPtr hdc = g.GetHdc();
			DrawThemeBackground(_themeData, hdc, (int)part, (int)state, ref rect, IntPtr.Zero);
			g.ReleaseHdc(hdc);
		}

		public void Dispose()
		{
			// A zero handle means nothing is open, so repeat calls do nothing.
			if (_themeData == IntPtr.Zero) return;
			CloseThemeData(_themeData);
			_themeData = IntPtr.Zero;
		}
	}
}
