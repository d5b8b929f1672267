using System;

namespace Evrivik.Windows.Forms
{
	/// <summary>
	/// What a Chart tooltip shows; the flags combine.
	/// </summary>
	[Flags]
	public enum ChartToolTipMode
	{
		SignalName = 1,
		XValue = 2,
		YValue = 4
	}

	/// <summary>
	/// What a drag in Graph3D changes; the order is the order of the mode combo's items.
	/// </summary>
	public enum GraphSelectionMode
	{
		Point,
		Row,
		Column
	}

	public enum GridBackgroundMode
	{
		Center,
		Gradient,
		Stretch,
		Tile
	}

	/// <summary>
	/// Content fits the row height to the text; None leaves it.
	/// </summary>
	public enum GridRowAutoSize
	{
		None,
		Content
	}

	/// <summary>
	/// What a column's width is fitted to; Never turns fitting off whatever else is set.
	/// </summary>
	[Flags]
	public enum GridColumnAutoSize
	{
		Never = 1,
		ColumnName = 2,
		Contents = 4,
		HeaderCellContent = ColumnName | Contents
	}

	/// <summary>
	/// uxtheme part and state ids of the "button" class and of header and tab items.
	/// </summary>
	public enum ThemeParts
	{
		Checkbox = 3
	}

	public enum ThemeStateCheckbox
	{
		UncheckedNormal = 1,
		CheckedNormal = 5
	}

	public enum ThemeStateHeaderItem
	{
		Normal = 1,
		Hot = 2,
		Pressed = 3
	}

	public enum ThemeStateTabItem
	{
		Normal = 1,
		Hot = 2,
		Selected = 3
	}
}
