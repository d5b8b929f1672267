using Evrivik.IO;
using System;
using System.Threading;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Evrivik.IO.Serial
{
	/// <summary>
	/// This class is a wrapper for a native windows serial port.
	/// The static class Win32 is used for communicating with the com port.
	/// </summary>
	/// <example>
	/// This sample shows how to call the SerialConnection class
	/// <code>
	/// public static int Main(string[] args)
	/// {
	///		SerialConnection con = new SerialConnection("com1");
	///		con.Open();
	///		con.Write(0x30);
	///		con.ReadByte();
	///		con.Close();
	///		return 0; //success
	/// } 
	/// </code>
	/// </example>
	public class SerialConnection : BaseConnection
	{
		/// <summary>
		/// Constructer for the class. Setup some defaults.
		/// </summary>
		public SerialConnection()
		{
			// The native call checks this length field, so it must be set before the state is
			// passed to SetCommState.
			State.Length = (uint) Marshal.SizeOf(typeof(SerialState));
			State.BaudRate = BaudRate.Rate1200;
			// This assignment is overwritten on the next line; only the later Flags value takes
			// effect.
			State.Flags = SerialFlags.DtrControlNone;
			State.Flags = SerialFlags.Binary;
			State.XOnLim = 2048;
			State.XOffLim = 512;
			State.ByteSize = 8;
			State.Parity = Parity.None;
			State.StopBits = StopBits.One;
			State.XOnChar = (char)0x11;
			State.XOffChar = (char)0x13;
			State.ErrorChar = (char)0x00;
			State.EvtChar = (char)0x00;
			State.EofChar = (char)0x00;
			State.Reserved = 0;
			State.Reserved2 = 0;
		}

		/// <summary>
		/// Constructer for the class. Setup some defaults.
		/// </summary>
		/// <param name="port">Port to use ("COM1", ...etc).</param>
		public SerialConnection(string port)
		{
			this.port = port;

			State.Length = (uint) Marshal.SizeOf(typeof(SerialState));
			State.BaudRate = BaudRate.Rate1200;
			State.Flags = SerialFlags.DtrControlNone;
			// Replaces the previous line's value. This constructor enables RTS handshake, unlike
			// the parameterless one, which sets only Binary.
			State.Flags = SerialFlags.RtsControlHandshake | SerialFlags.Binary;
			State.XOnLim = 2048;
			State.XOffLim = 512;
			State.ByteSize = 8;
			State.Parity = Parity.None;
			State.StopBits = StopBits.One;
			State.XOnChar = (char)0x11;
			State.XOffChar = (char)0x13;
			State.ErrorChar = (char)0x00;
			State.EvtChar = (char)0x00;
			State.EofChar = (char)0x00;
			State.Reserved = 0;
			State.Reserved2 = 0;
		}

		/// <summary>
		/// Opens a connection to the device.
		/// </summary>
		public override void Open()
		{
			Handle = Win32.CreateFile(port,
				(AccessRights) 0xC0000000, 
				ShareMode.Exclusive, IntPtr.Zero,
				Disposition.OpenExisting,
				FileAttributes.None, IntPtr.Zero);

			// The native open can report failure as -1 (INVALID_HANDLE_VALUE), so both values are
			// checked and Handle is reset to zero so later calls see the port as closed.
			if (Handle == IntPtr.Zero ||
				Handle == new IntPtr(-1))
			{
				Handle = IntPtr.Zero;
				throw new System.IO.IOException("SERIAL: Could not open port " + port + " : " + Win32.GetLastError().ToString());
			}
			else
			{
				if (!Win32.SetCommState(Handle, ref State))
				{
					Close();
					throw new System.IO.IOException("SERIAL: Failed to set Comm State!");
				}

				Win32.GetCommTimeouts(Handle, ref Timeout);
				// With both interval and multiplier at 0xFFFFFFFF and a constant between zero and
				// 0xFFFFFFFF, a read returns at once if bytes are queued, otherwise waits up to
				// the constant (here 100 ms) for the first byte.
				Timeout.ReadIntervalTimeout = 0xffffffff;
				Timeout.ReadTotalTimeoutMultiplier = 0xffffffff;
				Timeout.ReadTotalTimeoutConstant = 100;
				Win32.SetCommTimeouts(Handle, ref Timeout);
			}
		}

		/// <summary>
		/// Writes a byte to the port.
		/// </summary>
		/// <param name="data">Byte to send</param>
		public override int Write(byte data)
		{
			int nWritten = 0;
			// The byte is widened to a two-byte buffer but only its first byte is written. On a
			// little-endian machine that is the low byte, which holds the value.
			if (!Win32.WriteFile(Handle, BitConverter.GetBytes((short)data), 1, ref nWritten, IntPtr.Zero))
				throw new System.IO.IOException("SERIAL: Failed to write data   "+Win32.GetLastError().ToString());
			return nWritten;
		}

		/// <summary>
		/// Writes a character to the port.
		/// </summary>
		/// <param name="data">Character to send</param>
		public override int Write(char data)
		{
			return Write((byte)data);
		}

		/// <summary>
		/// Writes a byte array to the port.
		/// </summary>
		/// <param name="data">Data to send</param>
		public override int Write(byte[] data)
		{
			int nWritten = 0;
			if (!Win32.WriteFile(Handle, data, data.Length, ref nWritten, IntPtr.Zero))
				throw new System.IO.IOException("SERIAL: Failed to write data   "+Win32.GetLastError().ToString());
			return nWritten;

		}

		/// <summary>
		/// Reads a byte from the port.
		/// </summary>
		public override int ReadByte()
		{
			byte[] data = new byte[1];
			int readBytes = 0;

			if (!Win32.ReadFile(Handle, data, 1, ref readBytes, IntPtr.Zero))
				throw new System.IO.IOException("SERIAL: Failed to read data   "+Win32.GetLastError().ToString());

			return (readBytes > 0) ? (int) data[0] : -1;
		}

		/// <summary>
		/// Closes an open connection to the device.
		/// </summary>
		public override void Close()
		{
			// Called from the failure paths of Open and SetBaudRate as well, so it must accept any
			// handle state.
			Win32.CloseHandle(Handle);
			Handle = IntPtr.Zero;
		}

		/// <summary>
		/// Changes the baudrate of the open port.
		/// </summary>
		/// <param name="rate"></param>
		public override void SetBaudRate(BaudRate rate)
		{
			// State is read back first so only the baud rate changes; any failure closes the port
			// before throwing.
			if (!Win32.GetCommState(Handle, ref State))
			{
				Close();
				throw new System.IO.IOException("SERIAL: Failed to get Comm State!");
			}
			else
			{
				State.BaudRate = rate;
			}
			if (!Win32.SetCommState(Handle, ref State))
			{
				Close();
				throw new System.IO.IOException("SERIAL: Failed to set Comm State!");
			}
		}

		/// <summary>
		/// Sets the read timeout for the port.
		/// </summary>
		/// <param name="ms">Nr of milliseconds to wait for port.</param>
		public override void SetReadTimeout(uint ms)
		{
			Win32.GetCommTimeouts(Handle, ref Timeout);
			Timeout.ReadIntervalTimeout = 0xffffffff;
			// Same mode as Open: a read returns as soon as a byte is queued, or -1 after ms
			// milliseconds with nothing received.
			Timeout.ReadTotalTimeoutMultiplier = 0xffffffff;
			Timeout.ReadTotalTimeoutConstant = ms;
			Win32.SetCommTimeouts(Handle, ref Timeout);
		}

		/// <summary>
		/// This function will block until data has been received.
		/// </summary>
		public override void WaitForData()
		{
			CommEvent commEvent = CommEvent.None;
			// The mask must be set before waiting; the event that fired is written into commEvent
			// but is not inspected.
			Win32.SetCommMask(Handle, CommEvent.ReceiveChar);
			Win32.WaitCommEvent(Handle, ref commEvent, IntPtr.Zero);
		}
	}


	/// <summary>
	/// Specifies the serial baudrate to use. Only the most common predefined values is listed
	/// </summary>
	public enum BaudRate : uint
	{
		Rate1200 = 1200,
		Rate2400 = 2400,
		Rate4800 = 4800,
		Rate9600 = 9600,
		Rate14400 = 14400,
		Rate19200 = 19200,
		Rate38400 = 38400,
		Rate57600 = 57600,
		Rate115200 = 115200
	} 


	/// <summary>
	/// Define the various serial port flags
	/// </summary>
	public enum SerialFlags : uint
	{
		#region DCB control flags
		
		Binary					= 1 << 0,	/* binary mode, no EOF check */
		RequireParityCheck		= 1 << 1,	/* enable parity checking */
		CtsFlowControl			= 1 << 2,	/* CTS output flow control */
		DsrFlowControl			= 1 << 3,	/* DSR output flow control */
		/// <summary>
		/// DTR and RTS control are two-bit fields, not single flags; use the Mask values to clear a
		/// field before OR-ing a new mode in.
		/// </summary>
		DtrControlNone			= 0 << 4,
		DtrControlAssert		= 1 << 4,
		DtrControlFlowControl	= 2 << 4,
		DtrControlMask			= 3 << 4,	/* DTR flow control type */
		DsrSensitivity			= 1 << 6,	/* DSR sensitivity */
		TxContinueOnXoff		= 1 << 7,	/* XOFF continues Tx */
		OutxXOnXoffControl		= 1 << 8,	/* XON/XOFF out flow control */
		InXXOnXoffControl		= 1 << 9,	/* XON/XOFF in flow control */
		ErrorChar				= 1 << 10,	/* enable error replacement */
		NullStrip				= 1 << 11,	/* enable null stripping */
		RtsControlNone			= 0 << 12,
		RtsControlAssert		= 1 << 12,
		RtsControlHandshake		= 2 << 12,
		RtsControlToggle		= 3 << 12,
		RtsControlMask			= 3 << 12,	/* RTS flow control */
		AbortOnError			= 1 << 14,	/* Abort program on Error (Framing, Parity etc) */
		DiscardNull				= 1 << 15,	/* Discard Nulls */

		/// <summary>
		/// This value also covers bit 15, which DiscardNull uses.
		/// </summary>
		ReservedBits			= 0xffff8000	/* reserved bits */
		
		#endregion
		
	} // End of enum SerialFlags

	/// <summary>
	/// Controls RTS flow control in the DCB.
	/// </summary>
	public enum RtsFlowControl : uint
	{
		Disable = 0,
		Enable = 1,
		Handshake = 2,
		Toggle = 3
	}

	/// <summary>
	/// Controls DTR flow control in the DCB.
	/// </summary>
	public enum DtrFlowControl : uint
	{
		Disable = 0,
		Enable = 1,
		Handshake = 2
	}
  
	/// <summary>
	/// Specifies a parity scheme
	/// </summary>
	public enum Parity : byte
	{
		None = 0,
		Odd = 1,
		Even = 2,
		Mark = 3,
		Space = 4
	}
  
	/// <summary>
	/// Specifies number of stopbits
	/// </summary>
	public enum StopBits : byte
	{
		One = 0,
		OnePointFive = 1,
		Two = 2
	}
  

	/// <summary>
	/// Defines the serial portsetup.
	/// </summary>
	public struct SerialState
	{
		private uint _length;			/* Length of DCB structure */
		private BaudRate _baudRate;			/* Used for native baudrate (see SetupComm description) */
		private SerialFlags _flags;/* Various serial port flags */
		private ushort _reserved;			/* Not currently used (see SetupComm) */
		private ushort _xOnLim;			/* Tx with less characters than this in Tx buffer <-> CTS is false */
		private ushort _xOffLim;			/* Rx with more characters than this in Rx buffer <-> CTS is false */
		private byte _byteSize;			/* Character size used, not to be confused with WORDLEN */
		private Parity _parity;			/* Enable use of Parity error */
		private StopBits _stopBits;		/* Number of stopbits */
		private char _xOnChar;			/* Tx and Rx X-ON character */
		private char _xOffChar;			/* Tx and Rx X-OFF character */
		private char _errorChar;			/* Used for error replacement */
		private char _eofChar;			/* Used to mark end of file */
		private char _evtChar;			/* Used to signal some event */
		private ushort _reserved2;		/* Not currently used (see SetupComm) */
		
		#region Access Properties

		/// <summary>
		/// Length of DCB structure
		/// </summary>
		public uint Length {
			get { return _length; }
			set { _length = value; }
		}

		/// <summary>
		/// Used for native baudrate (see SetupComm description)
		/// </summary>
		public BaudRate BaudRate {
			get { return _baudRate; }
			set { _baudRate = value; }
		}

		/// <summary>
		/// Various serial port flags
		/// </summary>
		public SerialFlags Flags {
			get { return _flags; }
			set { _flags = value; }
		}

		/// <summary>
		/// Access the DTR control flags as an enum
		/// </summary>
		public DtrFlowControl DtrControl {
			// Extracts the two-bit DTR field at bits 4–5. Example: Flags 0x20 gives (0x20 & 0x30)
			// >> 4 = 2, Handshake.
			get { return (DtrFlowControl) ((uint) (_flags & SerialFlags.DtrControlMask) >> 4); }
			set {
				// The old field is cleared first so the new mode does not OR into the previous
				// one. Values above 3 would spill into the next bit.
				_flags &= ~SerialFlags.DtrControlMask;
				_flags |= (SerialFlags) ((uint) value << 4);
			}
		}

		/// <summary>
		/// Access the RTS control flags as an enum
		/// </summary>
		public RtsFlowControl RtsControl {
			// Extracts bits 12–13. Example: RtsControlHandshake (0x2000) gives 0x2000 >> 12 = 2,
			// Handshake.
			get { return (RtsFlowControl) ((uint) (_flags & SerialFlags.RtsControlMask) >> 12); }
			set {
				_flags &= ~SerialFlags.RtsControlMask;
				_flags |= (SerialFlags) ((uint) value << 12);
			}
		}
		   
		/// <summary>
		/// Not currently used (see SetupComm)
		/// </summary>
		public ushort Reserved {
			get { return _reserved; }
			set { _reserved = value; }
		}
		
		/// <summary>
		/// Tx with less characters than this in Tx buffer <-> CTS is false
		/// </summary>
		public ushort XOnLim {
			get { return _xOnLim; }
			set { _xOnLim = value; }
		}
		
		/// <summary>
		/// Rx with more characters than this in Rx buffer <-> CTS is false
		/// </summary>
		public ushort XOffLim {
			get { return _xOffLim; }
			set { _xOffLim = value; }
		}
		   
		/// <summary>
		/// Character size used, not to be confused with WORDLEN
		/// </summary>
		public byte ByteSize {
			get { return _byteSize; }
			set { _byteSize = value; }
		}
		
		/// <summary>
		/// Enable use of Parity error
		/// </summary>
		public Parity Parity {
			get { return _parity; }
			set { _parity = value; }
		}
		
		/// <summary>
		/// Number of stopbits
		/// </summary>
		public StopBits StopBits {
			get { return _stopBits; }
			set { _stopBits = value; }
		}
		
		/// <summary>
		/// Tx and Rx X-ON character
		/// </summary>
		public char XOnChar {
			get { return _xOnChar; }
			set { _xOnChar = value; }
		}
		
		/// <summary>
		/// Tx and Rx X-OFF character
		/// </summary>
		public char XOffChar {
			get { return _xOffChar; }
			set { _xOffChar = value; }
		}
		
		/// <summary>
		/// Used for error replacement
		/// </summary>
		public char ErrorChar {
			get { return _errorChar; }
			set { _errorChar = value; }
		}
		
		/// <summary>
		/// Used to mark end of file
		/// </summary>
		public char EofChar {
			get { return _eofChar; }
			set { _eofChar = value; }
		}
		
		/// <summary>
		/// Used to signal some event
		/// </summary>
		public char EvtChar {
			get { return _evtChar; }
			set { _evtChar = value; }
		}

		/// <summary>
		/// Not currently used (see SetupComm)
		/// </summary>
		public ushort Reserved2 {
			get { return _reserved2; }
			set { _reserved2 = value; }
		}
		
		#endregion
	} // End of struct SerialState

	/// <summary>
	/// Defines serial port timeout settings.
	/// </summary>
	public struct SerialTimeouts
	{
		#region Timeout Fields

		/// <summary>Maximum time between read chars.</summary>
		private uint _readIntervalTimeout;
		/// <summary>Multiplier of characters for read timeout calculation.</summary>
		private uint _readTotalTimeoutMultiplier;
		/// <summary>Constant in milliseconds for read timeout calculation.</summary>
		private uint _readTotalTimeoutConstant;
		/// <summary>Multiplier of characters for write timeout calculation.</summary>
		private uint _writeTotalTimeoutMultiplier;
		/// <summary>Constant in milliseconds for write timeout calculation.</summary>
		private uint _writeTotalTimeoutConstant;

		#endregion
		
		#region Access Properties

		/// <summary>
		/// Maximum time between read chars.
		/// </summary>
		public uint ReadIntervalTimeout {
			get { return _readIntervalTimeout; }
			set { _readIntervalTimeout = value; }
		}
		
		/// <summary>
		/// Multiplier of characters for read timeout calculation.
		/// </summary>
		public uint ReadTotalTimeoutMultiplier {
			get { return _readTotalTimeoutMultiplier; }
			set { _readTotalTimeoutMultiplier = value; }
		}
		
		/// <summary>
		/// Constant in milliseconds for read timeout calculation.
		/// </summary>
		public uint ReadTotalTimeoutConstant {
			get { return _readTotalTimeoutConstant; }
			set { _readTotalTimeoutConstant = value; }
		}
		
		/// <summary>
		/// Multiplier of characters for write timeout calculation.
		/// </summary>
		public uint WriteTotalTimeoutMultiplier {
			get { return _writeTotalTimeoutMultiplier; }
			set { _writeTotalTimeoutMultiplier = value; }
		}
		
		/// <summary>
		/// Constant in milliseconds for write timeout calculation.
		/// </summary>
		public uint WriteTotalTimeoutConstant {
			get { return _writeTotalTimeoutConstant; }
			set { _writeTotalTimeoutConstant = value; }
		}
		
		#endregion
		
	} // End of struct SerialTimeouts


	/// <summary>
	/// Defines the communication event mask.
	/// </summary>
	enum CommEvent : uint
	{
		/// <summary>
		/// Response flag to check errors.
		/// </summary>
		None = 0,
		
		/// <summary>
		/// Character received. 
		/// </summary>
		ReceiveChar = 0x0001,

		/// <summary>
		/// Received event char.
		/// </summary>
		ReceiveEvent = 0x0002,

		/// <summary>
		/// Transmit queue empty.
		/// </summary>
		TransmitEmpty = 0x0004,

		/// <summary>
		/// CTS changed state. 
		/// </summary>
		Cts = 0x0008,

		/// <summary>
		/// DSR changed state. 
		/// </summary>
		Dsr = 0x0010,

		/// <summary>
		/// RLSD changed state.
		/// </summary>
		ReceiveLine = 0x0020,

		/// <summary>
		/// BREAK received. 
		/// </summary>
		Break = 0x0040,

		/// <summary>
		/// Line status error occurred. 
		/// </summary>
		Error = 0x0080,

		/// <summary>
		/// Ring signal detected. 
		/// </summary>
		Ring = 0x0100
	}  
  

}	// End of namespace Evrivik.IO.Serial
