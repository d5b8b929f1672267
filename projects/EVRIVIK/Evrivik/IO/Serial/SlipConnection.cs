using System;
using System.Collections;
using System.Threading;
using Evrivik.IO.D2XX;

namespace Evrivik.IO.Serial {
  
	/// <summary>
	/// This class combines Serial connections with the SLIP protocol. Normally
	/// you would use this class instead of "SerialConnection" when operating 
	/// serial port devices that implements SLIP and presents itself as a
	/// virtual VCP device on the USB port
	/// </summary>
	/// <example><code>
	/// using Evrivik.IO.Serial;
	/// 
	/// public class tester
	/// {
	///		static int Main(string[] args)
	///		{
	///			SlipConnection s = new SlipConnection();
	///			s.Port = "COM2";
	///			s.BaudRate = BaudRate.Rate9600;
	///			s.Open();
	///			s.Send(0xfe, 0x01, 0xff);
	///			System.Threading.Thread.Sleep(1000);
	///			byte[] array = s.Receive(1000);
	///			s.Close();
	///			return 0;
	///		}
	/// }
	/// </code></example>
    public class SlipConnection
	{
		/// <summary>
		/// Defaults to COM1 so properties such as Port and BaudRate can be set before Open.
		/// </summary>
		BaseConnection _con = new SerialConnection("COM1");

		/// <summary>
		/// Overriden constructor for creating
		/// a new slip connection.
		/// </summary>
		public SlipConnection()
		{}

		public SlipConnection(string port)
		{
			_con = new SerialConnection(port);
		}

		public SlipConnection(string port, BaudRate baudRate)
		{
			_con = new SerialConnection(port);
			// Stored only in the connection settings; it is applied to the port when Open sends
			// the state.
			_con.BaudRate = baudRate;
		}
	
		/// <summary>
		/// Property makes it easier to access the base
		/// connection of the SlipConnection.
		/// </summary>
		public BaseConnection Con {
			get { return _con; }
			set { _con = value; }
		}

		/// <summary>
		/// Property for setting the port name.
		/// </summary>
		public string Port {
			get { return _con.Port; }
			set { _con.Port = value; }
		}
		
		/// <summary>
		/// Property for setting the BaudRate.
		/// </summary>
		public BaudRate BaudRate {
			get { return (BaudRate) _con.BaudRate; }
			set { _con.BaudRate = value; }
		}

		/// <summary>
		/// Opens the connection. If the port is set to 'D2XX' the
		/// connection is exchanged for a D2XX connection over the
		/// USB-port to communicate with EVRIVIK-equipment.
		/// </summary>
		public void Open()
		{
			// The port name "D2XX" selects the USB driver path. Only the baud rate is carried
			// over, and other settings made on the old connection are lost; the fixed settings
			// below are then reapplied.
			if (Port == "D2XX") {
				//	For D2XX communications the connection must be exchanged
				//	from SerialConnection to D2XxConnection
				BaudRate baud = _con.BaudRate;
				_con = new D2XxConnection();
				_con.BaudRate = baud;
			}
			_con.ByteSize = 8;
			_con.Parity = Parity.None;
			_con.StopBits = StopBits.One;
			_con.Binary = true;
			_con.DsrSensitivity = false;
			_con.CheckParity = false;
			_con.TransmitXOnXOff = false;
			_con.ReceiveXOnXOff = false;
			_con.DiscardNull = false;
			_con.AbortOnError = false;
			_con.CtsFlow = false;
			_con.DsrFlow = false;
			_con.DtrControl = DtrFlowControl.Disable;
			_con.RtsControl = RtsFlowControl.Handshake;
			// 0xC0 is the SLIP frame delimiter, so the event character marks frame boundaries.
			_con.EvtChar = (char) 0xC0;
			_con.Open();
		}
		
		public void Open(BaudRate rate)
		{
			_con.BaudRate = rate;
			Open();
		}

		public void Close()
		{
			_con.Close();
		}

		/// <summary>
		/// Changes the baudrate of the open port.
		/// Call this function when you want to chane the
		/// baudrate on an existing connection without the
		/// overhead of closing and reopening the connection.
		/// </summary>
		public void SetBaudRate(BaudRate rate)
		{
			_con.SetBaudRate(rate);
		}

		/// <summary>
		/// Sends an array of bytes over the serial interface.
		/// </summary>
		/// <param name="data">Data to send.</param>
		public void Send(params byte[] data)
		{
			if (!_con.IsOpen)
				throw new System.IO.IOException("SLIP: COM Port not open.");
			
			ArrayList buf = new ArrayList();

			// Encode a slip packet
			buf.Add((byte) 0xc0);
			foreach (byte b in data)
			{
				switch (b)
				{
					case 0xc0:
						buf.Add((byte) 0xdb);
						buf.Add((byte) 0xdc);
						break;
					case 0xdb:
						buf.Add((byte) 0xdb);
						buf.Add((byte) 0xdd);
						break;
					default:
						buf.Add(b);
						break;
				}
			}
			buf.Add((byte) 0xc0);
			
			// Send the packet.
			_con.Write((byte []) buf.ToArray(typeof(byte)));
		}
		
		/// <summary>
		/// Gets a packet from the device. Decodes the answer packet.
		/// </summary>
		/// <param name="timeout">nr of ms to wait for device.</param>
		/// <returns>A slip decoded packet.</returns>
		public byte[] Receive(uint timeout)
		{
			// Sets how long each single byte read waits. The whole packet can take longer, because
			// every byte gets the full timeout.
			_con.SetReadTimeout(timeout);
			
			int tmp = _con.ReadByte();
			// Returns null, not an empty array, when nothing arrives within the timeout.
			if (tmp == -1)
				return null;
           
			bool packetStart=false;
			ArrayList array = new ArrayList();
			while (tmp != -1)
			{
				switch (tmp)
				{
					// The first 0xC0 opens the frame, and the next one ends it and returns the
					// payload. Bytes that arrive before the opening delimiter are kept in the
					// payload.
					case 0xc0:
						if (packetStart)	// This is the end of packet
						{
							return (byte[]) array.ToArray(typeof(byte));
						}
						else // This is the start of the packet.
							packetStart = true;
						break;

					case 0xdb:
						tmp = _con.ReadByte();
						if (tmp == -1)
							throw new Exception("SLIP: Error during packet transmission.");

						// Escape sequences map DB DC to C0 and DB DD to DB. Any other byte after
						// DB is stored unchanged.
						if (tmp == 0xdc)
							tmp = 0xc0;
						
						if (tmp == 0xdd)
							tmp = 0xdb;

						array.Add((byte) tmp);
						break;

					default:
						if (tmp != -1)
							array.Add((byte) tmp);

						break;
				}
				
				tmp = _con.ReadByte();
				// Before the frame has started, one read timeout is retried after a 5 ms pause, so
				// a slow start does not end the loop at once.
				if ((!packetStart) && tmp == -1) {
					System.Threading.Thread.Sleep(5);
					tmp = _con.ReadByte();
				}
			} // End of while loop
			
			// Reached only when reads stop; if the start delimiter was seen, the data received so
			// far is returned without the closing delimiter.
			if (!packetStart)
				throw new Exception("SLIP: Failed to get Slip.End character");		
		
			return (byte[]) array.ToArray(typeof(byte));
		}

		/// <summary>
		/// Like the timed Receive but uses whatever read timeout is set, and if the first read gets
		/// nothing it waits for a receive event before reading again.
		/// </summary>
		public byte[] Receive()
		{
			int tmp = _con.ReadByte();
			if (tmp == -1)
			{
				_con.WaitForData();
				tmp = _con.ReadByte();
			}
			
			bool packetStart = false;
			ArrayList array = new ArrayList();

			while (tmp != -1)
			{
				switch (tmp)
				{
					case 0xc0:
						if (packetStart)	// This is the end of packet
						{
							return (byte[]) array.ToArray(typeof(byte));
						}
						else // This is the start of the packet.
							packetStart = true;
						break;

					case 0xdb:
						tmp = _con.ReadByte();
						if (tmp == -1)
							throw new Exception("SLIP: Error during packet transmission.");

						if (tmp == 0xdc)
							tmp = 0xc0;
						
						if (tmp == 0xdd)
							tmp = 0xdb;

						array.Add((byte) tmp);
						break;

					default:
						if (tmp != -1)
							array.Add((byte) tmp);

						break;
				}
				
				tmp = _con.ReadByte();
				// Unlike the timed version, the retry has no pause.
				if (!packetStart && tmp == -1)
					tmp = _con.ReadByte();
			} // End of while loop
			
			if (!packetStart)
				throw new Exception("SLIP: Failed to get Slip.End character");		
		
			return (byte[]) array.ToArray(typeof(byte));
		}
	}
} // End of namespace Evrivik.IO.Serial
