/*
 * Defines the fixed layouts for process-monitoring records. Each record holds a started or stopped
 * state, a timestamp split into separate ushort fields, the process and session IDs and a
 * fixed-length path. A wrapper packs a version, a count, a more-records flag and a fixed array of
 * records.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SOLRAZO.Platform.ProcMgmt
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [Serializable]
    internal struct PROCMONITORLOGINFO
    {
        public PROCSTATE State;
        public ushort Day;
        public ushort Month;
        public ushort Year;
        public ushort Hours;
        public ushort Minutes;
        public ushort Seconds;
        public ushort Milliseconds;
        public ulong ProcessID;
        /// <summary>
        /// SessionID is a signed int here, while the app-control records use uint, so code copying
        /// between them must convert types.
        /// </summary>
        public int SessionID;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = Constants.FILE_PATH_SIZE)]
        public char[] ProcessPath;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [Serializable]
    internal struct PROCMONITORLOGINFOWRAP
    {
        public byte version;
        public int count;
        public byte moreRecordExist;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.Struct, SizeConst = Constants.MAX_NUM_OF_PROCESS_MONITOR_LOG_RECORD)]
        public PROCMONITORLOGINFO[] procMonitorLogInfo;
    }

    [Serializable]
    public enum PROCSTATE
    {
        /// <summary>
        /// The Description text can be read by reflection for display; only the numeric value 0 or
        /// 1 is stored in State.
        /// </summary>
        [Description("Process Started")]
        PROC_STARTED = 0,
        [Description("Process Stopped")]
        PROC_STOPPED = 1
    }
}
