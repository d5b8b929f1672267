using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Evrivik.IO
{
	/// <summary>
	/// Creates a buffered read from a file using win32 API calls. Supports files protected by Themida.
	/// </summary>
	public class FileRead
	{
		private const UInt32 GenericRead = 0x80000000;
		private const UInt32 OpenExisting = 3;
		private const UInt32 SPECIAL_THMIDA_ATTR = 0xEEEEEEEE;
		private IntPtr _handle;

		[DllImport("kernel32", SetLastError=true)]
		unsafe static extern IntPtr CreateFile(
			string filename,
			uint desiredAccess,
			uint shareMode,
			uint attributes,
			uint creationDisposition,
			uint flagsAndAttributes,
			uint templateFile
			);

		[DllImport("kernel32", SetLastError=true)]
		unsafe static extern bool ReadFile(
			IntPtr hFile,
			void* lpBuffer,
			int nBytesToRead,
			int *nBytesRead,
			int overlapped
			);

		[DllImport("kernel32", SetLastError=true)]
		unsafe static extern int GetFileSize(
			IntPtr hFile,
			int *lpFileSizeHigh
			);


		/// <summary>
		/// Creates a buffered file read stream.
		/// </summary>
		/// <param name="filename">Filename to open.</param>
		public FileRead(string filename)
		{
			_handle = CreateFile(filename, GenericRead, 0, SPECIAL_THMIDA_ATTR, OpenExisting, 0, 0);
			return;
		}


		/// <summary>
		/// Perform a buffered read from a file.
		/// </summary>
		/// <param name="buffer">Buffer to read into.</param>
		/// <param name="count">Amount of data to read.</param>
		/// <returns>Amount read.</returns>
		public unsafe int Read(byte[] buffer, int count)
		{
			int read = 0;

			fixed (byte *p = buffer)
			{
				ReadFile(_handle, p, count, &read, 0);
			}

			return (read);
		}


		/// <summary>
		/// Gets file size that's opened for buffered reading.
		/// </summary>
		/// <returns>File size in bytes.</returns>
		public unsafe int GetSize()
		{
			return (GetFileSize(_handle, null));
		}
	}
}
