using System;
using EVRIVIK.Common;
using DaltaLio.Support;
using static DaltaLio.DL.DataAccessProvider;

namespace DaltaLio.DL.ACT
{
	public class ACTWriterDataAccessProvider : ACTDataAccessProvider
	{
		protected override Capabilities _InitCapabilities()
		{
			LicenseInfo license = Support.License.Current;

			// Trial and Unlicensed modes always allow writing, whatever the tier.
			bool isWriter = license.Mode.In(LicenseMode.Trial, LicenseMode.Unlicensed);

			if(!isWriter)
			{
				// Tier check relies on LicenseMode's numeric order; the product edition "ACT"
				// needs only Basic or higher, others need Pro or higher.
				if(license.LicenseProductID == "ACT")
					isWriter = ((int) license.Mode >= (int) LicenseMode.Basic);
				else
					isWriter = ((int) license.Mode >= (int) LicenseMode.Pro);
			}

			return new Capabilities
			{
				IsReader = false,
				IsWriter = isWriter,
				IsMultiTable = false
			};
		}
	}
}
