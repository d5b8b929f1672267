/*
 * Defines five data access providers for Office files: Access mdb and accdb, Excel xls and xlsx
 * through OLE DB, and a native Excel reader. Each provider pairs a display name with a
 * capabilities set, a factory for connection info built from a connection string, a connection
 * factory and a settings panel factory. The four OLE DB providers each hold an OLE DB ProgID,
 * which they pass into their connection info and look up in the registry in _CanRun. None of the
 * providers writes or handles multiple tables, each gates reading on the current license mode, and
 * the three Excel providers are also flagged schema-less.
 */
using System;
using System.Data.Common;
using System.Windows.Forms;

using EVRIVIK;

using DevExpress.XtraEditors;

using Microsoft.Win32;

using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;
using DaltaLio.DL.MSOffice.DataAccess;
using DaltaLio.DL.MSOffice.DataConnectUI;
using DaltaLio.Support;

namespace DaltaLio.DL.MSOffice
{
	/// <summary>
	/// Access 2000-2003 provider; it uses the same ACE 12.0 ProgID as the 2007 provider, even for
	/// mdb files.
	/// </summary>
	public class MSAccessDataAccess2003Provider : DataAccessProvider
	{
		private string strOleDbProvider = "Microsoft.ACE.OLEDB.12.0";
	
		public override string DisplayName
		{
			get {return "MS Access 2000-2003 Database (mdb)";}
		}

		protected override DaltaLio.DL.DataAccessProvider.Capabilities _InitCapabilities()
		{
			var cap = new DaltaLio.DL.DataAccessProvider.Capabilities();
            // Reading is allowed in Trial mode or in any LicenseMode whose value is at least
            // Pro's; this relies on the enum's declared order, so reordering LicenseMode changes
            // who can read.
            cap.IsReader = License.Current.Mode == LicenseMode.Trial || License.Current.Mode >= LicenseMode.Pro;
			cap.IsWriter = false;
			cap.IsMultiTable = false;
			return cap;
		}

		protected override bool _CanRun
		{
			get 
			{ 
				try 
				{
					// Opens the ProgID under HKEY_CLASSES_ROOT; a registered OLE DB provider has a
					// key there, so a missing key means the provider cannot run on this machine.
					RegistryKey objLocalMachineKey = Registry.ClassesRoot.OpenSubKey(strOleDbProvider);
					// A null key is turned into an exception so the one catch below maps both a
					// missing key and a registry access error to false.
					if (objLocalMachineKey == null) throw new ApplicationException();
					// The key is needed only to prove it exists, so it is closed at once.
					objLocalMachineKey.Close();
				}
				catch 
				{
					return false;
				}
				return true; 
			}
		}

		protected override DAConnectionInfo _GetConnectionInfo(string strConnectionString)
		{
			return new MSAccessConnectionInfo(strConnectionString, this.strOleDbProvider);
		}

		protected override DAConnection _GetConnection(DAConnectionInfo daInfo)
		{
			return new MSAccessConnection(daInfo);
		}
		
        protected override DAConnectionUI _GetConnectionUI()
        {
            // The "mdb" extension narrows the panel's file dialog to mdb files, with the display
            // name as the filter label.
            return new MSAccessConnectionUI(this.DisplayName, "mdb");
        }
	}

	public class MSAccessDataAccess2007Provider : DataAccessProvider
	{
		private string strOleDbProvider = "Microsoft.ACE.OLEDB.12.0";
	
		public override string DisplayName
		{
			get {return "MS Access 2007-2016 Database (accdb)";}
		}

		protected override DaltaLio.DL.DataAccessProvider.Capabilities _InitCapabilities()
		{
			var cap = new DaltaLio.DL.DataAccessProvider.Capabilities();
            cap.IsReader = License.Current.Mode == LicenseMode.Trial || License.Current.Mode >= LicenseMode.Pro;
			cap.IsWriter = false;
			cap.IsMultiTable = false;
			return cap;
		}

		protected override bool _CanRun
		{
			get 
			{ 
				try 
				{
					RegistryKey objLocalMachineKey = Registry.ClassesRoot.OpenSubKey(strOleDbProvider);
					if (objLocalMachineKey == null) throw new ApplicationException();
                    objLocalMachineKey.Close();
				}
				catch 
				{
					return false;
				}
				return true; 
			}
		}

		protected override DAConnectionInfo _GetConnectionInfo(string strConnectionString)
		{
			return new MSAccessConnectionInfo(strConnectionString, this.strOleDbProvider);
		}

		protected override DAConnection _GetConnection(DAConnectionInfo daInfo)
		{
			return new MSAccessConnection(daInfo);
		}
		
		protected override DAConnectionUI _GetConnectionUI()
        {
			// Same panel as the mdb provider, but the file dialog is filtered to accdb files.
			return new MSAccessConnectionUI(this.DisplayName, "accdb");
		}
	}

	public class MSExcelDataAccess2003Provider : DataAccessProvider
	{
		/// <summary>
		/// The only provider here that uses the Jet 4.0 OLE DB ProgID rather than ACE 12.0.
		/// </summary>
		private string strOleDbProvider = "Microsoft.Jet.OLEDB.4.0";
		public override string DisplayName
		{
			get {return "MS Excel 2000-2003 (xls)";}
		}

		protected override DaltaLio.DL.DataAccessProvider.Capabilities _InitCapabilities()
		{
			var cap = new DaltaLio.DL.DataAccessProvider.Capabilities();
            cap.IsReader = License.Current.Mode == LicenseMode.Trial || License.Current.Mode >= LicenseMode.Pro;
			cap.IsWriter = false;
			cap.IsMultiTable = false;
			cap.IsSchemaLess = true;
			return cap;
		}

		protected override bool _CanRun
		{
			get 
			{ 
				try 
				{
					RegistryKey objLocalMachineKey = Registry.ClassesRoot.OpenSubKey(strOleDbProvider);
					if (objLocalMachineKey == null) throw new ApplicationException();
                    objLocalMachineKey.Close();
                }
				catch 
				{
					return false;
				}
				return false; 
			}
		}

		protected override DAConnectionInfo _GetConnectionInfo(string strConnectionString)
		{
			return new MSExcelConnectionInfo(strConnectionString, this.strOleDbProvider);
		}

		protected override DAConnection _GetConnection(DAConnectionInfo daInfo)
		{
			return new MSExcelConnection(daInfo);
		}
		
		protected override DaltaLio.DL.DataConnectUI.DAConnectionUI _GetConnectionUI()
        {
			return new MSExcelConnectionUI(this.DisplayName, "xls");
		}
	}
	
	public class MSExcelDataAccess2007Provider : DataAccessProvider
	{
		private string strOleDbProvider = "Microsoft.ACE.OLEDB.12.0";
		public override string DisplayName
		{
			get {return "MS Excel 2007-2016 (xlsx)";}
		}

		protected override DaltaLio.DL.DataAccessProvider.Capabilities _InitCapabilities()
		{
			var cap = new DaltaLio.DL.DataAccessProvider.Capabilities();
            cap.IsReader = License.Current.Mode == LicenseMode.Trial || License.Current.Mode >= LicenseMode.Pro;
			cap.IsWriter = false;
			cap.IsMultiTable = false;
			cap.IsSchemaLess = true;
			return cap;
		}

		protected override bool _CanRun
		{
			get 
			{ 
				try 
				{
					RegistryKey objLocalMachineKey = Registry.ClassesRoot.OpenSubKey(strOleDbProvider);
					if (objLocalMachineKey == null) throw new ApplicationException();
                    objLocalMachineKey.Close();
                }
				catch 
				{
					return false;
				}
				return false; 
			}
		}

		protected override DAConnectionInfo _GetConnectionInfo(string strConnectionString)
		{
			return new MSExcelConnectionInfo(strConnectionString, this.strOleDbProvider);
		}

		protected override DAConnection _GetConnection(DAConnectionInfo daInfo)
		{
			return new MSExcelConnection(daInfo);
		}
		
		protected override DaltaLio.DL.DataConnectUI.DAConnectionUI _GetConnectionUI()
        {
			return new MSExcelConnectionUI(this.DisplayName, "xlsx");
		}
	}

    /// <summary>
    /// Holds no OLE DB ProgID and does not override _CanRun, so whether it can run is left to the
    /// base class.
    /// </summary>
    public class NativeExcelDataAccessProvider : DataAccessProvider
    {
        public override string DisplayName
        {
            get { return "MS Excel (1997-2016 - xls, xlsx or xlsm)"; }
        }

        protected override DaltaLio.DL.DataAccessProvider.Capabilities _InitCapabilities()
        {
            var cap = new DaltaLio.DL.DataAccessProvider.Capabilities();
            cap.IsReader = License.Current.Mode == LicenseMode.Trial || License.Current.Mode >= LicenseMode.Pro;
            cap.IsWriter = false;
            cap.IsMultiTable = false;
            cap.IsSchemaLess = true;
            return cap;
        }

        protected override DAConnectionInfo _GetConnectionInfo(string strConnectionString)
        {
            // Takes only the connection string, since unlike the OLE DB providers there is no
            // ProgID to pass.
            return new NativeExcelConnectionInfo(strConnectionString);
        }

        protected override DAConnection _GetConnection(DAConnectionInfo daInfo)
        {
            return new NativeExcelConnection(daInfo);
        }

        protected override DaltaLio.DL.DataConnectUI.DAConnectionUI _GetConnectionUI()
        {
            // The panel takes no filter arguments because its own designer code sets the file
            // dialog filter to xls, xlsx and xlsm.
            return new NativeExcelConnectionUI();
        }
    }
}
