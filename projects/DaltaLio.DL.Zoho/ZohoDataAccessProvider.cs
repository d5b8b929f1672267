using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;
using DaltaLio.DL.Zoho.DataAccess;
using DaltaLio.DL.Zoho.DataConnectUI;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("DaltaLio.Tests")]

namespace DaltaLio.DL.Zoho
{
	/// <summary>
	/// Zoho CRM provider: the reader and the writer share its connection info, connection and UI,
	/// and supply only their capabilities.
	/// </summary>
	public abstract class ZohoDataAccessProvider : DataAccessProvider
	{
		public override string DisplayName { get { return "Zoho CRM"; } }

		protected override DAConnectionInfo _GetConnectionInfo(string strConnectionString)
		{
			return new ZohoConnectionInfo(strConnectionString);
		}

		protected override DAConnection _GetConnection(DAConnectionInfo daInfo)
		{
			return new ZohoConnection(daInfo);
		}

		protected override DAConnectionUI _GetConnectionUI()
		{
			return new ZohoConnectUI();
		}
	}
}
