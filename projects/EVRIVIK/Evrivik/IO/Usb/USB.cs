using System;

namespace Evrivik.IO.Usb
{
    /// <summary>
    /// Defines Type of Pipe. See USB 2.0 spec for more information on transfer types.
    /// </summary>
    [System.Flags]
    public enum PipeType
    {
        /// <summary>
        /// The endpoint type is invalid.
        /// </summary>
        UsbdPipeTypeInvalid = 0,

        /// <summary>
        /// The endpoint has isochronous transfers.
        /// </summary>
        UsbdPipeTypeIsochronous = 1,

        /// <summary>
        /// The endpoint has interrupt transfers.
        /// </summary>
        UsbdPipeTypeInterrupt = 2,

        /// <summary>
        /// The endpoint has control transfers.
        /// </summary>
        UsbdPipeTypeControl = 3,

        /// <summary>
        /// The endpoint as Bulk transfers.
        /// </summary>
        UsbdPipeTypeBulk = 4
    }

    /// <summary>
    /// Describes a Usb Interface.
    /// </summary>
    public sealed class InterfaceInfo
    {
        private ushort _length;									/* Length in bytes of entire structure */
        private byte _interfaceNumber;
        private byte _alternateSetting;
        private byte _cls;
        private byte _subClass;
        private byte _protocol;
        private byte _reserved;
        private IntPtr _interfaceHandle;				/* IN: Interface Handle */
        private uint _pipeCount;									/* Number of endpoints */
        private PipeInfo[] _pipes;					/* Info about each endpoint */
        
        #region Access Properties

        /// <summary>
        /// Length in bytes of entire structure
        /// </summary>
        public ushort Length { get { return _length; } }

        /// <summary>
        /// Interface number
        /// </summary>
        public byte InterfaceNumber { get { return _interfaceNumber; } }
        
        /// <summary>
        /// Alternate Setting
        /// </summary>
        public byte AlternateSetting { get { return _alternateSetting; } }

        /// <summary>
        /// Interface class
        /// </summary>
        public byte Cls {get {return _cls;}}
        
        /// <summary>
        /// Interface Subclass
        /// </summary>
        public byte SubClass {get {return _subClass;}}
        
        /// <summary>
        /// Interface Protocol
        /// </summary>
        public byte Protocol {get {return _protocol;}}
        
        /// <summary>
        /// Reserved for future use (0)
        /// </summary>
        public byte Reserved {get {return _reserved;}}

        /// <summary>
        /// IN: Interface Handle
        /// </summary>
        public IntPtr InterfaceHandle { get { return _interfaceHandle; } }

        /// <summary>
        /// Number of endpoints
        /// </summary>
        public uint PipeCount { get { return _pipeCount; } }

        /// <summary>
        /// Info about each endpoint
        /// </summary>
        public PipeInfo this[int index] { get { return _pipes[index]; } }

        #endregion

        private InterfaceInfo()
        {
            
        }

        /// <summary>
        /// Parses a raw buffer with little-endian fields and 4-byte handles, so it assumes a 32-bit
        /// layout. The header is 16 bytes and is followed by 20-byte pipe records.
        /// </summary>
        internal InterfaceInfo(byte[] data)
        {
            _length = (ushort) BitConverter.ToUInt16(data, 0);
            _interfaceNumber = (byte) data[2];
            _alternateSetting = (byte) data[3];
            _cls = (byte) data[4];
            _subClass = (byte) data[5];
            _protocol = (byte) data[6];
            _reserved = (byte) data[7];
            _interfaceHandle = (IntPtr) BitConverter.ToInt32(data, 8);
            _pipeCount = (uint) BitConverter.ToUInt32(data, 12);

            // If the pipe records for the count at offset 12 do not fit in the data, offset 16 is
            // tried instead. A count whose records still do not fit is rejected.
            if ((data.Length - 16) / 20 < _pipeCount)
                _pipeCount = (uint) BitConverter.ToUInt32(data, 16);

            if ((data.Length - 16) / 20 < _pipeCount)
                throw new Exception("PipeCount from interface data is invalid");

            _pipes = new PipeInfo[_pipeCount];
            // Pipe records start at offset 16 and are 20 bytes each. Example: 14 pipes need 16 +
            // 14 × 20 = 296 bytes.
            int offset = 16;
            for (int i = 0 ; i < _pipeCount ; i++)
            {
                _pipes[i] = new PipeInfo(data, offset);
                offset += 20;
            }
        }
    }

    /// <summary>
    /// Defines a Usb Endpoint / Pipe.
    /// </summary>
    public sealed class PipeInfo
    {
        private ushort _maximumPacketSize;					/* Maximum packet size for this endpoint */
        private byte _endpointAddress;						/* Endpoint address */
        private byte _interval;							/* Polling interval in ms if interrupt */
        private PipeType _pipeType;		/* OUT: Pipe type specified in enum _USBD_PIPE_TYPE */
        private IntPtr _pipeHandle;				/* OUT: Pipe handle */
        private uint _maximumTransferSize;				/* OUT: Maximum byte per transfer supported by driver */
        private uint _pipeFlags;							/* Reserved use, must set to 0. */

        #region Access Properties

        /// <summary>
        /// Maximum packet size for this endpoint
        /// </summary>
        public ushort MaximumPacketSize { get { return _maximumPacketSize; } }

        /// <summary>
        /// Endpoint address
        /// </summary>
        public byte EndpointAddress { get { return _endpointAddress; } }

        /// <summary>
        /// Polling interval in ms if interrupt
        /// </summary>
        public byte Interval { get { return _interval; } }

        /// <summary>
        /// OUT: Pipe type specified in enum _USBD_PIPE_TYPE
        /// </summary>
        public PipeType PipeType { get { return _pipeType; } }

        /// <summary>
        /// OUT: Pipe handle
        /// </summary>
        public IntPtr PipeHandle { get { return _pipeHandle; } }

        /// <summary>
        /// OUT: Maximum byte per transfer supported by driver
        /// </summary>
        public uint MaximumTransferSize { get { return _maximumTransferSize; } }

        /// <summary>
        /// Reserved use, must set to 0.
        /// </summary>
        public uint PipeFlags { get { return _pipeFlags; } }

        #endregion

        private PipeInfo()
        {
        }

        /// <summary>
        /// Reads one 20-byte pipe record at offset: size (2), address (1), interval (1), type (4),
        /// handle (4), max transfer (4), flags (4).
        /// </summary>
        internal PipeInfo(byte[] data, int offset)
        {
            _maximumPacketSize = (ushort) BitConverter.ToUInt16(data, offset);
            _endpointAddress = (byte) data[offset + 2];
            _interval = (byte) data[offset + 3];
            _pipeType = (PipeType) BitConverter.ToUInt32(data, offset + 4);
            _pipeHandle = (IntPtr) BitConverter.ToInt32(data, offset + 8);
            _maximumTransferSize = (uint) BitConverter.ToUInt32(data, offset + 12);
            _pipeFlags = (uint) BitConverter.ToUInt32(data, offset + 16);
        }

	}
}
