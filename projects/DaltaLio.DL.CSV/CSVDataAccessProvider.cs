/*
 * Registers delimited text files as a data source. The reader provider reports read-only,
 * single-table, schema-less capabilities and supplies the CSV connection-info, connection and
 * connection-UI objects. The derived writer provider reuses those factories but switches the
 * capabilities to write-only and multi-table.
 */
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;
using DaltaLio.DL.CSV.DataConnectUI;

namespace DaltaLio.DL.CSV
{
	public class CSVDataAccessProvider : DataAccessProvider
	{
        public override string DisplayName
        {
            get { return "Delimited File (csv or txt)"; }
        }

		protected override Capabilities _InitCapabilities()
        {
            Capabilities capabilities = new Capabilities();
            capabilities.IsReader = true;
            capabilities.IsWriter = false;
            capabilities.IsMultiTable = false;
            capabilities.IsSchemaLess = true;

            return capabilities;
		}

        protected override DAConnectionInfo _GetConnectionInfo(string strConnectionString)
        {
            return new CSV.DataAccess.CSVConnectionInfo(strConnectionString);
        }

		protected override DAConnection _GetConnection(DAConnectionInfo daInfo)
		{
            return new CSV.DataAccess.CSVConnection(daInfo);
		}

        protected override DAConnectionUI _GetConnectionUI()
        {
            return new CSV.DataConnectUI.CSVConnectionUI();
        }
	}

    #region CSVWriter Data Access Provider

    public class CSVWriterDataAccessProvider : CSVDataAccessProvider
    {
        protected override Capabilities _InitCapabilities()
        {
            // Starts from the reader's capabilities so IsSchemaLess stays true, then overrides
            // only the three flags below.
            Capabilities capabilities = base._InitCapabilities();
            capabilities.IsReader = false;
            // Writing is enabled only in Trial mode or when the license mode's integer value is
            // 200 or higher; otherwise this provider reports neither reading nor writing.
            capabilities.IsWriter = DaltaLio.Support.License.Current.Mode == DaltaLio.Support.LicenseMode.Trial || (int)DaltaLio.Support.License.Current.Mode >= 200;
            capabilities.IsMultiTable = true;

            return capabilities;
        }
    }

    #endregion
}
