/*
 * Defines the fixed layouts for process-launch log entries. Each entry carries an ACTION and a
 * REASONCODE, a timestamp split into separate ushort fields, the session and process IDs, a
 * fixed-length path and the parent ID. A wrapper packs a version, a count, a more-records flag and
 * a fixed array of entries.
 */
using System;
using System.Runtime.InteropServices;

namespace SOLRAZO.Platform.ProcMgmt
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [Serializable]
    internal struct APPCTRLLOGINFO
    {
        public ACTION Action;
        public REASONCODE ReasonCode;
        public ushort Day;
        public ushort Month;
        public ushort Year;
        public ushort Hours;
        public ushort Minutes;
        public ushort Seconds;
        public ushort Milliseconds;
        public uint SessionID;
        public ulong ProcessID;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = Constants.FILE_PATH_SIZE)]
        public char[] ProcessPath;
        public ulong ParentPID;

    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [Serializable]
    internal struct APPCTRLLOGINFOWRAP
    {
        public byte version;
        public int count;
        public byte moreRecordExist;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.Struct, SizeConst = Constants.MAX_NUM_OF_LOGS_IN_APP_CTRL_LOG_RECORD)]
        public APPCTRLLOGINFO[] appCtrlLogInfo;
    }

}
