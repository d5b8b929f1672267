/*
 * Creates, reads, dials, hangs up and deletes Windows RAS VPN phonebook entries through P/Invoke
 * into rasapi32.dll. Configure picks a struct layout by OS major version, fills a RASENTRY with
 * fixed VPN settings plus the bits chosen in a VPNOptions, and saves it with
 * RasSetEntryProperties. The credential overloads then store a login for the same entry name with
 * RasSetCredentials. Connect dials a saved entry and returns the RAS connection handle, which the
 * caller later passes to Disconnect. Configure, UpdateCredentials, Delete and Connect turn a
 * non-zero RAS return code into a Win32Exception, while Disconnect and ReadConfiguration return
 * without inspecting it.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using EVRIVIK.Common;
using EVRIVIK.Configuration;
using static EVRIVIK.Security.Windows.UserAccount;

namespace EVRIVIK.Net.TCPIP
{
	/// <summary>
	/// Stateless static facade: entries live in the system phonebook and are addressed only by
	/// netName, so every method can be called independently as long as the entry exists where one
	/// is needed.
	/// </summary>
	public class VPNAPI
	{
		#region Public Methods

		public static void Configure(String netName, string strRemoteHost)
		{
			// The cast is required because a bare null would match both this VPNOptions overload
			// and the Identity overload and would not compile; with null options only the fixed
			// base settings are written.
			Configure(netName, strRemoteHost, (VPNOptions)null);
		}

		public static void Configure(String netName, string strRemoteHost, VPNOptions options)
		{
			// A major version of 5 or lower uses the shorter XP struct, and 6 or higher uses the
			// Vista struct, which appends IPv6 DNS and metric fields; the size passed to RAS must
			// match the layout the running system expects.
			if (System.Environment.OSVersion.Version.Major <= 5)
				Configure_XP(netName, strRemoteHost, options);
			else
				Configure_Vista(netName, strRemoteHost, options);
		}

		private static void Configure_XP(String netName, string strRemoteHost, VPNOptions options)
		{
			// A fresh entry starts with all numeric fields and flag words at zero, so the first |=
			// on each flag word acts as a plain assignment.
			Win32.RASENTRY_XP entry = new Win32.RASENTRY_XP();

			entry.szLocalPhoneNumber = strRemoteHost;
			entry.dwType = Win32.EntryType.RASET_Vpn; 
			entry.szDeviceName = "WAN Miniport (L2TP)";
			entry.szDeviceType = "vpn"; 
			entry.dwfNetProtocols = Win32.FNetProtocol.RASNP_Ip;
			entry.dwFramingProtocol = Win32.FramingProtocol.RASFP_Ppp;
			entry.dwEncryptionType = Win32.EncryptionType.ET_Require; 
			entry.dwVpnStrategy = Win32.VpnStrategy.VS_PptpFirst;
			entry.dwDialMode = Win32.DialMode.RASEDM_DialAll;
			// The dial and hang-up percentages and sample periods govern adding and dropping
			// sub-entries in multi-link dialing; they are fixed here and never taken from options.
			entry.dwDialExtraPercent= 75;
			entry.dwDialExtraSampleSeconds = 120;
			entry.dwHangUpExtraPercent = 10;
			entry.dwHangUpExtraSampleSeconds = 120;
			entry.dwCountryCode = 1;
			entry.dwCountryID = 1;
			// Worked value: 0x20000000 | 0x10000000 | 0x04000000 | 0x02000000 = 0x36000000, and
			// 0x1000 | 0x800 | 0x400 | 0x200 | 0x100 = 0x1F00, giving the nine RASEO_ constants
			// named in the trailing comment.
			entry.dwfOptions  |= 0x36001F00; //RASEO_ModemLights|RASEO_SwCompression|RASEO_RequireEncryptedPw|RASEO_RequireMsEncryptedPw|RASEO_RequireDataEncryption|RASEO_PreviewDomain|RASEO_ShowDialingProgress|RASEO_RequireMsCHAP|RASEO_RequireMsCHAP2
			entry.dwfOptions2 |= 0x04; //RASEO2_DontNegotiateMultilink
		    
			if(options != null)
			{
				// Must run before the flags are read: if UseSuffixForRegistration is true it
				// forces RegisterWithDNS on, so 0x8000 in dwfOptions2 is always joined by 0x4000.
				options.SyncSettings();

				// options
				if(options.PromptForLogin)
					entry.dwfOptions |=  0x01000000; // RASEO_PreviewUserPw

				if(options.UseWindowsLogin)
					entry.dwfOptions |= 0x00004000; // RASEO_UseLogonCredentials			

				if(options.Redial)
					entry.dwfOptions2 |= 0x00000100; // RASEO2_ReconnectIfDropped;
				// Zero means "not set" here, so the entry keeps zero redial count and pause unless
				// a positive value is given.
				if(options.RedialAttempts > 0)
					entry.dwRedialCount = options.RedialAttempts; 
				if(options.RedialPeriod > 0)
					entry.dwRedialPause = options.RedialPeriod;

				// Copied unconditionally, so the option's default of 0xffffffff (the
				// RASIDS_Disabled value) turns idle disconnect off; with null options the field
				// stays 0, the RASIDS_UseGlobalValue value.
				entry.dwIdleDisconnectSeconds = options.IdleSecondsBeforeDisconnect;

				//ip options
				if(options.DefaultGateway)
					entry.dwfOptions |= 0x00000010; // RASEO_RemoteDefaultGateway

				// Name servers are marked specific if either list is present; a list set for only
				// one of DNS or WINS leaves the other's addresses at zero.
				if(!StringExtenders.IsNullOrEmpty(options.DNSServers) || !StringExtenders.IsNullOrEmpty(options.WINSServers))
				{
					entry.dwfOptions |= 0x00000004;	// RASEO_SpecificNameServers
					if(!StringExtenders.IsNullOrEmpty(options.DNSServers))
					{
						string[] servers = options.DNSServers.Split(",".ToCharArray());
						// ipaddrDns is a mutable struct stored as a field of the entry class, so
						// Fill changes the entry in place; if it became a property, Fill would
						// change a temporary copy and the address would be lost.
						entry.ipaddrDns.Fill(servers[0]);
						if(servers.Length > 1)
							entry.ipaddrDnsAlt.Fill(servers[1]);
					}
					if(!StringExtenders.IsNullOrEmpty(options.WINSServers))
					{						
						string[] servers = options.WINSServers.Split(",".ToCharArray());
						entry.ipaddrWins.Fill(servers[0]);
						if(servers.Length > 1)
							entry.ipaddrWinsAlt.Fill(servers[1]);
					}
				}

				// dns options
				if(!StringExtenders.IsNullOrEmpty(options.DNSSuffix))
					entry.szDnsSuffix = options.DNSSuffix;

				if(options.RegisterWithDNS)		
					entry.dwfOptions2 |= 0x00004000; // RASEO2_RegisterIpWithDNS
		
				if(options.UseSuffixForRegistration)
					entry.dwfOptions2 |= 0x00008000; //RASEO2_UseDNSSuffixForRegistration

				// wins options
				if(!options.EnableNetBIOS)	
					entry.dwfOptions2 |= 0x00000040; // RASEO2_DisableNbtOverIP
			}

			// A zero phonebook pointer targets the default phonebook. dwSize is passed both inside
			// the struct and as the size argument, so both agree with the marshalled layout.
			UInt32 dwRet = Win32.RasSetEntryProperties_XP(IntPtr.Zero, netName, entry, entry.dwSize, IntPtr.Zero, 0);
			if(dwRet != 0)
				throw new System.ComponentModel.Win32Exception((int)dwRet);

			// update undocumented registration settings
			if(options != null && options.RegisterWithDNS)
			{
				string filePath = System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("ALLUSERSPROFILE"), @"Application Data\Microsoft\Network\Connections\Pbk\rasphone.pbk");
				string strKey = "IpDnsFlags";
				// The value mirrors the two registration flags: "1" registers the address alone,
				// "3" also registers with the connection suffix.
				string strValue = options.UseSuffixForRegistration ? "3" : "1" ;
				// Writes into the section named after netName in the all-users phonebook file,
				// that is the section of the entry just saved.
				EVRIVIK.Configuration.IniFile.WritePrivateProfileString(netName, strKey, strValue, filePath);
			}
		}

		/// <summary>
		/// Same settings as the XP path, on the larger Vista struct; DNS registration travels only
		/// in dwfOptions2, and no phonebook file is edited.
		/// </summary>
		private static void Configure_Vista(String netName, string strRemoteHost, VPNOptions options)
		{
			Win32.RASENTRY_Vista entry = new Win32.RASENTRY_Vista();

			entry.szLocalPhoneNumber = strRemoteHost;
			entry.dwType = Win32.EntryType.RASET_Vpn; 
			entry.szDeviceName = "WAN Miniport (L2TP)";
			entry.szDeviceType = "vpn"; 
			entry.dwfNetProtocols = Win32.FNetProtocol.RASNP_Ip;
			entry.dwFramingProtocol = Win32.FramingProtocol.RASFP_Ppp;
			entry.dwEncryptionType = Win32.EncryptionType.ET_Require; 
			entry.dwVpnStrategy = Win32.VpnStrategy.VS_PptpFirst;
			entry.dwDialMode = Win32.DialMode.RASEDM_DialAll;
			entry.dwDialExtraPercent= 75;
			entry.dwDialExtraSampleSeconds = 120;
			entry.dwHangUpExtraPercent = 10;
			entry.dwHangUpExtraSampleSeconds = 120;
			entry.dwCountryCode = 1;
			entry.dwCountryID = 1;
			entry.dwfOptions  |= 0x36001F00; //RASEO_ModemLights|RASEO_SwCompression|RASEO_RequireEncryptedPw|RASEO_RequireMsEncryptedPw|RASEO_RequireDataEncryption|RASEO_PreviewDomain|RASEO_ShowDialingProgress|RASEO_RequireMsCHAP|RASEO_RequireMsCHAP2
			entry.dwfOptions2 |= 0x04; //RASEO2_DontNegotiateMultilink
		    
			if(options != null)
			{
				options.SyncSettings();

				// options
				if(options.PromptForLogin)
					entry.dwfOptions |=  0x01000000; // RASEO_PreviewUserPw

				if(options.UseWindowsLogin)
					entry.dwfOptions |= 0x00004000; // RASEO_UseLogonCredentials			

				if(options.Redial)
					entry.dwfOptions2 |= 0x00000100; // RASEO2_ReconnectIfDropped;
				if(options.RedialAttempts > 0)
					entry.dwRedialCount = options.RedialAttempts; 
				if(options.RedialPeriod > 0)
					entry.dwRedialPause = options.RedialPeriod;

				entry.dwIdleDisconnectSeconds = options.IdleSecondsBeforeDisconnect;

				//ip options
				if(options.DefaultGateway)
					entry.dwfOptions |= 0x00000010; // RASEO_RemoteDefaultGateway

				if(!StringExtenders.IsNullOrEmpty(options.DNSServers) || !StringExtenders.IsNullOrEmpty(options.WINSServers))
				{
					entry.dwfOptions |= 0x00000004;	// RASEO_SpecificNameServers
					if(!StringExtenders.IsNullOrEmpty(options.DNSServers))
					{
						string[] servers = options.DNSServers.Split(",".ToCharArray());
						entry.ipaddrDns.Fill(servers[0]);
						if(servers.Length > 1)
							entry.ipaddrDnsAlt.Fill(servers[1]);
					}
					if(!StringExtenders.IsNullOrEmpty(options.WINSServers))
					{						
						string[] servers = options.WINSServers.Split(",".ToCharArray());
						entry.ipaddrWins.Fill(servers[0]);
						if(servers.Length > 1)
							entry.ipaddrWinsAlt.Fill(servers[1]);
					}
				}

				// dns options
				if(!StringExtenders.IsNullOrEmpty(options.DNSSuffix))
					entry.szDnsSuffix = options.DNSSuffix;

				if(options.RegisterWithDNS)		
					entry.dwfOptions2 |= 0x00004000; // RASEO2_RegisterIpWithDNS
		
				if(options.UseSuffixForRegistration)
					entry.dwfOptions2 |= 0x00008000; //RASEO2_UseDNSSuffixForRegistration

				// wins options
				if(!options.EnableNetBIOS)	
					entry.dwfOptions2 |= 0x00000040; // RASEO2_DisableNbtOverIP
			}

			// The IPv6 fields of the Vista struct are never set here, so they are sent as zeros
			// along with the rest of the entry.
			UInt32 dwRet = Win32.RasSetEntryProperties_Vista(IntPtr.Zero, netName, entry, entry.dwSize, IntPtr.Zero, 0);
			if(dwRet != 0)
				throw new System.ComponentModel.Win32Exception((int)dwRet);
		}

		public static void Configure(String netName, string strRemoteHost, string strDomain, string strUser, string strPassword)
		{
			Configure(netName, strRemoteHost, strDomain, strUser, strPassword, null);
		}

		// configure a credentialed VPN connection
		public static void Configure(String netName, string strRemoteHost, string strDomain, string strUser, string strPassword, VPNOptions options)
		{
			Configure(netName, strRemoteHost, options);
			UpdateCredentials(netName, strDomain, strUser, strPassword);
		}

		/// <summary>
		/// id must be non-null; its Domain, User and Password are read directly, so a null id
		/// throws NullReferenceException before any RAS call.
		/// </summary>
		public static void Configure(String netName, string strRemoteHost, Identity id)
		{
			Configure(netName, strRemoteHost, id.Domain, id.User, id.Password);
		}

		public static void Configure(String netName, string strRemoteHost, Identity id, VPNOptions options)
		{
			Configure(netName, strRemoteHost, id.Domain, id.User, id.Password, options);
		}

		public static void UpdateCredentials(String netName, Identity id)
		{
			UpdateCredentials(netName, id.Domain, id.User, id.Password);
		}

		// allows you to manually update changed credentials for a given VPN connection
		public static void UpdateCredentials(String netName, string strDomain, string strUser, string strPassword)
		{
			Win32.RASCREDENTIALS credentials = new Win32.RASCREDENTIALS();

			// Worked mask: 0x4 | 0x1 | 0x2 | 0x8 = 0xF, telling RAS that domain, user name and
			// password are all valid and are to be saved as the default credentials.
			credentials.dwMask = (uint)(Win32.RASCM_Domain | Win32.RASCM_UserName | Win32.RASCM_Password | Win32.RASCM_DefaultCreds);
			credentials.szDomain = strDomain;
			credentials.szUserName = strUser;
			credentials.szPassword = strPassword;

			// The false argument asks RAS to store the given values rather than clear the saved
			// ones.
			uint dwRet = Win32.RasSetCredentials(IntPtr.Zero, netName, credentials, false);

			if(dwRet != 0)
				throw new System.ComponentModel.Win32Exception((int)dwRet);
		}

		/// <summary>
		/// Returns the stored remote host, the value Configure put into szLocalPhoneNumber; the
		/// version split matches Configure so the read uses the same layout that was written.
		/// </summary>
		public static string ReadConfiguration(String netName, ref VPNOptions options)
		{
			if (System.Environment.OSVersion.Version.Major <= 5)
				return ReadConfiguration_XP(netName, ref options);
			else
				return ReadConfiguration_Vista(netName, ref options);
		}

		private static string ReadConfiguration_XP(String netName, ref VPNOptions options)
		{			
			Win32.RASENTRY_XP entry = new Win32.RASENTRY_XP();

			uint dwSize = 0;
			Win32.RasGetEntryProperties_StructureSize(IntPtr.Zero, netName, IntPtr.Zero, ref dwSize, IntPtr.Zero, IntPtr.Zero);

			// The size of the declared layout is passed in. The entry's remote host is returned,
			// and options is left unchanged.
			dwSize = entry.dwSize;
			// The entry is a class passed as [In, Out], so fields written by RAS are copied back
			// into this object before szLocalPhoneNumber is read.
			Win32.RasGetEntryProperties_XP(IntPtr.Zero, netName, entry, ref dwSize, IntPtr.Zero, IntPtr.Zero);

			return entry.szLocalPhoneNumber;
		}

		private static string ReadConfiguration_Vista(String netName, ref VPNOptions options)
		{
			Win32.RASENTRY_Vista entry = new Win32.RASENTRY_Vista();

			uint dwSize = 0;
			Win32.RasGetEntryProperties_StructureSize(IntPtr.Zero, netName, IntPtr.Zero, ref dwSize, IntPtr.Zero, IntPtr.Zero);

			// The size of the declared layout is passed in. The entry's remote host is returned,
			// and options is left unchanged.
			dwSize = entry.dwSize;
			Win32.RasGetEntryProperties_Vista(IntPtr.Zero, netName, entry, ref dwSize, IntPtr.Zero, IntPtr.Zero);

			return entry.szLocalPhoneNumber;
		}

		// http://msdn2.microsoft.com/en-us/library/aa377755.aspx
		public static void Delete(String netName)
		{
			// Removes the named entry from the default phonebook; a missing entry or any other
			// failure surfaces as Win32Exception with the RAS code.
			uint dwRet = Win32.RasDeleteEntry(IntPtr.Zero, netName);

			if(dwRet != 0)
				throw new System.ComponentModel.Win32Exception((int)dwRet);
		}

		/// <summary>
		/// Uses the same Identity fields as the credential overloads; a null id throws before
		/// dialing.
		/// </summary>
		public static IntPtr Connect(String netName, Identity id)
		{
			return Connect(netName, id.Domain, id.User, id.Password);
		}

		// http://msdn.microsoft.com/library/en-us/rras/rras/ras_dial.asp
		public static IntPtr Connect(String netName, string strDomain, string strUser, string strPassword)
		{
			IntPtr ret = IntPtr.Zero;

			// Only the entry name and login are set; the phone and callback numbers are left null.
			Win32.RASDIALPARAMS dialParams = new Win32.RASDIALPARAMS();
			dialParams.szEntryName = netName;
			dialParams.szDomain = strDomain;
			dialParams.szUserName = strUser;
			dialParams.szPassword = strPassword;

			// Zero notifier type and pointer make RasDial run synchronously, so it returns only
			// after the connection attempt finishes and fills ret with the connection handle.
			uint dwRet = Win32.RasDial(IntPtr.Zero, IntPtr.Zero, dialParams, 0, IntPtr.Zero, ref ret);

			// RAS can hand back a handle even when dialing fails, so it is hung up here to release
			// it before throwing; a zero code with a zero handle still throws, carrying code 0.
			if(dwRet != 0 || ret == IntPtr.Zero)
			{
				if(ret != IntPtr.Zero)
					Win32.RasHangUp(ret);
				throw new System.ComponentModel.Win32Exception((int)dwRet);
			}

			return ret;
		}

		// http://msdn2.microsoft.com/en-us/library/aa377707.aspx
		public static void Disconnect(IntPtr netConnection)
		{
			// The RAS return code is discarded, so a bad or already closed handle raises no
			// exception here.
			Win32.RasHangUp(netConnection);
		}

		public static void GetIPInfo(String netName, out IPAddress ip, out IPAddress mask)
		{
			// Looks up the PPP interface for netName through IPHost; both outputs come from that
			// call.
			new IPHost().GetIPInfo(netName, NetworkInterfaceType.Ppp, out ip, out mask);
		}

		public static IPAddress GetIPAddress(String netName)
		{
			IPAddress ip = null;
			IPAddress mask = null;

			GetIPInfo(netName, out ip, out mask);
			return ip;
		}

		/// <summary>
		/// Reports connected whenever GetIPInfo yields a non-null address for the PPP interface of
		/// that name.
		/// </summary>
		public static bool IsConnected(String netName)
		{
			IPAddress ip = null;
			IPAddress mask = null;

			GetIPInfo(netName, out ip, out mask);

			return (ip != null);
		}

		#endregion Public Methods

		#region Public Types

		/// <summary>
		/// Holds the rasapi32 and kernel32 imports, the flag constants and the marshalled struct
		/// layouts; all imports use the ANSI entry points, so strings in these structs travel as
		/// one byte per character.
		/// </summary>
		private class Win32
		{
			// Constants

			// Maximum size of a string to contain a user name
			// (defined in Lmcons.h)
			private const int CNLEN            = 15; // Computer name length
			/// <summary>
			/// DNLEN + 1 gives the 16-character domain buffers used by RASCREDENTIALS and
			/// RASDIALPARAMS.
			/// </summary>
			private const int DNLEN            = 15; // [Internet] Domain name length

			private const int UNLEN            = 256; // User name length
			private const int GNLEN            = 256; // Group name length
			private const int PWLEN            = 256; // Password length

			private const int MAX_PATH         = 260; // maximum allowaed length for string

			// Maximum size in TCHARS of an entry's area code.
			private const int RAS_MaxAreaCode = 10;

			// Maximum size in TCHARS of a phonebook entry name (LM2.0 => 20 chars,
			// so they added another 256 for good measure).
			private const int RAS_MaxEntryName = 256;

			// Maximum size in TCHARS of a phone number (LM2.0 => 48 chars, so they
			// added another 80 for good measure).
			private const int RAS_MaxPhoneNumber = 128;

			// Maximum size in TCHARS of a callback number.
			private const int RAS_MaxCallbackNumber = RAS_MaxPhoneNumber;

			// Maximum size in TCHARS of a NetBios device name.
			private const int RAS_MaxDeviceName = 128;

			// Maximum size in TCHARS of a device type.
			private const int RAS_MaxDeviceType = 16;

			// The maximum size of a DNS suffix in TCHARS for the connection. The terminating null character is included in the size.
			private const int RAS_MaxDnsSuffix = 256;

			// Maximum size in TCHARS of facilities.
			private const int RAS_MaxFacilities = 200;

			// Maximum size in TCHARS of a PAD type.
			private const int RAS_MaxPadType = 32;

			// Maximum size in TCHARS of a filepath.  Currently restricted by registry
			// limits (and was MAX_PATH).
			private const int RAS_MaxPath = 260;

			// Maximum size in TCHARS of userdata.
			private const int RAS_MaxUserData = 200;

			// Maximum size in TCHARS of an X25 address.
			private const int RAS_MaxX25Address = 200;

			// RASENTRY.dwfOptions flags.
			// RASEO_UseCountryAndAreaCodes overriden for TAPI devices.
			public const uint RASEO_UseCountryAndAreaCodes   = 0x00000001;
			/// <summary>
			/// Configure writes the dwfOptions bits as hex literals; these constants hold the same
			/// values, e.g. RASEO_RemoteDefaultGateway is the 0x10 OR'd in for DefaultGateway.
			/// </summary>
			public const uint RASEO_SpecificIpAddr           = 0x00000002;
			public const uint RASEO_SpecificNameServers      = 0x00000004;
			public const uint RASEO_IpHeaderCompression      = 0x00000008;
			public const uint RASEO_RemoteDefaultGateway     = 0x00000010;
			public const uint RASEO_DisableLcpExtensions     = 0x00000020;
			public const uint RASEO_TerminalBeforeDial       = 0x00000040;
			public const uint RASEO_TerminalAfterDial        = 0x00000080;
			public const uint RASEO_ModemLights              = 0x00000100;
			public const uint RASEO_SwCompression            = 0x00000200;
			public const uint RASEO_RequireEncryptedPw       = 0x00000400;
			public const uint RASEO_RequireMsEncryptedPw     = 0x00000800;
			public const uint RASEO_RequireDataEncryption    = 0x00001000;
			public const uint RASEO_NetworkLogon             = 0x00002000;
			public const uint RASEO_UseLogonCredentials      = 0x00004000;
			public const uint RASEO_PromoteAlternates        = 0x00008000;
			public const uint RASEO_SecureLocalFiles         = 0x00010000;
			public const uint RASEO_RequireEAP               = 0x00020000;
			public const uint RASEO_RequirePAP               = 0x00040000;
			public const uint RASEO_RequireSPAP              = 0x00080000;
			public const uint RASEO_Custom                   = 0x00100000;
			public const uint RASEO_PreviewPhoneNumber       = 0x00200000;
			public const uint RASEO_SharedPhoneNumbers       = 0x00800000;
			public const uint RASEO_PreviewUserPw            = 0x01000000;
			public const uint RASEO_PreviewDomain            = 0x02000000;
			public const uint RASEO_ShowDialingProgress      = 0x04000000;
			public const uint RASEO_RequireCHAP              = 0x08000000;
			public const uint RASEO_RequireMsCHAP            = 0x10000000;
			public const uint RASEO_RequireMsCHAP2           = 0x20000000;
			public const uint RASEO_RequireW95MSCHAP         = 0x40000000;
			public const uint RASEO_CustomScript             = 0x80000000;

			//RASENTRY.dwfOptions2 flags.
			public const uint RASEO2_SecureFileAndPrint       = (uint)0x00000001;
			public const uint RASEO2_SecureClientForMSNet     = (uint)0x00000002;
			public const uint RASEO2_DontNegotiateMultilink   = (uint)0x00000004;
			public const uint RASEO2_DontUseRasCredentials    = (uint)0x00000008;
			public const uint RASEO2_UsePreSharedKey          = (uint)0x00000010;
			public const uint RASEO2_Internet                 = (uint)0x00000020;
			public const uint RASEO2_DisableNbtOverIP         = (uint)0x00000040;
			public const uint RASEO2_UseGlobalDeviceSettings  = (uint)0x00000080;
			public const uint RASEO2_ReconnectIfDropped       = (uint)0x00000100;
			public const uint RASEO2_SharePhoneNumbers        = (uint)0x00000200;
			public const uint RASEO2_SecureRoutingCompartment = (uint)0x00000400;
			public const uint RASEO2_UseTypicalSettings       = (uint)0x00000800;
			public const uint RASEO2_IPv6SpecificNameServers  = (uint)0x00001000;
			public const uint RASEO2_IPv6RemoteDefaultGateway = (uint)0x00002000;
			public const uint RASEO2_RegisterIpWithDNS        = (uint)0x00004000;
			public const uint RASEO2_UseDNSSuffixForRegistration = (uint)0x00008000;
			public const uint RASEO2_IPv4ExplicitMetric       = (uint)0x00010000;
			public const uint RASEO2_IPv6ExplicitMetric       = (uint)0x00020000;
			public const uint RASEO2_DisableIKENameEkuCheck   = (uint)0x00040000;

			// Device type strings used with the RASENTRY.szDeviceType field.
			public const string RASDT_Modem     = "modem";
			public const string RASDT_Isdn      = "isdn";
			public const string RASDT_X25       = "x25";
			public const string RASDT_Vpn       = "vpn";
			public const string RASDT_Pad       = "pad";
			public const string RASDT_Generic   = "GENERIC";
			public const string RASDT_Serial    = "SERIAL";
			public const string RASDT_FrameRelay= "FRAMERELAY";
			public const string RASDT_Atm       = "ATM";
			public const string RASDT_Sonet     = "SONET";
			public const string RASDT_SW56      = "SW56";
			public const string RASDT_Irda      = "IRDA";
			public const string RASDT_Parallel  = "PARALLEL";
			public const string RASDT_PPPoE     = "PPPoE";

			// Value for the RASENTRY.dwIdleDisconnectSeconds field that disables disconnect.
			public const uint RASIDS_Disabled = 0xffffffff;

			// Value for the RASENTRY.dwIdleDisconnectSeconds field that indicates the
			// autodisconnect should use the global setting in 95.
			public const uint RASIDS_UseGlobalValue = 0;

			// RASCREDENTIALS dwMask flag.
			public const int RASCM_UserName      = 0x00000001;
			public const int RASCM_Password      = 0x00000002;
			public const int RASCM_Domain        = 0x00000004;
			public const int RASCM_DefaultCreds  = 0x00000008;
			public const int RASCM_PreSharedKey  = 0x00000010;
			public const int RASCM_ServerPreSharedKey = 0x00000020;
			public const int RASCM_DDMPreSharedKey = 0x00000040;

			/// <summary>
			/// Declared with an [In] class parameter, so the marshaler passes a pointer to an
			/// unmanaged copy; lphRasConn must start at zero, which Connect ensures.
			/// </summary>
			[DllImport("rasapi32.dll", EntryPoint="RasDialA", CharSet=CharSet.Ansi, SetLastError=true)] 
			public static extern uint RasDial(
				[In] IntPtr lpRasDialExtensions, 
				[In] IntPtr lpszPhonebook,
				[In] RASDIALPARAMS lpRasDialParams,
				uint dwNotifierType, 
				IntPtr lpvNotifier,
				ref IntPtr lphRasConn
				);

			[DllImport("rasapi32.dll", EntryPoint="RasHangUp", SetLastError=true)] 
			public static extern uint RasHangUp(IntPtr hRasConn);

			[DllImport("rasapi32.dll", EntryPoint="RasSetCredentialsA", CharSet=CharSet.Ansi, SetLastError=true)] 
			public static extern uint RasSetCredentials(
				[In] IntPtr lpszPhonebook, 
				[In, MarshalAs (UnmanagedType.LPStr)] string lpszEntry,
				[In] RASCREDENTIALS lpCredentials, 
				[In, MarshalAs (UnmanagedType.Bool)] bool fClearCredentials
				);

			//http://msdn.microsoft.com/library/en-us/rras/rras/ras_setentryproperties.asp
			[DllImport("rasapi32.dll", EntryPoint="RasSetEntryPropertiesA", CharSet=CharSet.Ansi, SetLastError=true)] 
			public static extern uint RasSetEntryProperties_XP(
				[In] IntPtr lpszPhonebook, 
				[In, MarshalAs (UnmanagedType.LPStr)] string lpszEntry,
				[In] RASENTRY_XP lpEntryInfo, 
				[In] uint dwEntryInfoSize, 
				[In] IntPtr lpDeviceInfo, 
				[In] uint dwDeviceInfoSize
				);

			[DllImport("rasapi32.dll", EntryPoint="RasGetEntryPropertiesA", CharSet=CharSet.Ansi, SetLastError=true)] 
			public static extern uint RasGetEntryProperties_XP(
				[In] IntPtr lpszPhonebook, 
				[In, MarshalAs (UnmanagedType.LPStr)] string lpszEntry,
				[In, Out] RASENTRY_XP lpEntryInfo, 
				[In, Out] ref uint dwEntryInfoSize, 
				[Out] IntPtr lpDeviceInfo, 
				[In, Out] IntPtr dwDeviceInfoSize
				);


			[DllImport("rasapi32.dll", EntryPoint="RasSetEntryPropertiesA", CharSet=CharSet.Ansi, SetLastError=true)] 
			public static extern uint RasSetEntryProperties_Vista(
				[In] IntPtr lpszPhonebook, 
				[In, MarshalAs (UnmanagedType.LPStr)] string lpszEntry,
				[In] RASENTRY_Vista lpEntryInfo, 
				[In] uint dwEntryInfoSize, 
				[In] IntPtr lpDeviceInfo, 
				[In] uint dwDeviceInfoSize
				);

			[DllImport("rasapi32.dll", EntryPoint="RasGetEntryPropertiesA", CharSet=CharSet.Ansi, SetLastError=true)] 
			public static extern uint RasGetEntryProperties_Vista(
				[In] IntPtr lpszPhonebook, 
				[In, MarshalAs (UnmanagedType.LPStr)] string lpszEntry,
				[In, Out] RASENTRY_Vista lpEntryInfo, 
				[In, Out] ref uint dwEntryInfoSize, 
				[Out] IntPtr lpDeviceInfo, 
				[In, Out] IntPtr dwDeviceInfoSize
				);

			/// <summary>
			/// Same entry point as the typed readers, declared with a raw pointer so that the entry
			/// buffer can be passed as null.
			/// </summary>
			[DllImport("rasapi32.dll", EntryPoint="RasGetEntryPropertiesA", CharSet=CharSet.Ansi, SetLastError=true)] 
			public static extern uint RasGetEntryProperties_StructureSize(
				[In] IntPtr lpszPhonebook, 
				[In, MarshalAs (UnmanagedType.LPStr)] string lpszEntry,
				[In, Out] IntPtr lpEntryInfo, 
				[In, Out] ref uint dwEntryInfoSize, 
				[Out] IntPtr lpDeviceInfo, 
				[In, Out] IntPtr dwDeviceInfoSize
				);

			[DllImport("rasapi32.dll", EntryPoint="RasDeleteEntryA", CharSet=CharSet.Ansi, SetLastError=true)] 
			public static extern uint RasDeleteEntry(
				[In] IntPtr lpszPhonebook, 
				[In] string lpszEntry
				);

			[DllImport("Kernel32.dll", EntryPoint="WritePrivateProfileStringA", CharSet=CharSet.Ansi, SetLastError=true)] 
			public static extern UInt16 WritePrivateProfileString(
				[In, MarshalAs (UnmanagedType.LPTStr)] string lpAppName,
				[In, MarshalAs (UnmanagedType.LPTStr)] string lpKeyName,
				[In, MarshalAs (UnmanagedType.LPTStr)] string lpString,
				[In, MarshalAs (UnmanagedType.LPTStr)] string lpFileName
				);

			/// <summary>
			/// Field order and buffer sizes form the native layout; 257 is UNLEN + 1 and
			/// RAS_MaxEntryName + 1, 129 is RAS_MaxPhoneNumber + 1, and 16 is DNLEN + 1. Strings
			/// longer than their buffer are cut to fit by the marshaler.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			public class RASDIALPARAMS
			{
				/// <summary>
				/// dwSize must stay the first field; it is computed from the marshalled layout, so
				/// adding or resizing a field updates it automatically.
				/// </summary>
				public readonly uint dwSize = (uint)Marshal.SizeOf(typeof(RASDIALPARAMS));

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=257)]
				public string szEntryName;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=129)]
				public string szPhoneNumber;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=129)]
				public string szCallbackNumber;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=257)]
				public string szUserName;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=257)]
				public string szPassword;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=16)]
				public string szDomain;
			}

			// http://msdn.microsoft.com/library/en-us/rras/rras/rasipaddr.asp
			public struct RASIPADDR
			{
				/// <summary>
				/// The four bytes are laid out in order, one per octet; C# structs default to
				/// sequential layout, so a, b, c, d map to the native address bytes.
				/// </summary>
				[MarshalAs(UnmanagedType.U1)]
				private byte a;

				[MarshalAs(UnmanagedType.U1)]
				private byte b;

				[MarshalAs(UnmanagedType.U1)]
				private byte c;

				[MarshalAs(UnmanagedType.U1)]
				private byte d;
				
				public void Fill(string addr)
				{
					this.Fill(IPAddress.Parse(addr));
				}
				
				public void Fill(IPAddress addr)
				{
					byte[] octet = addr.GetAddressBytes();
					this.a = octet[0];
					this.b = octet[1];
					this.c = octet[2];
					this.d = octet[3];
				}
			}


			// http://msdn.microsoft.com/library/en-us/rras/rras/rasentry_str.asp
			[StructLayout(LayoutKind.Sequential)]
			public class RASENTRY_XP
			{
				/// <summary>
				/// The native layout is fixed by field order; inserting, removing or resizing a
				/// field shifts every later offset and changes what RAS reads.
				/// </summary>
				public readonly uint dwSize = (uint)Marshal.SizeOf(typeof(RASENTRY_XP));

				public uint dwfOptions;
				public uint dwCountryID;
				public uint dwCountryCode;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxAreaCode + 1)]
				public string szAreaCode;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxPhoneNumber + 1)]
				public string szLocalPhoneNumber;

				public uint dwAlternateOffset;
				public RASIPADDR ipaddr;
				public RASIPADDR ipaddrDns;
				public RASIPADDR ipaddrDnsAlt;
				public RASIPADDR ipaddrWins;
				public RASIPADDR ipaddrWinsAlt;
				public uint dwFrameSize;
				public FNetProtocol dwfNetProtocols;
				public FramingProtocol dwFramingProtocol;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxPath)]
				public string szScript;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=MAX_PATH)]
				public string szAutodialDll;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=MAX_PATH)]
				public string szAutodialFunc;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxDeviceType + 1)]
				public string szDeviceType;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxDeviceName + 1)]
				public string szDeviceName;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxPadType + 1)]
				public string szX25PadType;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxX25Address + 1)]
				public string szX25Address;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxFacilities + 1)]
				public string szX25Facilities;

				[MarshalAs(UnmanagedType.ByValTStr, SizeConst=RAS_MaxUserData + 1)]
				public string szX25UserData;

				public uint dwChannels;
				public int dwReserved1;
				public int dwReserved2;
				public uint dwSubEntries;
				public DialMode dwDialMode;
				public uint dwDialExtraPercent;
				public uint dwDialExtraSampleSeconds;
				public uint dwHangUpExtraPercent;
				public uint dwHangUpExtraSampleSeconds;
				public uint dwIdleDisconnectSeconds;
				public EntryType dwType;
				public EncryptionType dwEncryptionType;
				public UInt32 dwCustomAuthKey;
				public Guid guidId;
				
				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=MAX_PATH)]
				public string szCustomDialDll;

				public VpnStrategy dwVpnStrategy;

				public uint dwfOptions2;
				public uint dwfOptions3;
				
				/// <summary>
				/// Sized exactly RAS_MaxDnsSuffix because that constant already includes the
				/// terminating null.
				/// </summary>
				[MarshalAs(UnmanagedType.ByValTStr, SizeConst=RAS_MaxDnsSuffix)]
				public string szDnsSuffix;

				public uint dwTcpWindowSize;
					
				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=MAX_PATH)]
				public string szPrerequisitePbk;
					
				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxEntryName + 1)]
				public string szPrerequisiteEntry;

				public uint dwRedialCount;
				public uint dwRedialPause;
			}

			[StructLayout(LayoutKind.Sequential)]
			public class RASENTRY_Vista
			{
				/// <summary>
				/// Identical to the XP layout up to dwRedialPause; the four trailing fields add 16
				/// + 16 + 4 + 4 = 40 bytes, so this dwSize is 40 larger.
				/// </summary>
				public readonly uint dwSize = (uint)Marshal.SizeOf(typeof(RASENTRY_Vista));

				public uint dwfOptions;
				public uint dwCountryID;
				public uint dwCountryCode;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxAreaCode + 1)]
				public string szAreaCode;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxPhoneNumber + 1)]
				public string szLocalPhoneNumber;

				public uint dwAlternateOffset;
				public RASIPADDR ipaddr;
				public RASIPADDR ipaddrDns;
				public RASIPADDR ipaddrDnsAlt;
				public RASIPADDR ipaddrWins;
				public RASIPADDR ipaddrWinsAlt;
				public uint dwFrameSize;
				public FNetProtocol dwfNetProtocols;
				public FramingProtocol dwFramingProtocol;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxPath)]
				public string szScript;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=MAX_PATH)]
				public string szAutodialDll;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=MAX_PATH)]
				public string szAutodialFunc;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxDeviceType + 1)]
				public string szDeviceType;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxDeviceName + 1)]
				public string szDeviceName;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxPadType + 1)]
				public string szX25PadType;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxX25Address + 1)]
				public string szX25Address;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxFacilities + 1)]
				public string szX25Facilities;

				[MarshalAs(UnmanagedType.ByValTStr, SizeConst=RAS_MaxUserData + 1)]
				public string szX25UserData;

				public uint dwChannels;
				public int dwReserved1;
				public int dwReserved2;
				public uint dwSubEntries;
				public DialMode dwDialMode;
				public uint dwDialExtraPercent;
				public uint dwDialExtraSampleSeconds;
				public uint dwHangUpExtraPercent;
				public uint dwHangUpExtraSampleSeconds;
				public uint dwIdleDisconnectSeconds;
				public EntryType dwType;
				public EncryptionType dwEncryptionType;
				public UInt32 dwCustomAuthKey;
				public Guid guidId;
				
				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=MAX_PATH)]
				public string szCustomDialDll;

				public VpnStrategy dwVpnStrategy;

				public uint dwfOptions2;
				public uint dwfOptions3;
				
				[MarshalAs(UnmanagedType.ByValTStr, SizeConst=RAS_MaxDnsSuffix)]
				public string szDnsSuffix;

				public uint dwTcpWindowSize;
					
				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=MAX_PATH)]
				public string szPrerequisitePbk;
					
				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=RAS_MaxEntryName + 1)]
				public string szPrerequisiteEntry;

				public uint dwRedialCount;
				public uint dwRedialPause;
				[MarshalAs(UnmanagedType.ByValArray, SizeConst=16)]
				private byte[] ipv6addrDns = new byte[16];
				[MarshalAs(UnmanagedType.ByValArray, SizeConst=16)]
				private byte[] ipv6addrDnsAlt = new byte[16];
				private uint dwIPv4InterfaceMetric;
				private uint dwIPv6InterfaceMetric;
				
			}

			// http://msdn.microsoft.com/library/en-us/rras/rras/rascredentials_str.asp
			[StructLayout(LayoutKind.Sequential)]
			public class RASCREDENTIALS
			{
				/// <summary>
				/// Sizes follow Lmcons lengths plus one for the terminator: 257 for user name and
				/// password, 16 for domain.
				/// </summary>
				public readonly uint dwSize = (uint)Marshal.SizeOf(typeof(RASCREDENTIALS));
				
				public uint dwMask;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=UNLEN + 1)]
				public string szUserName;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=PWLEN + 1)]
				public string szPassword;

				[MarshalAs (UnmanagedType.ByValTStr, SizeConst=DNLEN + 1)]
				public string szDomain;
			}

			public enum DialMode : uint
			{
				RASEDM_DialAll = 0x00000001,
				RASEDM_DialAsNeeded = 0x00000002
			}

			public enum FramingProtocol: uint
			{
				RASFP_Ppp = 0x00000001,
				RASFP_Slip = 0x00000002,
				RASFP_Ras = 0x00000004
			}

			public enum FNetProtocol: uint
			{
				RASNP_NetBEUI = 0x00000001,
				RASNP_Ipx = 0x00000002,
				RASNP_Ip = 0x00000004
			}

			public enum EntryType: uint
			{
				RASET_Phone = 1,
				RASET_Vpn = 2,
				RASET_Direct = 3,
				RASET_Internet = 4,
				RASET_Broadband = 5
			}

			public enum EncryptionType: uint
			{
				ET_None = 0, 
				ET_Require = 1,
				ET_RequireMax = 2, 
				ET_Optional = 3
			}

			public enum VpnStrategy: uint
			{
				VS_Default = 0,
				VS_PptpOnly = 1,
				VS_PptpFirst = 2,
				VS_L2tpOnly = 3,
				VS_L2tpFirst = 4
			}
		}

		/// <summary>
		/// Plain settings bag read by Configure; field defaults decide behavior whenever a caller
		/// leaves a field untouched.
		/// </summary>
		public class VPNOptions
		{
			public bool PromptForLogin = false;
			public bool UseWindowsLogin = false;
			public bool Redial = false;
			/// <summary>
			/// Values of zero leave the entry's redial count and pause unset.
			/// </summary>
			public uint RedialAttempts = 0;
			public uint RedialPeriod = 0;
			public bool DefaultGateway = false;
			/// <summary>
			/// Comma-separated IPv4 addresses; only the first two are used, as primary and
			/// alternate.
			/// </summary>
			public string DNSServers;
			public string WINSServers;
			/// <summary>
			/// Sets UseSuffixForRegistration only when RegisterWithDNS is already on; with the
			/// defaults, setting a suffix therefore also turns on suffix registration.
			/// </summary>
			public void SetDNSSuffix(string strSuffix)
			{
				this.DNSSuffix = strSuffix;
				if(this.RegisterWithDNS)
					this.UseSuffixForRegistration = true;
			}
			public string DNSSuffix;
			public uint IdleSecondsBeforeDisconnect = 0xffffffff;
			/// <summary>
			/// Defaults to true, so with a non-null options object the address is registered with
			/// DNS unless this is cleared, and the XP path also writes the phonebook setting.
			/// </summary>
			public bool RegisterWithDNS = true;
			public bool UseSuffixForRegistration = false;
			/// <summary>
			/// Defaults to true; only a false value adds the flag that disables NetBIOS over
			/// TCP/IP.
			/// </summary>
			public bool EnableNetBIOS = true;
			/// <summary>
			/// Called by Configure before the flags are built; it can only turn RegisterWithDNS on,
			/// never off.
			/// </summary>
			internal void SyncSettings()
			{
				if(this.UseSuffixForRegistration)
					this.RegisterWithDNS = true;			
			}
		}

		#endregion
	}
}
