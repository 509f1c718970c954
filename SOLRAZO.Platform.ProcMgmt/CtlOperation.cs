/*
 * Builds and splits Windows device I/O control codes, packing device type, access, function and
 * method into one 32-bit value the way the Windows CTL_CODE macro does. The enums and
 * SECURITY_ATTRIBUTES mirror the matching Win32 definitions.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// Wrapper class for device IO control
    /// </summary>
    internal class CtlOperation
    {
        #region IOCTL access flags
        private enum IOCTL_ACCESS : uint
        {
            FILE_ANY_ACCESS = 0,
            FILE_READ_ACCESS = 1,// file & pipe
            FILE_WRITE_ACCESS = 2,// file & pipe
        }
        #endregion

        #region IOCTL method flags
        private enum IOCTL_METHOD : uint
        {
            METHOD_BUFFERED = 0,
            METHOD_IN_DIRECT = 1,
            METHOD_OUT_DIRECT = 2,
            METHOD_NEITHER = 3,
        }
        #endregion

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SECURITY_ATTRIBUTES
        {
            public Int32 nLength;
            public IntPtr lpSecurityDescriptor;
            public Int32 bInheritHandle;
        }

        #region Public methods
        /// <summary>
        /// Device type goes in bits 16 and up, access in bits 14-15, function in bits 2-13 and
        /// method in bits 0-1. For example, device type 1, function 2, method 3 and access 0 give
        /// 65536 + 8 + 3 = 65547.
        /// </summary>
        public static int CTL_CODE(int DeviceType,
                               int Function,
                               int Method,
                               int Access)
        {
            return (((DeviceType) << 16) | ((Access) << 14) | ((Function) << 2) | (Method));
        }

        public static uint uCTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
        {
            return ((DeviceType) << 16) | ((Access) << 14) | ((Function) << 2) | (Method);

        }

        /// <summary>
        /// The mask is a long, so the code is widened first and the result always lies between 0
        /// and 65535; for example, 0x00222008 yields 0x22.
        /// </summary>
        public int DEVICE_TYPE_FROM_CTL_CODE(int ctrlCode)
        {
            return (int)((ctrlCode & 0xFFFF0000L) >> 16);
        }

        #endregion
    }
}
