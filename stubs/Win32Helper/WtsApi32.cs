// Stand-in for the terminal-service calls of wtsapi32.dll. This host has one session, 0, in which every
// process runs: its user and domain are those running this machine's session.
using System;
using System.Runtime.InteropServices;

namespace SOLRAZO.Platform.Win32Helper
{
    public static class WtsApi32
    {
        public enum WtsInfoClass
        {
            WTSUserName = 5,
            WTSDomainName = 7
        }

        public static bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WtsInfoClass wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned)
        {
            ppBuffer = IntPtr.Zero;
            pBytesReturned = 0;
            if (sessionId != 0)
            {
                return Win32Methods.Fail(Win32Methods.ERROR_FILE_NOT_FOUND);
            }

            string value = wtsInfoClass == WtsInfoClass.WTSUserName ? Environment.UserName : Environment.UserDomainName;
            ppBuffer = Marshal.StringToHGlobalAnsi(value);
            pBytesReturned = (uint)value.Length + 1;
            return true;
        }

        public static void WTSFreeMemoryWrapper(ref IntPtr pointer)
        {
            if (pointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pointer);
                pointer = IntPtr.Zero;
            }
        }
    }
}
