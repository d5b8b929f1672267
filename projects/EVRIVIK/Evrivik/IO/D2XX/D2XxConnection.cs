/*
 * D2XxConnection puts the FTDI D2XX native library behind BaseConnection, so a D2XX device takes
 * the same Open, Write, ReadByte and Close calls as a serial port. Open calls ListUnopenDevices,
 * which fills _devList with device names. It then opens the first entry by serial number through
 * FT_W32_CreateFile and applies the inherited State and Timeout structs. Handle is the shared
 * state: Open sets it, every read, write and configuration call uses it, and Close resets it to
 * zero. Open must therefore run before any other call.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Evrivik.IO.Serial;
using Microsoft.Win32.SafeHandles;

namespace Evrivik.IO.D2XX
{
	/// <summary>
	/// This class Is a wrapper for the proprietary FTDI Driver library.
	/// The original code was mostly converted from the FTDI D2XX Programming Guide.
	/// I decided to write this class so that D2XX devices could easily be interchanged with serial port devices.
	/// To print out a list of devices found use the function "ListUnopenDevices()"<br></br>
	/// Example: <c>int count = connection.ListUnopenDevices();</c>
	/// </summary>
    public class D2XxConnection : BaseConnection
	{
		#region DLLImports

		#region Functions

		/// <summary>
		/// This overload returns only the device count, written into count; the buffer argument is
		/// unused and passed as IntPtr.Zero.
		/// </summary>
		[DllImport("FTD2XX.dll")]
		private static extern FtStatus FT_ListDevices(
			ref uint count,
			IntPtr pvArg2,
			uint dwFlags);

		/// <summary>
		/// This overload fills name with the entry at index, in the form selected by dwFlags.
		/// </summary>
		[DllImport("FTD2XX.dll")]
		private static extern FtStatus FT_ListDevices(
			int index,
			byte[] name,
			uint dwFlags);

		[DllImport("FTD2XX.dll")]
		private static extern FtStatus FT_Close(
			IntPtr ftHandle);

		[DllImport("FTD2XX.dll")]
		private static extern FtStatus FT_SetBaudRate(
			IntPtr ftHandle,
			uint dwBaudRate);

		[DllImport("FTD2XX.dll")]
		private static extern FtStatus FT_SetDataCharacteristics(
			IntPtr ftHandle,
			byte  uWordLength,
			byte uStopBits,
			byte uParity);

		[DllImport("FTD2XX.dll")]
		private static extern FtStatus FT_SetFlowControl(
			IntPtr ftHandle,
			char usFlowControl,
			byte uXon,
			byte uXoff);

		[DllImport("FTD2XX.dll")]
		private static extern FtStatus FT_ResetDevice(
			IntPtr ftHandle);

		#endregion

		#region New Methods

		/// <summary>
		/// Open treats a zero return as failure.
		/// </summary>
		[DllImport("FTD2XX.dll")]
		private static extern IntPtr FT_W32_CreateFile(
			String name,
			AccessRights desiredAccess,
			ShareMode shareMode,
			IntPtr securityAttributes,
			Disposition creationDisposition,
			FileAttributes flagsAndAttributes,
			IntPtr templateFile);

		[DllImport("FTD2XX.dll")]
		private static extern Boolean FT_W32_SetCommMask(
			IntPtr handle,
			ref CommEvent commMask);

		[DllImport("FTD2XX.dll")]
		private static extern Boolean FT_W32_WaitCommEvent(
			IntPtr handle,
			ref CommEvent commMask,
			IntPtr lpOverlapped);

		[DllImport("FTD2XX.dll")]
		private static extern Boolean FT_W32_GetCommTimeouts(
			IntPtr handle,
			ref SerialTimeouts timeouts);

		[DllImport("FTD2XX.dll")]
		private static extern Boolean FT_W32_SetCommTimeouts(
			IntPtr handle,
			ref SerialTimeouts timeouts);

		[DllImport("FTD2XX.dll")]
		private static extern Boolean FT_W32_GetCommState(
			IntPtr handle,
			ref SerialState state);

		[DllImport("FTD2XX.dll")]
		private static extern Boolean FT_W32_SetCommState(
			IntPtr handle,
			ref SerialState state);

		[DllImport("FTD2XX.dll")]
		private static extern Boolean FT_W32_ReadFile(
			IntPtr handle,
			byte[] buffer,
			int write,
			ref int written,
			IntPtr overlapped);

		[DllImport("FTD2XX.dll")]
		private static extern Boolean FT_W32_WriteFile(
			IntPtr handle,
			byte[] buffer,
			int write,
			ref int written,
			IntPtr overlapped);

		#endregion

		#endregion

		#region Constants

		#region Open behavior flags (for FT_W32_CreateFile)
		
		/// <summary>
		/// Open casts and ORs these values into the access and attribute arguments of
		/// FT_W32_CreateFile.
		/// </summary>
		public const uint FileAttributeNormal = 0x00000080;
		public const uint GenericReadWrite = 0xC0000000;
		public const uint OpenExisting = 3;

		#endregion

		#region Baud rates

		public const uint FtBaud300 = 300;
		public const uint FtBaud600 = 600;
		public const uint FtBaud1200 = 1200;
		public const uint FtBaud2400 = 2400;
		public const uint FtBaud4800 = 4800;
		public const uint FtBaud9600 = 9600;
		public const uint FtBaud14400 = 14400;
		public const uint FtBaud19200 = 19200;
		public const uint FtBaud38400 = 38400;
		public const uint FtBaud57600 = 57600;
		public const uint FtBaud115200 = 115200;
		public const uint FtBaud230400 = 230400;
		public const uint FtBaud460800 = 460800;
		public const uint FtBaud921600 = 921600;
		public const uint FtBaud390625 = 390625;

		#endregion

		#region Word Lengths

		public const byte FtBits8 = 8;
		public const byte FtBits7 = 7;
		public const byte FtBits6 = 6;
		public const byte FtBits5 = 5;

		#endregion

		#region Stop Bits

		public const byte FtStopBits1 = 0;
		public const byte FtStopBits15 = 1;
		public const byte FtStopBits2 = 2;

		#endregion

		#region Parity

		public const byte FtParityNone = 0;
		public const byte FtParityOdd = 1;
		public const byte FtParityEven = 2;
		public const byte FtParityMark = 3;
		public const byte FtParitySpace = 4;

		#endregion
		
		#region Flow Control

		public const ushort FtFlowNone = 0;
		public const ushort FtFlowRtsCts = 256;
		public const ushort FtFlowDtrDsr = 512;
		public const ushort FtFlowXonXoff = 1024;
		
		#endregion
		
		#region Purge rx and tx buffers

		public const byte FtPurgeRx = 1;
		public const byte FtPurgeTx = 2;
		
		#endregion

		#region Get Device Info

		/// <summary>
		/// FT_ListDevices flags; ListUnopenDevices ORs FtListByIndex with FtOpenBySerialNumber to
		/// fetch one serial number per index.
		/// </summary>
		public const uint FtListNumberOnly = 0x80000000;
		public const uint FtListByIndex = 0x40000000;
		public const uint FtListAll = 0x20000000;

		#endregion

		#region Events

		public const uint FtEventRxchar = 1;
		public const uint FtEventModemStatus = 2;

		#endregion

	  
		#region Communication Masks

		/// <summary>
		/// Private copy of the serial CommEvent mask, so FT_W32_SetCommMask and
		/// FT_W32_WaitCommEvent take a type declared in this class.
		/// </summary>
		private enum CommEvent : uint
		{
			None = 0,
			ReceiveChar = 1,
			ReceiveEvent = 2,
			TransmitEmpty = 4,
			Cts = 8,
			Dsr = 16,
			ReceiveLine = 32,
			Break = 64,
			Error = 128,
			Ring = 256
		}
	
		#endregion

		public const uint FtOpenBySerialNumber = 0x00000001;
		public const uint FtOpenByDescription = 0x00000002;

		#endregion

		#region Enums

		/// <summary>
		/// Status codes returned by the FT_ListDevices and FT_Close imports.
		/// </summary>
		private enum FtStatus : uint
		{
			FtOk = 0,
			FtInvalidHandle = 1,
			FtDeviceNotFound = 2,
			FtDeviceNotOpened = 3,
			FtIoError = 4,
			FtInsufficientResources = 5,
			FtInvalidParameter = 6,
			FtInvalidBaudRate = 7,

			FtDeviceNotOpenedForErase = 8,
			FtDeviceNotOpenedForWrite = 9,
			FtFailedToWriteDevice = 10,
			FtEepromReadFailed = 11,
			FtEepromWriteFailed = 12,
			FtEepromEraseFailed = 13,
			FtEepromNotPresent = 14,
			FtEepromNotProgrammed = 15,
			FtInvalidArgs = 16,
			FtOtherError = 17
		}

		#endregion

		#region Public Variables
		
		/// <summary>
		/// Displays the amount of devices detected that are not currently opened
		/// </summary>
		public int DevicesFound
		{
			// Each read enumerates again, which clears and refills _devList and can show a message
			// box.
			get { return ListUnopenDevices(); }
		}
		
		#endregion
		
		#region Variables

		/// <summary>
		/// Holds device names as strings; Open uses only index 0.
		/// </summary>
		ArrayList _devList = new ArrayList();
		/// <summary>
		/// Holds the status of the most recent FT_ListDevices call.
		/// </summary>
		private FtStatus _ftStatus;

		#endregion

		#region Functions

		/// <summary>
		/// Builds an arraylist of device(s) not currently opened, also returns the count.
		/// </summary>
		public int ListUnopenDevices()
		{
			uint count = 0;
			// One 64-byte buffer is reused for every index.
			byte[] name = new byte[64];

			_devList.Clear();

			// The first pass asks only for the number of devices.
			_ftStatus = FT_ListDevices(
				ref count,
				IntPtr.Zero,
				FtListNumberOnly);

			// If counting fails, the method returns 0 with _devList left empty and shows no
			// message.
			if(_ftStatus == FtStatus.FtOk)
			{
				for(int i=0;i<count;i++)
				{
					_ftStatus = FT_ListDevices(
						i,
						name,
						FtListByIndex | FtOpenBySerialNumber);

					if(_ftStatus == FtStatus.FtOk)
					{
						// All 64 bytes are decoded, not just the bytes up to the first zero.
						_devList.Add(new ASCIIEncoding().GetString(name, 0, name.Length));
					}
					else
					{
						// On a failure partway through, the names already added stay in _devList,
						// yet 0 is returned.
						MessageBox.Show("Error listing devices" + Convert.ToString(_ftStatus),"Error");
						return 0;
					}
				}
			}
			return _devList.Count;
		}

		/// <summary>
		/// Opens a connection
		/// </summary>
		public override void Open()
		{
            // With no devices found, Open returns without throwing and Handle keeps its previous
            // value.
            ListUnopenDevices();
            
			if (_devList.Count > 0)
			{
				// FtOpenBySerialNumber is ORed into the attributes so the driver takes the name as
				// a serial number.
				Handle = FT_W32_CreateFile(
					(string) _devList[0],
					(AccessRights) GenericReadWrite,
					ShareMode.Exclusive,
					IntPtr.Zero,
					Disposition.OpenExisting,
					(FileAttributes) (FileAttributeNormal | FtOpenBySerialNumber),
					IntPtr.Zero);
            
				if(Handle == IntPtr.Zero)
				{
					throw new Exception("D2XX: Open failed");
				}
				else
				{
					// The inherited State is applied unchanged; on failure the handle is closed
					// before the exception so it is not left open.
					if(!FT_W32_SetCommState(Handle, ref State))
					{
						Close();
						throw new System.IO.IOException("D2XX: Failed to set Comm State!");
					}

					// The return values of the timeout calls are ignored. With interval MAXDWORD
					// and a nonzero multiplier and constant, a read returns at once if data is
					// queued. Otherwise it waits up to multiplier × bytes + constant; for ReadByte
					// that is 10 × 1 + 100 = 110 ms.
					FT_W32_GetCommTimeouts(Handle, ref Timeout);
					Timeout.ReadIntervalTimeout = 0xffffffff;
					Timeout.ReadTotalTimeoutMultiplier = 10;
					Timeout.ReadTotalTimeoutConstant = 100;
					FT_W32_SetCommTimeouts(Handle, ref Timeout);
				}
			}
		}

		/// <summary>
		/// Writes a series of bytes
		/// </summary>
		/// <param name="data">Data to send</param>
		public override int Write(byte[] data)
		{
			int bytes = 0;
			// The returned count is the number of bytes the driver reports as written.
			if (!FT_W32_WriteFile(Handle, data, data.Length, ref bytes, IntPtr.Zero))
				throw new Exception("Failed To Write " + Convert.ToString(_ftStatus));
			return bytes;
		}

		/// <summary>
		/// Writes a byte to the port.
		/// </summary>
		/// <param name="value">Byte to send</param>
		public override int Write(byte value)
		{
			return Write(new byte[] {value});
		}
		
		/// <summary>
		/// Writes a character to the port.
		/// </summary>
		/// <param name="value">Char to send</param>
		public override int Write(char value)
		{
			// Only the low 8 bits of the char are sent, so U+0141 goes out as 0x41.
			return Write(new byte[] { (byte)value});
		}

		/// <summary>
		/// Reads a byte from the port.
		/// </summary>
		public override int ReadByte()
		{
			byte[] data = new byte[1];
			int readBytes = 0;

			if (!FT_W32_ReadFile(Handle, data, 1, ref readBytes, IntPtr.Zero))
				throw new System.IO.IOException("SERIAL: Failed to read data   ");

			// A read that times out succeeds with zero bytes and yields -1, which keeps "no data"
			// apart from a read error, which throws.
			return (readBytes > 0) ? (int) data[0] : -1;
		}

		/// <summary>
		/// This function will block until data has been received.
		/// </summary>
		public override void WaitForData()
		{
			// With no overlapped structure, WaitCommEvent blocks the calling thread until a
			// received character sets the mask; both return values are ignored.
			CommEvent commMask = CommEvent.ReceiveChar;
			FT_W32_SetCommMask(Handle, ref commMask);
			FT_W32_WaitCommEvent(Handle, ref commMask, IntPtr.Zero);
		}

		/// <summary>
		/// Sets the read timeout for the port.
		/// </summary>
		/// <param name="ms">Nr of milliseconds to wait for port.</param>
		public override void SetReadTimeout(uint ms)
		{
			// The multiplier is 0, so the wait no longer depends on the byte count: with ms =
			// 1000, ReadByte returns -1 after about 1000 ms of silence.
			FT_W32_GetCommTimeouts(Handle, ref Timeout);
			Timeout.ReadIntervalTimeout = 0xffffffff;
			Timeout.ReadTotalTimeoutMultiplier = 0;
			Timeout.ReadTotalTimeoutConstant = ms;
			FT_W32_SetCommTimeouts(Handle, ref Timeout);
		}

		public override void SetBaudRate(BaudRate rate)
		{
			// Read-modify-write: the current device state is fetched so that only the baud rate
			// changes. A failure at either step closes the connection.
			if (!FT_W32_GetCommState(Handle, ref State))
			{
				Close();
				throw new System.IO.IOException("SERIAL: Failed to get Comm State!");
			}
			else
			{
				State.BaudRate = rate;
			}
			if (!FT_W32_SetCommState(Handle, ref State))
			{
				Close();
				throw new System.IO.IOException("SERIAL: Failed to set Comm State!");
			}
		}
		   
		/// <summary>
		/// Close the port.
		/// </summary>
		public override void Close()
		{
			// Close is safe to call twice because Handle is zeroed after the first call; the
			// FT_Close status is discarded.
			if(Handle != IntPtr.Zero)
			{
				int closeReturn = (int) FT_Close(Handle);
				Handle = IntPtr.Zero;
			}
		}
		
		#endregion

	} //	End of class D2XConnection
} //	End of namespace
