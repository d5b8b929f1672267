using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;
using DaltaLio.DL.ACT.DataAccess;
using DaltaLio.DL.ACT.DataConnectUI;

namespace DaltaLio.DL.ACT
{
	/// <summary>
	/// Base of the ACT! reader and writer: the name, connection info, connection and UI they
	/// share; each derived provider sets its own capabilities.
	/// </summary>
	public abstract class ACTDataAccessProvider : DataAccessProvider
	{
		public override string DisplayName
		{
			get { return "ACT!"; }
		}

		protected override DAConnectionInfo _GetConnectionInfo(string strConnectionString)
		{
			return new ActConnectionInfo(strConnectionString);
		}

		protected override DAConnection _GetConnection(DAConnectionInfo daInfo)
		{
			return new ACTConnection(daInfo);
		}

		protected override DAConnectionUI _GetConnectionUI()
		{
			return new ACTConnectionUI();
		}
	}
}
