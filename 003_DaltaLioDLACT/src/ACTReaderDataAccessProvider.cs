using DaltaLio.DL.ACT;

namespace DaltaLio.DL.ACT
{
	/// <summary>
	/// This reader class reads ACT! tables into managed tables 
	/// </summary>
	public class ACTReaderDataAccessProvider : DaltaLio.DL.ACT.ACTDataAccessProvider
	{
		#region Capability Methods
		/// <summary>
		/// This method initializes static capabilities for the ACT Reader DAP.  This can only mean that
		/// the capabilities are read only and indeed you can only read the ACT! database.
		/// </summary>
		protected override DaltaLio.DL.DataAccessProvider.Capabilities _InitCapabilities()
		{
			DaltaLio.DL.DataAccessProvider.Capabilities retValue = new DaltaLio.DL.DataAccessProvider.Capabilities();

			// Reading is enabled in Trial mode or any mode ordered at or above Paid; every other
			// licence mode leaves the provider unable to read.
			bool allCapability = ((DaltaLio.Support.License.Instance.Mode == DaltaLio.Support.License.LicenseMode.Trial) || (DaltaLio.Support.License.Instance.Mode >= DaltaLio.Support.License.LicenseMode.Paid));
			retValue.IsReader = allCapability;
			// Writing stays off in every licence mode.
			retValue.IsWriter = false;
			// Only one table is handled at a time.
			retValue.IsMultiTable = false;
			return retValue;
		}
		#endregion
	}
}
