using DaltaLio.Support;


namespace DaltaLio.DL.Zoho
{
	/// <summary>
	/// Class providing database access
	/// </summary>
	public class ZohoWriterDataAccessProvider : ZohoDataAccessProvider
	{
		#region Capabilities

		/// <summary>
		/// Internal method to retrieve database system capabilities
		/// </summary>
		protected override DataAccessProvider.Capabilities _InitCapabilities()
		{
			// The license is read each time capabilities are built.
			LicenseInfo license = License.Current;

			// Writing is allowed only when the licensed product ID is exactly "ZOHO"
			// (case-sensitive); reading and multiple tables are never reported.
			return new DataAccessProvider.Capabilities()
			                   	{
			                   		IsReader = false,
			                   		IsWriter = (license.LicenseProductID == "ZOHO"),
			                   		IsMultiTable = false
			                   	};
		}

		#endregion

	}
}
