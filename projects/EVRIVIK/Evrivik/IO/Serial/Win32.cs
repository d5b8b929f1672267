using System;
using System.Runtime.InteropServices;

namespace Evrivik.IO.Serial
{
	/// <summary>
	/// The kernel32 file and comm port calls that SerialConnection and BaseConnection use (Windows only).
	/// </summary>
	internal static class Win32
	{
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern IntPtr CreateFile(string name, AccessRights desiredAccess, ShareMode shareMode, IntPtr securityAttributes,
			Disposition creationDisposition, FileAttributes flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool GetCommState(IntPtr handle, ref SerialState state);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool SetCommState(IntPtr handle, ref SerialState state);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool GetCommTimeouts(IntPtr handle, ref SerialTimeouts timeouts);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool SetCommTimeouts(IntPtr handle, ref SerialTimeouts timeouts);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool ReadFile(IntPtr handle, byte[] buffer, int count, ref int read, IntPtr overlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool WriteFile(IntPtr handle, byte[] buffer, int count, ref int written, IntPtr overlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr handle);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool SetCommMask(IntPtr handle, CommEvent mask);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool WaitCommEvent(IntPtr handle, ref CommEvent mask, IntPtr overlapped);

		/// <summary>
		/// The error code of the last call above.
		/// </summary>
		public static int GetLastError()
		{
			return Marshal.GetLastWin32Error();
		}
	}

	/// <summary>
	/// CreateFile arguments, with the Win32 values.
	/// </summary>
	[Flags]
	public enum AccessRights : uint
	{
		GenericRead = 0x80000000,
		GenericWrite = 0x40000000
	}

	public enum ShareMode : uint
	{
		Exclusive = 0
	}

	public enum Disposition : uint
	{
		OpenExisting = 3
	}

	[Flags]
	public enum FileAttributes : uint
	{
		None = 0
	}
}
