/*
 * Starts, stops and queries the Windows service named WatermarkService on the local machine
 * through ServiceController. StartService and StopService wait up to one minute for the target
 * state and pass failures to the caller. GetServiceStatus reports Stopped whenever the query
 * throws, including when the service is not installed.
 */
using System;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.AccessControl;

namespace WatermarkHelper
{
    public class ServiceManager
    {
        private string WatermarkServiceName = "WatermarkService";

        public void StartService()
        {
            ServiceController serviceController = new ServiceController(WatermarkServiceName);
            try
            {
                serviceController.MachineName = "localhost";
                serviceController.Start();
                // WaitForStatus throws a timeout exception if the service is not Running within
                // one minute. That exception is rethrown after the controller is disposed.
                serviceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 1, 0));
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                serviceController.Dispose();
            }
        }

        public ServiceControllerStatus GetServiceStatus()
        {
            try
            {
                using (ServiceController serviceController = new ServiceController(WatermarkServiceName))
                {
                    return serviceController.Status;
                }
            }
            catch (Exception)
            {
            }
            // Only reached when opening the controller or reading Status threw.
            return ServiceControllerStatus.Stopped;
        }

        public void StopService()
        {
            ServiceController serviceController = new ServiceController(WatermarkServiceName);
            try
            {
                serviceController.MachineName = "localhost";
                serviceController.Stop();
                // If the service has not stopped within one minute, the timeout exception is
                // rethrown to the caller.
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 1, 0));
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                serviceController.Dispose();
            }
        }
    }
}
