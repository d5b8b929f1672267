using System.Collections;
using System.ComponentModel;

namespace Evrivik.Windows.Forms
{
	public delegate void GridCellEventHandler(object sender, GridEventArgs e);
	public delegate void GridCellChangedEventHandler(object sender, GridEventArgs e);
	/// <summary>
	/// Setting cancel.Cancel vetoes the edit.
	/// </summary>
	public delegate void GridCellCancelEventHandler(object sender, GridEventArgs e, CancelEventArgs cancel);
	public delegate void GridCheckChangedEventHandler(object sender, GridRow row);

	/// <summary>
	/// signals holds the other signals the moving point crosses; setting cancel.Cancel keeps the point where it was.
	/// </summary>
	public delegate void ChartCancelEventHandler(object sender, ChartPoint point, ArrayList signals, CancelEventArgs cancel);
	public delegate void ChartEventHandler(object sender, ChartPoint point);

	public delegate void Graph3DValueChangedEventHandler(object sender, int x, int y, float value);

	public delegate void WizardPageActivatingEventHandler(object sender, WizardPageActivatingEventArgs e);
}
