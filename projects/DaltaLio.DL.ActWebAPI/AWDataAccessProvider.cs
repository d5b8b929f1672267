using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;
using DaltaLio.DL.ActWebAPI.DataAccess;
using DaltaLio.DL.ActWebAPI.DataConnectUI;
using EVRIVIK.Security;
using EVRIVIK.Common;
using DaltaLio.Support;

namespace DaltaLio.DL.ActWebAPI
{
	/// <summary>
	/// Summary description for AWDataAccessProvider.
	/// </summary>
	public abstract class AWDataAccessProvider : DataAccessProvider
	{
        /// <summary>
        /// Name shown to users for both the reader and the writer built on this provider.
        /// </summary>
        public override string DisplayName { get { return "Act! Web API"; } }

        protected override DAConnectionInfo _GetConnectionInfo(string strConnectionString)
        {
            return new AWConnectionInfo(strConnectionString);
        }

        protected override DAConnection _GetConnection(DAConnectionInfo daInfo)
        {
            return new AWConnection(daInfo);
        }

        protected override DAConnectionUI _GetConnectionUI()
        {
            return new AWConnectUI();
        }

        protected override bool _CanRun { get { return true; } }
        public override int OverridePriority { get { return 1; } }
    }

    /// <summary>
    /// Read side of the connector; it never reports itself as a writer.
    /// </summary>
    public class AWDataReader : AWDataAccessProvider
    {
        protected override Capabilities _InitCapabilities()
        {
            var license = License.Current;

            // Trial and Unlicensed licence modes always allow reading; other modes depend on
            // the product and tier checks below.
            var canRead = license.Mode.In(LicenseMode.Trial, LicenseMode.Unlicensed);
            if (!canRead)
            {
                if (license.LicenseProductID == "ACT")
                    canRead = license.Mode >= LicenseMode.Standard;
                else
                    canRead = license.Mode >= LicenseMode.Enterprise;
            }
            // A non-subscription licence turns reading off whatever the mode allowed above.
            if (!license.SubscriptionMode) //only subscription based right now
                canRead = false;
            return new Capabilities { IsReader = canRead, IsWriter = false, IsMultiTable = false };
        }
    }

    public class AWDataWriter : AWDataAccessProvider
    {
        protected override Capabilities _InitCapabilities()
        {
            var license = License.Current;

            // Same rule as the reader, except that for the "ACT" product the Basic tier is
            // enough to write, where reading needs Standard.
            var canWrite = license.Mode.In(LicenseMode.Trial, LicenseMode.Unlicensed);
            if (!canWrite)
            {
                if (license.LicenseProductID == "ACT")
                    canWrite = license.Mode >= LicenseMode.Basic;
                else
                    canWrite = license.Mode >= LicenseMode.Enterprise;
            }
            // A non-subscription licence turns writing off whatever the mode allowed above.
            if (!license.SubscriptionMode) //only subscription based right now
                canWrite = false;

            return new Capabilities { IsReader = false, IsWriter = canWrite, IsMultiTable = false };
        }
    }
}
