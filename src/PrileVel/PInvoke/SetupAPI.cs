/*
 * Lists the device paths of every present device interface of one interface class, using SetupAPI
 * through P/Invoke. GetClassDevPathes opens a device information set and enumerates its interfaces
 * by index until the system reports no more items. It reads each interface's detail to get its
 * path and destroys the set in a finally block. Any other failure along the way throws a
 * WinAPI.Exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PrileVel.PInvoke {

    internal static class SetupAPI {

        [Flags]
        private enum DIGCF : uint {
            DEFAULT = 0x01,
            PRESENT = 0x02,
            ALLCLASSES = 0x04,
            PROFILE = 0x08,
            DEVICEINTERFACE = 0x10,
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs([In] IntPtr ClassGuid, [In] IntPtr Enumerator, [In] IntPtr hwndParent, DIGCF Flags);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, [MarshalAs(UnmanagedType.LPTStr)] string Enumerator, IntPtr hwndParent, DIGCF Flags);


        [Flags]
        private enum SPINT : uint {
            ACTIVE = 0x01,
            DEFAULT = 0x02,
            REMOVED = 0x04
        }

        /// <summary>
        /// Mirrors the native SP_DEVINFO_DATA; cbSize must be set to its marshaled size before a
        /// call fills it.
        /// </summary>
        private struct SP_DEVINFO_DATA {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        private struct SP_DEVICE_INTERFACE_DATA {
            public int cbSize;
            public Guid InterfaceClassGuid;
            public SPINT Flags;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, [In] IntPtr DeviceInfoData, ref Guid InterfaceClassGuid, uint MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, ref Guid InterfaceClassGuid, uint MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        /// <summary>
        /// DevicePath is a fixed 256-character inline buffer, so the struct can be passed by ref
        /// instead of allocating the variable-length native buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SP_DEVICE_INTERFACE_DETAIL_DATA {
            public int cbSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DevicePath;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, [In] IntPtr DeviceInterfaceDetailData, uint DeviceInterfaceDetailDataSize, ref uint RequiredSize, [In] IntPtr DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, ref SP_DEVICE_INTERFACE_DETAIL_DATA DeviceInterfaceDetailData, uint DeviceInterfaceDetailDataSize, [In] IntPtr RequiredSize, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList([In] IntPtr DeviceInfoSet);
        
        public static List<string> GetClassDevPathes(Guid classguid) {
            // PRESENT limits the set to devices currently attached, and DEVICEINTERFACE makes
            // classguid an interface class rather than a setup class.
            IntPtr DeviceInfoSet = SetupDiGetClassDevs(ref classguid, null, IntPtr.Zero, DIGCF.PRESENT | DIGCF.DEVICEINTERFACE);
            // -1 is INVALID_HANDLE_VALUE, the failure result of SetupDiGetClassDevs.
            if (DeviceInfoSet.ToInt64() == -1) {
                throw new WinAPI.Exception("Failed to get device list.");
            }
            var list = new List<string>();
            try {
                var strucSize = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA));
                SP_DEVICE_INTERFACE_DATA data = default(SP_DEVICE_INTERFACE_DATA);
                data.cbSize = strucSize;
                // Index i advances until enumeration fails; ERROR_NO_MORE_ITEMS ends the loop
                // normally, so a class with no present interfaces returns an empty list.
                for (uint i = 0; true; i++) {
                    if (SetupDiEnumDeviceInterfaces(DeviceInfoSet, IntPtr.Zero, ref classguid, i, ref data)) {
                        SP_DEVINFO_DATA info = default(SP_DEVINFO_DATA);
                        info.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                        var strucSize2 = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DETAIL_DATA));
                        // cbSize must equal the native fixed header size (a 4-byte count plus one
                        // UTF-16 character), which is 6 bytes on 32-bit and 8 on 64-bit because of
                        // structure packing, not the managed struct size.
                        var detail = new SP_DEVICE_INTERFACE_DETAIL_DATA {
                            cbSize = IntPtr.Size == 4 ? 6 : 8 // No, I don't know why.
                        };
                        // The buffer size passed is the marshaled size of the whole struct, so a
                        // path longer than the fixed buffer makes this call fail and throw.
                        if (SetupDiGetDeviceInterfaceDetail(DeviceInfoSet, ref data, ref detail, (uint)strucSize2, IntPtr.Zero, ref info)) {
                            list.Add(detail.DevicePath);
                        } else {
                            throw new WinAPI.Exception("Failed to get interface detail.");
                        }
                    } else if (Marshal.GetLastWin32Error() == Kernel32API.ERROR_NO_MORE_ITEMS) {
                        break;
                    } else {
                        throw new WinAPI.Exception("Failed enumerating interfaces.");
                    };
                }
                return list;
            } finally {
                // Runs on the normal return and on every exception path, so the set is released
                // once it has been opened.
                if (!SetupDiDestroyDeviceInfoList(DeviceInfoSet)) {
                    throw new WinAPI.Exception("Failed to destroy device list.");
                }
            }
        }
    }
}
