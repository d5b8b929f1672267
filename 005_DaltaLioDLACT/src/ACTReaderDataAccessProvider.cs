/*
 * Builds this provider's capabilities from the current license; reading depends on license mode
 * and product, while writing and multi-table access are always off.
 */
using EVRIVIK.Common;
using DaltaLio.Support;

using DataAccessProvider = DaltaLio.DL.DataAccessProvider;

namespace DaltaLio.DL.ACT
{
	public class ACTReaderDataAccessProvider :
		ACTDataAccessProvider
	{
		protected override DataAccessProvider.Capabilities _InitCapabilities()
		{
			License license = License.Instance;
			// Full trial and unknown modes grant reading without further checks.
			bool isReader = license.Mode.In(License.LicenseMode.FullTrial, License.LicenseMode.Unknown);
			if (!isReader)
			{
				// Other modes are compared by enum order against a minimum that depends on the
				// product.
				if (license.LicenseProductID == "ACT")
				{
					isReader = license.Mode >= License.LicenseMode.StdACTReaderOnly;
				}
				else
				{
					isReader = license.Mode >= License.LicenseMode.StdSFDCReader;
				}
			}
			return new DataAccessProvider.Capabilities
			{
				IsReader = isReader,
				IsWriter = false,
				IsMultiTable = false
			};
		}
	}
}
