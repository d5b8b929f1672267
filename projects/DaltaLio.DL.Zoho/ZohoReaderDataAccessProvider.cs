/*
 * Reports capabilities for a read-only provider, enabling reading only when the current license's
 * product ID matches exactly.
 */
using DaltaLio.DL.Zoho;
using DaltaLio.Support;

namespace DaltaLio.DL.Zoho
{
	public class ZohoReaderDataAccessProvider : ZohoDataAccessProvider
	{
		protected override DataAccessProvider.Capabilities _InitCapabilities()
		{
			var l = License.Current;
			// Row counts stay supported even when the license disables reading.
			return new DataAccessProvider.Capabilities()
			{
				IsReader = l.LicenseProductID == "ZOHO",
				IsWriter = false,
				IsMultiTable = false,
				CanHandleRowCounts = true,
			};
		}
	}
}
