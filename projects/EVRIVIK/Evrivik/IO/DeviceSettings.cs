using System;

namespace Evrivik.IO
{
	/// <summary>
	/// Device settings class used for the Win32 driver interface.
	/// </summary>
	public class DeviceSettings
	{
		private string _serialNumber;
		private ushort _contrast;
		private ushort _eecType;
		private ushort _communicationType;
		private ushort _communicationLevel;
		private bool _married;
		private ushort _marriedCount;
		private ushort _numberOfProcessors;
		private bool _downloadFailed;
		private string _vin;
		private string _previousVin;
		private string _transStrategy;
		private string _transFileName;
		private string _transDescription;
		private string _engineStrategy;
		private string _engineFileName;
		private string _engineDescription;
		private string _fleetStrategy;
		private ushort _flashLimit;
		private UInt32 _marketType;
		private UInt32 _deviceType;
		private string _partNumber;
		private string _firmwareVersion;
		private string _tuneVersion;
		private byte _engineFlashType;
		private byte _transmissionFlashType;
		private byte _flashType;
		private int _fileCount;

		public string SerialNumber
		{
			get {return(_serialNumber);}
			set {_serialNumber = value;}
		}

		public ushort Contrast
		{
			get {return(_contrast);}
			set {_contrast = value;}
		}

		public ushort EecType
		{
			get {return(_eecType);}
			set {_eecType = value;}
		}

		public ushort CommunicationType
		{
			get {return(_communicationType);}
			set {_communicationType = value;}
		}

		public ushort CommunicationLevel
		{
			get {return(_communicationLevel);}
			set {_communicationLevel = value;}
		}

		public bool Married
		{
			get {return(_married);}
			set {_married = value;}
		}

		public ushort MarriedCount
		{
			get {return(_marriedCount);}
			set {_marriedCount = value;}
		}

		public ushort NumberOfProcessors
		{
			get {return(_numberOfProcessors);}
			set {_numberOfProcessors = value;}
		}

		public bool DownloadFailed
		{
			get {return(_downloadFailed);}
			set {_downloadFailed = value;}
		}

		public string Vin
		{
			get {return(_vin);}
			set {_vin = value;}
		}

		public string PreviousVin
		{
			get {return(_previousVin);}
			set {_previousVin = value;}
		}

		public string TransStrategy
		{
			get {return(_transStrategy);}
			set {_transStrategy = value;}
		}

		public string TransFileName
		{
			get {return(_transFileName);}
			set {_transFileName = value;}
		}

		public string TransDescription
		{
			get {return(_transDescription);}
			set {_transDescription = value;}
		}

		public string EngineStrategy
		{
			get {return(_engineStrategy);}
			set {_engineStrategy = value;}
		}

		public string EngineFileName
		{
			get {return(_engineFileName);}
			set {_engineFileName = value;}
		}

		public string EngineDescription
		{
			get {return(_engineDescription);}
			set {_engineDescription = value;}
		}

		public string FleetStrategy
		{
			get {return(_fleetStrategy);}
			set {_fleetStrategy = value;}
		}

		public ushort FlashLimit
		{
			get {return(_flashLimit);}
			set {_flashLimit = value;}
		}

		public UInt32 MarketType
		{
			get {return(_marketType);}
			set {_marketType = value;}
		}

		public UInt32 DeviceType
		{
			get {return(_deviceType);}
			set {_deviceType = value;}
		}

		public string PartNumber
		{
			get {return(_partNumber);}
			set {_partNumber = value;}
		}

		public string FimwareVersion
		{
			get {return(_firmwareVersion);}
			set {_firmwareVersion = value.Replace("\0", "");}
		}

		public string TuneVersion
		{
			get {return(_tuneVersion);}
			set {_tuneVersion = value;}
		}

		public int FileCount
		{
			get {return(_fileCount);}
			set {_fileCount = value;}
		}

		public byte EngineFlashType
		{
			get {return(_engineFlashType);}
			set {_engineFlashType = value;}
		}

		public byte TransmissionFlashType
		{
			get {return(_transmissionFlashType);}
			set {_transmissionFlashType = value;}
		}

		public byte FlashType
		{
			get {return(_flashType);}
			set {_flashType = value;}
		}
	}
}
