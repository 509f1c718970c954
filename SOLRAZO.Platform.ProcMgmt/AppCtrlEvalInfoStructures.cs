/*
 * Declares the fixed-layout structures used to exchange process-evaluation data. A per-process
 * record holds a GUID, the process ID, a fixed-length path, the session ID and the parent ID. A
 * wrapper packs a version, a count, a more-records flag and a fixed array of those records. A
 * result record pairs a GUID and process ID with an ACTION and a REASONCODE.
 */
using System;
using System.Runtime.InteropServices;

namespace SOLRAZO.Platform.ProcMgmt
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [Serializable()]
    internal struct APPCTRLEVALINFO
    {
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = Constants.APP_GUID_SIZE)]
        public char[] guid;
        /// <summary>
        /// Sequential layout fixes byte offsets by field order, so reordering or retyping any field
        /// here changes the layout every marshalled copy relies on.
        /// </summary>
        public ulong processID;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = Constants.FILE_PATH_SIZE)]
        public char[] processPath;
        public uint sessionID;
        public ulong parentPID;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [Serializable()]
    internal struct APPCTRLEVALINFOWRAP
    {
        public byte version;
        public int count;
        public byte moreRecordExist;
        /// <summary>
        /// Marshalled inline as exactly Constants.MAX_NUM_OF_APP_CTRL_EVAL_INFO_RECORD structs;
        /// marshalling out a managed array shorter than that throws ArgumentException.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.Struct, SizeConst = Constants.MAX_NUM_OF_APP_CTRL_EVAL_INFO_RECORD)]
        public APPCTRLEVALINFO[] appCtrlEvalInfo;
    }

    /// <summary>
    /// Used for storing processID, GUID and Action send by
    /// Windows module to ProcMgmt module via 
    /// IOCTL 
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [Serializable()]
    internal struct APPCTRLEVALRESULT
    {
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = Constants.APP_GUID_SIZE)]
        public char[] guid;
        public ulong processID;
        public ACTION action;
        public REASONCODE reasonCode;
    }
}
