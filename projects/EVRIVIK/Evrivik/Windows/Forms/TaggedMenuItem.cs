using System;
using System.Windows.Forms;

namespace Evrivik.Windows.Forms
{
	/// <summary>
	/// Deprecated because you get better control by handling events
	/// on menuItem.Parent or menuItem.Click.
	/// </summary>
	[Obsolete]
	public class TaggedMenuItem : MenuItem
	{
		public TaggedMenuItem() {}
		public TaggedMenuItem(string text)
		{
			this.Text = text;
		}
		/// <summary>
		/// Both the text and the handler are set, so the handler runs whenever this item is
		/// clicked.
		/// </summary>
		public TaggedMenuItem(string text, EventHandler onClick)
		{
			this.Text = text;
			Click += onClick;
		}
	}
}
