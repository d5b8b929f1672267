using System;
using Evrivik.IO.Serial;

namespace Evrivik.IO
{
	/// <summary>
	/// Abstract communication class
	/// </summary>
	public abstract class BaseConnection
	{
		/// <summary>
		/// Holds the full line configuration as one block; each setter changes one field or flag
		/// and resends the whole block, so the fields must stay consistent with each other.
		/// </summary>
		protected SerialState State;
		/// <summary>
		/// Kept for concrete connections to fill in from SetReadTimeout; no setter in this class
		/// sends it to the device.
		/// </summary>
		protected SerialTimeouts Timeout;

		/// <summary>
		/// Handle to comm port
		/// </summary>
		protected nint Handle = IntPtr.Zero;

		/// <summary>
		/// Port to use
		/// </summary>
		protected string port = "COM1";
		/// <summary>
		/// A connection counts as open exactly when Handle is non-zero, so Close must reset Handle
		/// to IntPtr.Zero, or the setters will keep writing to a released handle.
		/// </summary>
		public bool IsOpen { get => Handle != IntPtr.Zero; }

		/// <summary>
		/// Port to use
		/// </summary>
		public string Port
		{
			// Changing the port name on an open connection closes it and reopens it on the new
			// name; a closed connection only stores the name, which Open uses later.
			get => port; set
			{
				port = value;
				if (Handle != IntPtr.Zero)
				{
					// Close must come before Open so that the old handle is released before a new
					// one is acquired; if Open fails afterwards, the connection stays closed.
					Close();
					Open();
				}
			}
		}

		/// <summary>
		/// Baud Rate
		/// </summary>
		public BaudRate BaudRate
		{
			// Every line setting below follows one pattern: the cached State is always updated,
			// and it is pushed to the device only while a handle is open. A closed connection
			// keeps the value until Open applies State.
			get => State.BaudRate; set
			{
				State.BaudRate = value;
				// The result of SetCommState is not checked, so a value the driver rejects still
				// remains in State and is read back by the getter as if it were in effect.
				if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State);
			}
		}

		/// <summary>
		/// Character to auto trigger event
		/// </summary>
		public char EvtChar
		{
			get => State.EvtChar; set
			{
				// Stored and sent like the other settings; a closed port only keeps the character
				// until the next Open.
				State.EvtChar = value;
				if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State);
			}
		}

		/// <summary>
		/// How many stop bits to use
		/// </summary>
		public StopBits StopBits { get => State.StopBits; set { State.StopBits = value; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }

		/// <summary>
		/// Parity type to use for error checking
		/// </summary>
		public Parity Parity { get => State.Parity; set { State.Parity = value; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }
		
		/// <summary>
		/// How many bytes to utilize per byte sent
		/// ie. 8 bits / byte sent
		/// </summary>
		public byte ByteSize { get => State.ByteSize; set { State.ByteSize = value; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }

		/// <summary>
		/// Hardware flow control for dtr pin
		/// </summary>
		public DtrFlowControl DtrControl { get => State.DtrControl; set { State.DtrControl = value; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }

		/// <summary>
		/// Hardware flow control for rts pin
		/// </summary>
		public RtsFlowControl RtsControl { get => State.RtsControl; set { State.RtsControl = value; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }

		/// <summary>
		/// Binary transmission mode. (required)
		/// </summary>
		public bool Binary { get => (State.Flags & SerialFlags.Binary) != 0; set { if (value) State.Flags |= SerialFlags.Binary; else State.Flags &= ~SerialFlags.Binary; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }

		/// <summary>
		/// Obey CTS line for hardware flow control
		/// </summary>
		public bool CtsFlow { get => (State.Flags & SerialFlags.CtsFlowControl) != 0; set { if (value) State.Flags |= SerialFlags.CtsFlowControl; else State.Flags &= ~SerialFlags.CtsFlowControl; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }

		/// <summary>
		/// Obey DSR line for hardware flow control
		/// </summary>
		public bool DsrFlow { get => (State.Flags & SerialFlags.DsrFlowControl) != 0; set { if (value) State.Flags |= SerialFlags.DsrFlowControl; else State.Flags &= ~SerialFlags.DsrFlowControl; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }

		/// <summary>
		/// Required for DTR control/hardware
		/// </summary>
		public bool DsrSensitivity { get => (State.Flags & SerialFlags.DsrSensitivity) != 0; set { if (value) State.Flags |= SerialFlags.DsrSensitivity; else State.Flags &= ~SerialFlags.DsrSensitivity; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }

		/// <summary>
		/// Check for parity errors
		/// </summary>
		public bool CheckParity { get => (State.Flags & SerialFlags.RequireParityCheck) != 0; set { if (value) State.Flags |= SerialFlags.RequireParityCheck; else State.Flags &= ~SerialFlags.RequireParityCheck; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }

		/// <summary>
		/// Transmit XOn regardless of whether or not recieving end has XOff state
		/// </summary>
		public bool TransmitContinueOnXOff { get => (State.Flags & SerialFlags.TxContinueOnXoff) != 0; set { if (value) State.Flags |= SerialFlags.TxContinueOnXoff; else State.Flags &= ~SerialFlags.TxContinueOnXoff; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }

		/// <summary>
		/// OnOff flow control for transmittion
		/// </summary>
		public bool TransmitXOnXOff { get => (State.Flags & SerialFlags.OutxXOnXoffControl) != 0; set { if (value) State.Flags |= SerialFlags.OutxXOnXoffControl; else State.Flags &= ~SerialFlags.OutxXOnXoffControl; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }

		/// <summary>
		/// OnOff flow control for recieving
		/// </summary>
		public bool ReceiveXOnXOff { get => (State.Flags & SerialFlags.InXXOnXoffControl) != 0; set { if (value) State.Flags |= SerialFlags.InXXOnXoffControl; else State.Flags &= ~SerialFlags.InXXOnXoffControl; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }

		/// <summary>
		/// Replace corrupt bytes with 'ErrorChar'
		/// </summary>
		public bool ErrorCharEnable { get => (State.Flags & SerialFlags.ErrorChar) != 0; set { if (value) State.Flags |= SerialFlags.ErrorChar; else State.Flags &= ~SerialFlags.ErrorChar; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }

		/// <summary>
		/// Toss NULLs
		/// </summary>
		public bool DiscardNull { get => (State.Flags & SerialFlags.NullStrip) != 0; set { if (value) State.Flags |= SerialFlags.NullStrip; else State.Flags &= ~SerialFlags.NullStrip; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }

		/// <summary>
		/// Abort all i/o operation when a comm error occurs
		/// </summary>
		public bool AbortOnError { get => (State.Flags & SerialFlags.AbortOnError) != 0; set { if (value) State.Flags |= SerialFlags.AbortOnError; else State.Flags &= ~SerialFlags.AbortOnError; if (Handle != IntPtr.Zero) Win32.SetCommState(Handle, ref State); } }

		/// <summary>
		/// Open port with current configuration
		/// </summary>
		public abstract void Open();

		/// <summary>
		/// Releases port for other applications to use
		/// </summary>
		public abstract void Close();

		/// <summary>
		/// Write a byte of data to the serial port
		/// </summary>
		/// <param name="data">Byte to send</param>
		public abstract int Write(byte data);

		/// <summary>
		/// Write a byte of data to the serial port
		/// </summary>
		/// <param name="data">Byte to send</param>
		public abstract int Write(char data);

		/// <summary>
		/// Write an array of bytes to the serial port
		/// </summary>
		/// <param name="data">Array to send</param>
		public abstract int Write(byte[] data);

		/// <summary>
		/// Read a byte of data available in the buffer
		/// </summary>
		public abstract int ReadByte();

		/// <summary>
		/// Wait for data to arrive in the buffer
		/// </summary>
		public abstract void WaitForData();

		/// <summary>
		/// Set the response timeout in ms
		/// </summary>
		/// <param name="ms">Number of miliseconds to wait before timing out</param>
		public abstract void SetReadTimeout(uint ms);

		/// <summary>
		/// Change the current Baud rate. Convenience member for BaudRate
		/// </summary>
		/// <param name="rate">New baud rate</param>
		public abstract void SetBaudRate(BaudRate rate);
	}
}
