/*
 * Declares platform-invoke entry points into the ftd2xx native library: a CreateFile-style open,
 * device listing, and FT_W32 calls that mirror the Win32 close, error, comm-state, timeout,
 * event-mask, read and write functions on a device handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Evrivik.IO.Serial;


namespace Evrivik.IO
{
    internal sealed class FtW32
    {
        /// <summary>
        /// Private constructor: the class holds only static members and is never instantiated.
        /// </summary>
        private FtW32() { }
        [DllImport("ftd2xx.dll")]
        public static extern IntPtr CreateFile(
        byte[] name,
        AccessRights desiredAccess,
        ShareMode shareMode,
        IntPtr securityAttributes,
        Disposition creationDisposition,
        FileAttributes flagsAndAttributes,
        IntPtr templateFile);
        
        /// <summary>
        /// Narrows parms to uint before the native call, dropping the high 32 bits; for example
        /// 0x1_0000_0002 arrives as 2.
        /// </summary>
        public static uint FT_ListDevices(
        int input, 
        byte[] buffer, 
        ulong parms)
        {
            return FT_ListDevicesNative(input, buffer, (uint)parms);
        }

        /// <summary>
        /// Marshals buffer as a pointer to its first element, so the native side writes its results
        /// straight into the caller's array.
        /// </summary>
        [DllImport("ftd2xx.dll", EntryPoint = "FT_ListDevices")]
        private static extern uint FT_ListDevicesNative(
        int input, 
        [MarshalAs(UnmanagedType.LPArray)] 
        byte[] buffer, 
        uint parms);

        [DllImport("ftd2xx.dll")]
        public static extern bool FT_W32_CloseHandle(
        IntPtr handle);

        /// <summary>
        /// Returns the error code from the most recent failed FT_W32 call.
        /// </summary>
        [DllImport("ftd2xx.dll")]
        public static extern uint FT_W32_GetLastError();

        [DllImport("ftd2xx.dll")]
        public static extern bool FT_W32_GetCommState(
        IntPtr handle,
        ref SerialState state);
        
        [DllImport("ftd2xx.dll")]
        public static extern bool FT_W32_SetCommState(
        IntPtr handle,
        ref SerialState state);

        [DllImport("ftd2xx.dll")]
        public static extern bool FT_W32_GetCommTimeouts(
        IntPtr handle,
        ref SerialTimeouts timeouts);

        [DllImport("ftd2xx.dll")]
        public static extern bool FT_W32_SetCommTimeouts(
        IntPtr handle,
        ref SerialTimeouts timeouts);

        [DllImport("ftd2xx.dll")]
        public static extern bool FT_W32_SetCommMask(
        IntPtr handle,
        CommEvent eventMask);

        [DllImport("ftd2xx.dll")]
        public static extern bool FT_W32_GetCommMask(
        IntPtr handle,
        ref CommEvent eventMask);

        /// <summary>
        /// written and read receive the byte count actually transferred, which can be less than
        /// requested.
        /// </summary>
        [DllImport("ftd2xx.dll")]
        public static extern bool FT_W32_WriteFile(
        IntPtr handle,
        byte[] buffer,
        Int32 write,
        ref Int32 written, 
        IntPtr overlapped);

        [DllImport("ftd2xx.dll")]
        public static extern bool FT_W32_ReadFile(
        IntPtr handle,
        byte[] buffer, 
        Int32 toRead, 
        ref Int32 read, 
        IntPtr overlapped);
    }
}
