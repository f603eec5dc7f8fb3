/*
 * Subscribes a WPF window to native device-change notifications for the device interface class
 * returned by HIDAPI.GUID(), and undoes that subscription. Registration passes the window's native
 * handle to RegisterDeviceNotification and attaches the caller's hook to the window's message
 * source, so device-change messages reach the handler. The returned handle must later be passed,
 * with the same window and handler, to UnregisterHIDDeviceNotification.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PrileVel.PInvoke {
    internal static class User32API {

        private static Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

        /// <summary>
        /// Values that arrive in the wParam of a WM_DEVICECHANGE message.
        /// </summary>
        public enum DBT : int {
            DEVICEARRIVAL = 0x8000,
            DEVICEQUERYREMOVE = 0x8001,
            DEVICEREMOVECOMPLETE = 0x8004,
        }

        public enum DBT_DEVTYP : uint {
            OEM = 0,
            VOLUME = 2,
            PORT = 3,
            DEVICEINTERFACE = 5,
            HANDLE = 6,
        }

        private enum DEVICE_NOTIFY : uint {
            WINDOW_HANDLE = 0,
            SERVICE_HANDLE = 1,
            ALL_INTERFACE_CLASSES = 4
        }

        /// <summary>
        /// Common header of device broadcast messages; a handler can read DeviceType here before
        /// choosing the full structure to marshal.
        /// </summary>
        public struct DevBroadcastHdr {
            public int Size;
            public int DeviceType;
            public int Reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DevBroadcastDeviceInterface {
            public int Size;
            public DBT_DEVTYP DeviceType;
            public int Reserved;
            public Guid ClassGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Name;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, ref DevBroadcastDeviceInterface notificationFilter, DEVICE_NOTIFY flags);

        public static IntPtr RegisterHIDDeviceNotification(Window window, HwndSourceHook handler) {
            // The window must already have a native handle; WindowInteropHelper.Handle is zero
            // before the window's source is created.
            var helper = new WindowInteropHelper(window);
            var filter = new DevBroadcastDeviceInterface {
                DeviceType = DBT_DEVTYP.DEVICEINTERFACE,
                Reserved = 0,
                ClassGuid = HIDAPI.GUID(),
                Name = "",
            };
            // Size covers the full marshaled struct, including the 256-character Name buffer.
            filter.Size = Marshal.SizeOf(filter);
            IntPtr handle = RegisterDeviceNotification(helper.Handle, ref filter, DEVICE_NOTIFY.WINDOW_HANDLE);
            if (handle == IntPtr.Zero) {
                throw new WinAPI.Exception("Can't register USB device notification");
            }
            var source = HwndSource.FromHwnd(helper.Handle);
            source.AddHook(handler);
            return handle;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        public static void UnregisterHIDDeviceNotification(IntPtr handle, Window window, HwndSourceHook handler) {
            var helper = new WindowInteropHelper(window);
            var source = HwndSource.FromHwnd(helper.Handle);
            // The hook is removed before unregistering, so the handler gets no further messages
            // even if unregistration then throws.
            source.RemoveHook(handler);
            if (!UnregisterDeviceNotification(handle)) {
                throw new WinAPI.Exception("Can't unregister USB device notification");
            }

        }
    }
}
