/*
 * Holds Windows interop constants, its own exception type, and the WM_DEVICECHANGE message code.
 */
using System;

namespace PrileVel.PInvoke
{
    static class WinAPI
    {
        public const long INVALID_HANDLE_VALUE = -1;

        public class Exception : System.Exception
        {
            public Exception(string message) : base(message) { }
        }

        public enum WM : int
        {
            DEVICECHANGE = 0x0219,
        }
    }
}
