// Stand-in for SOLRAZO.Platform.Win32Helper, the maker's wrapper of the Windows API, which can't be had.
// Here it stands in for Windows itself: the kernel calls the project makes (answered from /proc), the
// service control manager (a table of services held in this process) and the device of the process-filter
// driver (ProcessFilterDevice). Only the members that the project calls.
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SOLRAZO.Platform.Win32Helper
{
    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessStructureData
    {
        public IntPtr InheritedFromUniqueProcessId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SERVICE_STATUS
    {
        public int dwServiceType;
        public int dwCurrentState;
    }

    public static class Win32Methods
    {
        public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        internal const uint ERROR_FILE_NOT_FOUND = 2;
        internal const uint ERROR_INVALID_HANDLE = 6;
        internal const uint ERROR_INVALID_PARAMETER = 87;
        internal const uint ERROR_SERVICE_ALREADY_RUNNING = 1056;
        internal const uint ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        internal const uint ERROR_SERVICE_NOT_ACTIVE = 1062;
        internal const uint ERROR_SERVICE_EXISTS = 1073;
        internal const uint ERROR_INVALID_SERVICE_CONTROL = 1052;

        private const int SERVICE_KERNEL_DRIVER = 0x1;
        private const int SERVICE_STOPPED = 1;
        private const int SERVICE_RUNNING = 4;
        private const uint SERVICE_CONTROL_STOP = 1;
        private const int STATUS_INVALID_HANDLE = unchecked((int)0xC0000008);

        [ThreadStatic]
        private static uint _lastError;

        private static int _nextHandle = 0x1000;
        private static readonly Dictionary<IntPtr, object> _handles = new Dictionary<IntPtr, object>();
        private static readonly Dictionary<string, Service> _services = new Dictionary<string, Service>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _scManager = new object();

        private class Service
        {
            public string Name;
            public int Type;
            public int State = SERVICE_STOPPED;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

        public static uint GetLastError()
        {
            return _lastError;
        }

        internal static bool Fail(uint error)
        {
            _lastError = error;
            return false;
        }

        internal static IntPtr NewHandle(object target)
        {
            var handle = new IntPtr(Interlocked.Increment(ref _nextHandle));
            if (target != null)
            {
                lock (_handles)
                {
                    _handles[handle] = target;
                }
            }
            return handle;
        }

        private static T Lookup<T>(IntPtr handle) where T : class
        {
            object target;
            lock (_handles)
            {
                _handles.TryGetValue(handle, out target);
            }
            if (!(target is T))
            {
                Fail(ERROR_INVALID_HANDLE);
            }
            return target as T;
        }

        private static bool Release(IntPtr handle)
        {
            lock (_handles)
            {
                return _handles.Remove(handle) || Fail(ERROR_INVALID_HANDLE);
            }
        }

        #region Processes

        /// <summary>
        /// Finds the process by its /proc directory and ignores the access and inheritance
        /// arguments, so no access check is made, unlike Windows.
        /// </summary>
        public static IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId)
        {
            if (!Directory.Exists("/proc/" + dwProcessId))
            {
                Fail(ERROR_INVALID_PARAMETER);
                return IntPtr.Zero;
            }
            return NewHandle(dwProcessId.ToString());
        }

        public static bool CloseHandle(IntPtr hObject)
        {
            return Release(hObject);
        }

        /// <summary>
        /// dwFlags is ignored and the buffer's capacity is never checked, where Windows fails with
        /// ERROR_INSUFFICIENT_BUFFER when the path doesn't fit.
        /// </summary>
        public static int QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, out uint lpdwSize)
        {
            lpdwSize = 0;
            string pid = Lookup<string>(hProcess);
            if (pid == null)
            {
                return 0;
            }

            var buffer = new byte[4096];
            long length = readlink("/proc/" + pid + "/exe", buffer, new IntPtr(buffer.Length)).ToInt64();
            if (length <= 0)
            {
                Fail(ERROR_INVALID_HANDLE);
                return 0;
            }
            lpExeName.Clear().Append(Encoding.UTF8.GetString(buffer, 0, (int)length));
            lpdwSize = (uint)lpExeName.Length;
            return 1;
        }

        /// <summary>
        /// Fills only the parent process id, whatever class or length is asked, and every failure,
        /// an unknown handle included, gives STATUS_INVALID_HANDLE.
        /// </summary>
        public static int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessStructureData processInformation, int processInformationLength, out int returnLength)
        {
            returnLength = 0;
            string pid = Lookup<string>(processHandle);
            try
            {
                // /proc/<pid>/stat: "pid (name) state ppid ..."
                string stat = File.ReadAllText("/proc/" + pid + "/stat");
                string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                processInformation.InheritedFromUniqueProcessId = new IntPtr(int.Parse(fields[1]));
                returnLength = Marshal.SizeOf(processInformation);
                return 0;
            }
            catch (Exception)
            {
                return STATUS_INVALID_HANDLE;
            }
        }

        #endregion

        #region Files and devices

        /// <summary>
        /// Only the process-filter device opens, and only while a kernel-driver service runs; any
        /// other path fails with ERROR_FILE_NOT_FOUND, where Windows would open ordinary files.
        /// </summary>
        public static SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
                                                uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile)
        {
            if (string.Equals(lpFileName, ProcessFilterDevice.DeviceName, StringComparison.OrdinalIgnoreCase) && IsDriverRunning())
            {
                // Not owned: the handle is this stand-in's and must never reach the runtime's CloseHandle
                return new SafeFileHandle(NewHandle(null), false);
            }
            Fail(ERROR_FILE_NOT_FOUND);
            return new SafeFileHandle(new IntPtr(-1), false);
        }

        public static uint DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize,
                                           IntPtr lpOutBuffer, int nOutBufferSize, ref uint lpBytesReturned, IntPtr lpOverlapped)
        {
            lpBytesReturned = 0;
            if (hDevice == null || hDevice.IsInvalid || hDevice.IsClosed || !IsDriverRunning())
            {
                Fail(ERROR_INVALID_HANDLE);
                return 0;
            }
            return ProcessFilterDevice.IoControl(dwIoControlCode, lpInBuffer, nInBufferSize, ref lpBytesReturned) ? 1u : 0u;
        }

        public static bool DeleteFile(string lpFileName)
        {
            if (!File.Exists(lpFileName))
            {
                return Fail(ERROR_FILE_NOT_FOUND);
            }
            File.Delete(lpFileName);
            return true;
        }

        /// <summary>
        /// Always fails, unlike Windows, which returns the target path of a name such as a drive
        /// letter.
        /// </summary>
        public static uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax)
        {
            // This host has no DOS devices
            Fail(ERROR_FILE_NOT_FOUND);
            return 0;
        }

        #endregion

        #region Service control manager

        private static bool IsDriverRunning()
        {
            lock (_services)
            {
                foreach (var service in _services.Values)
                {
                    if (service.Type == SERVICE_KERNEL_DRIVER && service.State == SERVICE_RUNNING)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess)
        {
            return NewHandle(_scManager);
        }

        /// <summary>
        /// Keeps only the name and type: binary path, start type and account are dropped, unlike
        /// Windows, and the new service is stopped.
        /// </summary>
        public static IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, uint dwDesiredAccess,
                                           uint dwServiceType, uint dwStartType, uint dwErrorControl, string lpBinaryPathName,
                                           string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword)
        {
            if (Lookup<object>(hSCManager) != _scManager)
            {
                return IntPtr.Zero;
            }
            lock (_services)
            {
                if (_services.ContainsKey(lpServiceName))
                {
                    Fail(ERROR_SERVICE_EXISTS);
                    return IntPtr.Zero;
                }
                var service = new Service { Name = lpServiceName, Type = (int)dwServiceType };
                _services.Add(lpServiceName, service);
                return NewHandle(service);
            }
        }

        public static IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess)
        {
            if (Lookup<object>(hSCManager) != _scManager)
            {
                return IntPtr.Zero;
            }
            lock (_services)
            {
                Service service;
                if (!_services.TryGetValue(lpServiceName, out service))
                {
                    Fail(ERROR_SERVICE_DOES_NOT_EXIST);
                    return IntPtr.Zero;
                }
                return NewHandle(service);
            }
        }

        /// <summary>
        /// Only marks the service running; no program is launched and the arguments are ignored.
        /// </summary>
        public static bool StartService(IntPtr hService, int dwNumServiceArgs, string[] lpServiceArgVectors)
        {
            var service = Lookup<Service>(hService);
            lock (_services)
            {
                if (service == null || !_services.ContainsValue(service))
                {
                    return Fail(ERROR_SERVICE_DOES_NOT_EXIST);
                }
                if (service.State == SERVICE_RUNNING)
                {
                    return Fail(ERROR_SERVICE_ALREADY_RUNNING);
                }
                service.State = SERVICE_RUNNING;
                return true;
            }
        }

        /// <summary>
        /// Accepts only the stop control, where Windows also takes pause, continue and interrogate;
        /// stopping a kernel driver unloads the filter device.
        /// </summary>
        public static bool ControlService(IntPtr hService, uint dwControl, ref SERVICE_STATUS lpServiceStatus)
        {
            var service = Lookup<Service>(hService);
            if (service == null)
            {
                return false;
            }
            if (dwControl != SERVICE_CONTROL_STOP)
            {
                return Fail(ERROR_INVALID_SERVICE_CONTROL);
            }
            lock (_services)
            {
                if (service.State != SERVICE_RUNNING)
                {
                    return Fail(ERROR_SERVICE_NOT_ACTIVE);
                }
                service.State = SERVICE_STOPPED;
            }
            if (service.Type == SERVICE_KERNEL_DRIVER)
            {
                ProcessFilterDevice.Unload();
            }
            lpServiceStatus.dwServiceType = service.Type;
            lpServiceStatus.dwCurrentState = service.State;
            return true;
        }

        public static bool QueryServiceStatus(IntPtr hService, ref SERVICE_STATUS lpServiceStatus)
        {
            var service = Lookup<Service>(hService);
            if (service == null)
            {
                return false;
            }
            lpServiceStatus.dwServiceType = service.Type;
            lpServiceStatus.dwCurrentState = service.State;
            return true;
        }

        /// <summary>
        /// Removes the service at once, where Windows only marks it for deletion until it stops and
        /// its handles close.
        /// </summary>
        public static bool DeleteService(IntPtr hService)
        {
            var service = Lookup<Service>(hService);
            lock (_services)
            {
                if (service == null || !_services.ContainsValue(service))
                {
                    return Fail(ERROR_SERVICE_DOES_NOT_EXIST);
                }
                _services.Remove(service.Name);
                return true;
            }
        }

        public static bool CloseServiceHandle(IntPtr hSCObject)
        {
            return Release(hSCObject);
        }

        #endregion
    }
}
