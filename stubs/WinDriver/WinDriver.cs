// Stand-in for Jungo WinDriver's .NET library (wdapi_dotnet), the USB device driver that 027
// DeviceManager and PipeList call: only the members they use, written from those calls. No
// WinDriver kernel module can be had here, so WDU_Init fails and no device ever attaches.
using System;
using System.Runtime.InteropServices;

namespace Jungo.wdapi_dotnet
{
    public delegate bool WDU_ATTACH_CALLBACK(IntPtr hDevice, ref WDU_DEVICE pDeviceInfo, IntPtr pUserData);
    public delegate void WDU_DETACH_CALLBACK(IntPtr hDevice, IntPtr pUserData);

    [StructLayout(LayoutKind.Sequential)]
    public struct WDU_MATCH_TABLE
    {
        public ushort wVendorId;
        public ushort wProductId;
    }

    public struct WDU_EVENT_TABLE
    {
        public WDU_ATTACH_CALLBACK pfDeviceAttach;
        public WDU_DETACH_CALLBACK pfDeviceDetach;

        public WDU_EVENT_TABLE(WDU_ATTACH_CALLBACK attach, WDU_DETACH_CALLBACK detach)
        {
            pfDeviceAttach = attach;
            pfDeviceDetach = detach;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WDU_DEVICE { }

    [StructLayout(LayoutKind.Sequential)]
    public struct WDU_PIPE_INFO { }

    [StructLayout(LayoutKind.Sequential)]
    public struct WDU_INTERFACE_DESCRIPTOR
    {
        public byte bNumEndpoints;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WDU_ALTERNATE_SETTING
    {
        public WDU_INTERFACE_DESCRIPTOR Descriptor;
        public IntPtr pPipes;
    }

    public static class windrvr_decl
    {
        private static string s_DriverName;

        public static string WD_DriverName(string sName)
        {
            if (sName != null) s_DriverName = sName;
            return s_DriverName;
        }
    }

    public static class wdu_lib_decl
    {
        /// <summary>Status returned when the WinDriver kernel module cannot be opened</summary>
        public const uint WD_DRIVER_NOT_FOUND = 1;

        public static uint WDU_Init(ref IntPtr phDriver, WDU_MATCH_TABLE[] pMatchTables, uint dwNumMatchTables,
                                    ref WDU_EVENT_TABLE pEventTable, string sLicense, uint dwOptions)
        {
            phDriver = IntPtr.Zero;
            return WD_DRIVER_NOT_FOUND;
        }

        public static void WDU_Uninit(IntPtr hDriver) { }
    }
}
