using System;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;


namespace PrileVel.PInvoke
{
	/// <remarks>
	/// "HID Clients Supported In Windows"
	/// http://msdn.microsoft.com/en-us/library/windows/hardware/ff538866%28v=vs.85%29.aspx
	///
	/// "Extremely Raw Hid data"
	/// http://www.microsoft.com/whdc/device/input/wheel4.mspx
	///
	/// "Getting a HID Input Report"
	/// http://www.microsoft.com/whdc/device/input/hidwrite.mspx
	///
	/// "How the Data for Interfaces Interrupt Transfers Is Formatted & Interpreted by Human Interface Device"
	/// http://www.usb.org/developers/hidpage/Hardware_Testing_Using_Device_Class_Tools.pdf
	///
	/// "What is HID?"
	/// http://www.microsoft.com/whdc/connect/Bus/HID_DevCap.mspx
	/// </remarks>
	internal static class HIDAPI
	{
		/// <summary>
		/// HidD_GetHidGuid fills in the device interface class GUID used for HID devices. It
		/// returns nothing, so a failure is not reported to the caller.
		/// </summary>
		[DllImport("hid.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern void HidD_GetHidGuid(ref Guid hidGuid);

		/// <summary>Gets HID system interface GUID.</summary>
		public static Guid GUID() { Guid result = new Guid(); HidD_GetHidGuid(ref result); return result; }
	}
}
