/*
 * Registers XML as a data source whose capabilities make it a schema-less, single-table reader,
 * with reading allowed only in the license modes tested. It hands the framework an
 * XMLConnectionInfo, an XMLConnection and an XMLConnectionUI.
 */
using EVRIVIK.DataAccess;
using EVRIVIK.Net.Internet;
using DaltaLio.DL;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;
using DaltaLio.Support;
using DaltaLio.DL.XML.DataAccess;
using DaltaLio.DL.XML.DataConnectUI;

namespace DaltaLio.DL.XML
{
	public class XMLDataAccessProvider
		: DataAccessProvider
	{
		public override string DisplayName
		{
			get { return "XML"; }
		}

		protected override Capabilities _InitCapabilities()
		{
			return new Capabilities
			{
				IsReader = License.Current.Mode == LicenseMode.Pro || License.Current.Mode >= LicenseMode.Trial,
				IsWriter = false,
				IsMultiTable = false,
				IsSchemaLess = true
			};
		}

		protected override DAConnectionInfo _GetConnectionInfo(string strConnectionString)
		{
			return new XMLConnectionInfo(strConnectionString);
		}

		protected override DAConnection _GetConnection(DAConnectionInfo daInfo)
		{
			return new XMLConnection(daInfo);
		}

		protected override DAConnectionUI _GetConnectionUI()
		{
			return new XMLConnectionUI();
		}

        public override string DatasetName
        {
            get
            {
                // The runtime class name is returned, so a subclass such as
                // XMLWriterDataAccessProvider reports its own name.
                return this.GetType().Name;
            }
        }

    }
}
