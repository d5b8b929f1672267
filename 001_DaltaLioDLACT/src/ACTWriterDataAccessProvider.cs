/*
 * Builds a data access provider whose overridden capability setup reports that it can write,
 * cannot read, and handles only one table.
 */
using DaltaLio.DL;

namespace DaltaLio.DL.ACT
{
	#region ACTWriterDataAccessProvider class

	public class ACTWriterDataAccessProvider : ACTDataAccessProvider
	{
		protected override Capabilities _InitCapabilities ()
		{
			Capabilities lCapabilities = new Capabilities();

			lCapabilities.IsReader = false;
			lCapabilities.IsWriter = true;
			lCapabilities.IsMultiTable = false;

			return lCapabilities;
		}
	}
	#endregion
}
