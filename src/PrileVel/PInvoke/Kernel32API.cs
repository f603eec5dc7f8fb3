/*
 * Wraps CreateFile to open an existing device path for overlapped read and write access. It
 * returns a SafeFileHandle, or throws WinAPI.Exception when the handle is invalid.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;


namespace PrileVel.PInvoke
{
	/// <summary>Bindings to Kernel32.dll.</summary>
	internal static class Kernel32API
	{
		#region CreateFile

		[Flags]
		private enum FileAccess : uint
		{
			GENERIC_READ  = 0x80000000U,
			GENERIC_WRITE = 0x40000000U,
		}

		[Flags]
		private enum FILE_SHARE : uint
		{
			READ   = 0x00000001U,
			WRITE  = 0x00000002U,
			DELETE = 0x00000004U,
		}

		/// <summary>
		/// Not a flags enum, because creation dispositions are single values rather than bits to
		/// combine.
		/// </summary>
		private enum FileCreation : uint
		{
			CREATE_NEW        = 1,
			CREATE_ALWAYS     = 2,
			OPEN_EXISTING     = 3,
			OPEN_ALWAYS       = 4,
			TRUNCATE_EXISTING = 5,
		}

		[Flags]
		private enum FILE_FLAG : uint
		{
			/// <summary>
			/// Overlapped mode is what allows a FileStream built with isAsync true to perform
			/// asynchronous I/O on the handle.
			/// </summary>
			OVERLAPPED        = 0x40000000,
		}

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern SafeFileHandle CreateFile([MarshalAs(UnmanagedType.LPTStr)] string filename,
		  FileAccess access,
		  FILE_SHARE share,
		  IntPtr security,
		  FileCreation creation,
		  FILE_FLAG flags,
		  IntPtr template
		);

		public static SafeFileHandle OpenDevice(string name)
		{
			// Shared read and write access lets the same device be opened more than once, as
			// TransportHID does for its separate read and write handles.
			SafeFileHandle file = Kernel32API.CreateFile(
				name,
				FileAccess.GENERIC_READ | FileAccess.GENERIC_WRITE,
				FILE_SHARE.READ | FILE_SHARE.WRITE,
				IntPtr.Zero,
				FileCreation.OPEN_EXISTING,
				FILE_FLAG.OVERLAPPED,
				IntPtr.Zero);
			if (file.IsInvalid) throw new WinAPI.Exception("Can't open file.");
			return file;
		}

		#endregion

		public const int ERROR_NO_MORE_ITEMS = 259;
	}
}
