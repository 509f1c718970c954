using SOLRAZO.Platform.Win32Helper;
using System;

namespace SOLRAZO.Platform.ServiceHelper
{
    /// <summary>
    /// State of a service as the service control manager reports it, NotFound for no such service
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// Values 1 to 7 equal the dwCurrentState codes, so GetServiceStatus can cast the status
        /// directly. The manager never reports 0, which leaves it free for NotFound.
        /// </summary>
        NotFound = 0,
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    /// <summary>
    /// ServiceOperation Class: installs, starts, stops and removes services through the service control manager.
    /// A failure throws.
    /// </summary>
    public class ServiceOperation
    {
        #region Private Members
        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint SC_MANAGER_ALL_ACCESS = ServiceHelperConstant.STANDARD_RIGHTS_REQUIRED | 0x003F;
        private const uint SERVICE_QUERY_STATUS = 0x0004;
        private const uint SERVICE_STOP = 0x0020;
        private const uint SERVICE_DELETE = 0x10000;
        private const uint SERVICE_ALL_ACCESS = ServiceHelperConstant.STANDARD_RIGHTS_REQUIRED | 0x01FF;
        private const uint SERVICE_DEMAND_START = 3;
        private const uint SERVICE_ERROR_NORMAL = 1;
        private const uint SERVICE_CONTROL_STOP = 1;
        private const uint ERROR_SERVICE_ALREADY_RUNNING = 1056;
        private const uint ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        private const uint ERROR_SERVICE_NOT_ACTIVE = 1062;
        #endregion

        #region Public Methods

        /// <summary>
        /// To get the state of a service
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static ServiceState GetServiceStatus(string serviceName)
        {
            IntPtr scManager = OpenSCManager(SC_MANAGER_CONNECT);
            // The raw OpenService returns zero instead of throwing, so nothing opened before the
            // try can leak.
            IntPtr service = Win32Methods.OpenService(scManager, serviceName, SERVICE_QUERY_STATUS);
            try
            {
                if (service == IntPtr.Zero)
                {
                    // Read the error code straight after OpenService fails, because any Win32 call
                    // made in between can overwrite it. Only a missing service maps to NotFound;
                    // every other failure, such as access denied, throws.
                    if (Win32Methods.GetLastError() == ERROR_SERVICE_DOES_NOT_EXIST)
                    {
                        return ServiceState.NotFound;
                    }
                    throw new Exception("Failed to open service '" + serviceName + "', error code " + Win32Methods.GetLastError());
                }

                SERVICE_STATUS status = new SERVICE_STATUS();
                if (!Win32Methods.QueryServiceStatus(service, ref status))
                {
                    throw new Exception("Failed to query service '" + serviceName + "', error code " + Win32Methods.GetLastError());
                }
                return (ServiceState)status.dwCurrentState;
            }
            finally
            {
                CloseHandles(service, scManager);
            }
        }

        public static bool ServiceIsInstalled(string serviceName)
        {
            return GetServiceStatus(serviceName) != ServiceState.NotFound;
        }

        /// <summary>
        /// To install a service, a kernel driver or a program of its own, and start it
        /// </summary>
        /// <param name="serviceName"></param>
        /// <param name="displayName"></param>
        /// <param name="binaryPath"></param>
        /// <param name="kernelDriver"></param>
        public static void InstallAndStartService(string serviceName, string displayName, string binaryPath, bool kernelDriver)
        {
            IntPtr scManager = OpenSCManager(SC_MANAGER_ALL_ACCESS);
            IntPtr service = Win32Methods.OpenService(scManager, serviceName, SERVICE_ALL_ACCESS);
            try
            {
                // The existing service is opened first and reused, so a second call only starts
                // it. A new service is demand-start, with normal error control and no load order
                // group, tag, dependencies or account.
                if (service == IntPtr.Zero)
                {
                    uint serviceType = (uint)(kernelDriver ? ServiceHelperConstant.SERVICE_KERNEL_DRIVER : ServiceHelperConstant.SERVICE_WIN32_OWN_PROCESS);
                    service = Win32Methods.CreateService(scManager, serviceName, displayName, SERVICE_ALL_ACCESS, serviceType, SERVICE_DEMAND_START,
                                                         SERVICE_ERROR_NORMAL, binaryPath, null, IntPtr.Zero, null, null, null);
                    if (service == IntPtr.Zero)
                    {
                        throw new Exception("Failed to install service '" + serviceName + "', error code " + Win32Methods.GetLastError());
                    }
                }

                // The short-circuit reads GetLastError only after StartService has failed. An
                // already running service counts as success, so calling this on an installed,
                // running service does not throw.
                if (!Win32Methods.StartService(service, 0, null) && Win32Methods.GetLastError() != ERROR_SERVICE_ALREADY_RUNNING)
                {
                    throw new Exception("Failed to start service '" + serviceName + "', error code " + Win32Methods.GetLastError());
                }
            }
            finally
            {
                CloseHandles(service, scManager);
            }
        }

        /// <summary>
        /// To stop a service, a stopped service stays stopped
        /// </summary>
        /// <param name="serviceName"></param>
        public static void StopService(string serviceName)
        {
            IntPtr scManager = OpenSCManager(SC_MANAGER_CONNECT);
            // This helper throws if the service does not exist, so StopService on a missing
            // service throws, unlike GetServiceStatus.
            IntPtr service = OpenService(scManager, serviceName, SERVICE_STOP | SERVICE_QUERY_STATUS);
            try
            {
                SERVICE_STATUS status = new SERVICE_STATUS();
                // ControlService sends the stop request and returns without waiting. A service
                // that is not running returns ERROR_SERVICE_NOT_ACTIVE, which is tolerated so
                // stopping is repeatable.
                if (!Win32Methods.ControlService(service, SERVICE_CONTROL_STOP, ref status) && Win32Methods.GetLastError() != ERROR_SERVICE_NOT_ACTIVE)
                {
                    throw new Exception("Failed to stop service '" + serviceName + "', error code " + Win32Methods.GetLastError());
                }
            }
            finally
            {
                CloseHandles(service, scManager);
            }
        }

        /// <summary>
        /// To remove a service
        /// </summary>
        /// <param name="serviceName"></param>
        public static void Uninstall(string serviceName)
        {
            IntPtr scManager = OpenSCManager(SC_MANAGER_ALL_ACCESS);
            IntPtr service = OpenService(scManager, serviceName, SERVICE_DELETE);
            try
            {
                if (!Win32Methods.DeleteService(service))
                {
                    throw new Exception("Failed to uninstall service '" + serviceName + "', error code " + Win32Methods.GetLastError());
                }
            }
            finally
            {
                CloseHandles(service, scManager);
            }
        }

        public static void StopAndUninstallService(string serviceName)
        {
            // The stop request does not wait for the Stopped state, so Uninstall can run while the
            // service is still StopPending. Deletion then takes effect once the service has
            // stopped and its last handle is closed.
            StopService(serviceName);
            Uninstall(serviceName);
        }
        #endregion

        #region Private Methods
        private static IntPtr OpenSCManager(uint access)
        {
            IntPtr scManager = Win32Methods.OpenSCManager(null, null, access);
            if (scManager == IntPtr.Zero)
            {
                throw new Exception("Failed to open the service control manager, error code " + Win32Methods.GetLastError());
            }
            return scManager;
        }

        private static IntPtr OpenService(IntPtr scManager, string serviceName, uint access)
        {
            IntPtr service = Win32Methods.OpenService(scManager, serviceName, access);
            if (service == IntPtr.Zero)
            {
                // Build the message before CloseServiceHandle, which can reset the last error
                // code. The manager handle is closed here because the caller's finally never runs
                // when this throws.
                string message = "Failed to open service '" + serviceName + "', error code " + Win32Methods.GetLastError();
                Win32Methods.CloseServiceHandle(scManager);
                throw new Exception(message);
            }
            return service;
        }

        /// <summary>
        /// The manager handle is never zero here, because the OpenSCManager helper throws on
        /// failure.
        /// </summary>
        private static void CloseHandles(IntPtr service, IntPtr scManager)
        {
            if (service != IntPtr.Zero)
            {
                Win32Methods.CloseServiceHandle(service);
            }
            Win32Methods.CloseServiceHandle(scManager);
        }
        #endregion
    }
}
