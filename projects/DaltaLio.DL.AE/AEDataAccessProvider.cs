using EVRIVIK.Common;
using EVRIVIK.DataAccess;

using DaltaLio.Support;
using DaltaLio.DL;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;

using DaltaLio.DL.AE.DataAccess;
using DaltaLio.DL.AE.DataConnectUI;

//
//				Data Access Provider Class
//
namespace DaltaLio.DL.AE
{
	/// <summary>
	/// Shared base for the reader and writer providers; both build the same connection info,
	/// connection and connect UI, and differ only in their declared capabilities.
	/// </summary>
	public abstract class AEDataAccessProvider : DataAccessProvider
	{
		public override string DisplayName
		{
			get
			{
				return "Act! Essentials";
			}
		}


		protected override DAConnectionInfo _GetConnectionInfo (string strConnectionString)
		{
			return new AEConnectionInfo(strConnectionString);
		}

		protected override DAConnection _GetConnection(DAConnectionInfo daInfo)
		{
			return new AEConnection(daInfo);
		}

		protected override DAConnectionUI _GetConnectionUI ()
		{
			return new AEConnectUI();
		}

		protected override bool _CanRun
		{
			get
			{
				return true;
			}
		}

        /// <summary>
        /// Priority 1 is what this provider reports when the host compares it with other providers.
        /// </summary>
        public override int OverridePriority
        {
            get
            {
                return 1;
            }
        }

    }



    //
    //
    //
    public class AEDataReader : AEDataAccessProvider
	{
        /// <summary>
        /// Reading is offered only under the Enterprise mode or one at or above
        /// Standard; this provider never writes and handles one table at a time.
        /// </summary>
        protected override Capabilities _InitCapabilities()
        {
            return new Capabilities
            {
				// AE will be the one reader when licensed for reading or up.
				IsReader = (License.Current.Mode == LicenseMode.Enterprise) || (License.Current.Mode >= LicenseMode.Standard),
                IsWriter = false,
                IsMultiTable = false
            };
        }
    }

	//
	//
	//
	public class AEDataWriter : AEDataAccessProvider
    {
        /// <summary>
        /// The writer side is not gated by license here; which tables it gets is limited in
        /// AEConnection._OrderOfTables.
        /// </summary>
        protected override Capabilities _InitCapabilities()
        {
            return new Capabilities
            {
                IsReader = false,
                IsWriter = true,
                IsMultiTable = false
            };
        }
    }


}
