// Stand-in for the device \\.\accappctrdriver of Welnetor's process-filter kernel driver, present while a
// kernel-driver service runs in the stand-in's service table. It keeps what the library sends it and
// signals the registered events when a feature is turned off. It reports no launches: this host can't
// normalise the paths the driver would report. Tests read what it holds through this class.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SOLRAZO.Platform.Win32Helper
{
    public static class ProcessFilterDevice
    {
        public const string DeviceName = "\\\\.\\accappctrdriver";

        private const uint FILE_DEVICE_UNKNOWN = 0x22;

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, EvaluationResult> _results = new Dictionary<string, EvaluationResult>();
        private static IntPtr _appCtrlLogEvent, _appCtrlEvalEvent, _procMonitorLogEvent;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct EvaluationResult
        {
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = 129)]
            public char[] Guid;
            public ulong ProcessId;
            public int Action;
            public int Reason;
        }

        public static bool IsLaunchControlEnabled { get; private set; }

        public static bool IsProcessMonitoringEnabled { get; private set; }

        public static int ClientProcessId { get; private set; }

        public static EvaluationResult? GetResult(string guid)
        {
            lock (_lock)
            {
                EvaluationResult result;
                return _results.TryGetValue(guid, out result) ? result : (EvaluationResult?)null;
            }
        }

        internal static void Unload()
        {
            lock (_lock)
            {
                IsLaunchControlEnabled = IsProcessMonitoringEnabled = false;
                ClientProcessId = 0;
                _results.Clear();
                _appCtrlLogEvent = _appCtrlEvalEvent = _procMonitorLogEvent = IntPtr.Zero;
            }
        }

        internal static bool IoControl(uint code, IntPtr inBuffer, uint inSize, ref uint bytesReturned)
        {
            // CTL_CODE(FILE_DEVICE_UNKNOWN, function, METHOD_BUFFERED, FILE_ANY_ACCESS)
            if ((code >> 16) != FILE_DEVICE_UNKNOWN || (code & 0xC003) != 0)
            {
                return Win32Methods.Fail(Win32Methods.ERROR_INVALID_PARAMETER);
            }

            lock (_lock)
            {
                switch ((code >> 2) & 0xFFF)
                {
                    case 2049:
                        if (inSize < 4 || !Feature(Marshal.ReadInt32(inBuffer)))
                        {
                            return Win32Methods.Fail(Win32Methods.ERROR_INVALID_PARAMETER);
                        }
                        return true;
                    case 2050:
                        return Register(ref _appCtrlLogEvent, inBuffer, inSize);
                    case 2052:
                        return Register(ref _appCtrlEvalEvent, inBuffer, inSize);
                    case 2056:
                        return Register(ref _procMonitorLogEvent, inBuffer, inSize);
                    case 2051:
                    case 2053:
                    case 2057:
                        // No launches are reported on this host
                        bytesReturned = 0;
                        return true;
                    case 2054:
                        if (inSize < Marshal.SizeOf(typeof(EvaluationResult)))
                        {
                            return Win32Methods.Fail(Win32Methods.ERROR_INVALID_PARAMETER);
                        }
                        var result = (EvaluationResult)Marshal.PtrToStructure(inBuffer, typeof(EvaluationResult));
                        _results[new string(result.Guid).TrimEnd('\0')] = result;
                        return true;
                    case 2055:
                        if (inSize < 4)
                        {
                            return Win32Methods.Fail(Win32Methods.ERROR_INVALID_PARAMETER);
                        }
                        ClientProcessId = Marshal.ReadInt32(inBuffer);
                        return true;
                    default:
                        return Win32Methods.Fail(Win32Methods.ERROR_INVALID_PARAMETER);
                }
            }
        }

        private static bool Register(ref IntPtr eventHandle, IntPtr inBuffer, uint inSize)
        {
            if (inSize < IntPtr.Size)
            {
                return Win32Methods.Fail(Win32Methods.ERROR_INVALID_PARAMETER);
            }
            eventHandle = Marshal.ReadIntPtr(inBuffer);
            return true;
        }

        private static bool Feature(int feature)
        {
            // 0 disables all, 1/2 launch control on/off, 3/4 process monitoring on/off; turning a
            // feature off wakes the threads that wait for its records
            switch (feature)
            {
                case 0:
                    IsLaunchControlEnabled = IsProcessMonitoringEnabled = false;
                    NamedEvent.Set(_appCtrlLogEvent);
                    NamedEvent.Set(_appCtrlEvalEvent);
                    NamedEvent.Set(_procMonitorLogEvent);
                    return true;
                case 1:
                    IsLaunchControlEnabled = true;
                    return true;
                case 2:
                    IsLaunchControlEnabled = false;
                    NamedEvent.Set(_appCtrlEvalEvent);
                    return true;
                case 3:
                    IsProcessMonitoringEnabled = true;
                    return true;
                case 4:
                    IsProcessMonitoringEnabled = false;
                    NamedEvent.Set(_procMonitorLogEvent);
                    return true;
                default:
                    return false;
            }
        }
    }
}
