/*
 * Installs and removes the driver service with a bounded number of retries.
 * InstallAndStartDriverService removes any existing service of the same name, deletes the driver
 * file, then installs and starts the service. UnInstallDriverService stops and uninstalls the
 * service only if it is installed. Both methods check the service data first, try up to
 * Constants.TRIAL_NUMBER times with Constants.SERVICE_TRIAL_SLEEP_TIME between attempts, and
 * report the outcome as a status code instead of throwing.
 */
using SOLRAZO.Platform.ServiceHelper;
using SOLRAZO.Platform.Win32Helper;
using System;
using System.Threading;

namespace SOLRAZO.Platform.ProcMgmt
{
    internal class DriverServiceHelper
    {
        public static LibInitStatus InstallAndStartDriverService(ServiceData serviceData)
        {
            if (serviceData == null)
            {
                LogHelper.Error("InstallAndStartDriverService {} service data object is null");
                return LibInitStatus.SERVICE_DATA_NULL;
            }

            // Name, display name and binary path must all be non-empty before any service call is
            // made.
            if (String.IsNullOrEmpty(serviceData.Name) || String.IsNullOrEmpty(serviceData.DisplayName) || String.IsNullOrEmpty(serviceData.BinaryPath))
            {
                LogHelper.Error("InstallAndStartDriverService() : Service data is not correct, " +
                    "'Name : " + serviceData.Name + "', 'Display Name : " + serviceData.DisplayName + "', 'Binary path : " + serviceData.BinaryPath + "'");
                return LibInitStatus.SERVICE_DATA_INCORRECT;
            }

            try
            {
                int trial = 0;

                // A do-while loop, so at least one attempt runs even if TRIAL_NUMBER is zero or
                // less. With TRIAL_NUMBER 3, the trials are numbered 1, 2 and 3.
                do
                {
                    trial++;
                    try
                    {
                        LogHelper.Info(string.Format("InstallAndStartDriverService() : Trial-{0}: Installing service '{1}' ('{2}') with path '{3}'",
                            trial, serviceData.Name, serviceData.DisplayName, serviceData.BinaryPath));

                        // uninstall service if its previously installed & not unstalled
                        if (ServiceOperation.GetServiceStatus(serviceData.Name) != ServiceState.NotFound)
                        {
                            // Any state other than NotFound, running or stopped, triggers removal,
                            // so each install starts without an existing service of that name.
                            LogHelper.Info("InstallAndStartDriverService() : UnInstalling service '" + serviceData.Name + "' ('" + serviceData.DisplayName + "') with path '" + serviceData.BinaryPath + "'");
                            ServiceOperation.StopAndUninstallService(serviceData.Name);
                            // The fixed pauses of 3 seconds and 1 second come between removal,
                            // file deletion and the install call.
                            Thread.Sleep(3000);
                        }

                        // to make sure that driver file is deleted
                        Win32Methods.DeleteFile(Constants.DriverFileName); 
                        Thread.Sleep(1000);
                        // The install runs even if the DeleteFile call above failed, because its
                        // result is not checked.
                        ServiceOperation.InstallAndStartService(serviceData.Name, serviceData.DisplayName, serviceData.BinaryPath, true);

                        LogHelper.Info(string.Format("InstallAndStartDriverService() : Trial-{0}: Installed Service '{1}' ('{2}') with path '{3}'",
                            trial, serviceData.Name, serviceData.DisplayName, serviceData.BinaryPath));
                        // Success returns at once; the loop only repeats after an exception.
                        return LibInitStatus.SUCCESS;
                    }
                    catch (Exception ex)
                    {
                        // An exception from one trial is logged as a warning and swallowed, so the
                        // next trial runs after the sleep.
                        LogHelper.Warn(string.Format("InstallAndStartDriverService() : Trial-{0}: Sleeping for next {1} sec. Failed to install service '{2}' ('{3}') with path '{4}' exception {5}.",
                            trial, Constants.SERVICE_TRIAL_SLEEP_TIME / 1000, serviceData.Name, serviceData.DisplayName, serviceData.BinaryPath, ex));
                    }

                    // The sleep also runs after the last failed trial, before ERROR is returned.
                    Thread.Sleep(Constants.SERVICE_TRIAL_SLEEP_TIME);
                } while (trial < Constants.TRIAL_NUMBER);
            }
            catch (Exception ex)
            {
                // Reached only by exceptions outside the per-trial try, such as from Thread.Sleep
                // or the logging calls, and reported as DRIVER_NOT_INSTALLED.
                LogHelper.Error("InstallAndStartDriverService() : failed with Error: [" + ex.Message + "]");
                LogHelper.Debug(string.Format("InstallAndStartDriverService() : failed with Error: [{0}]", ex.ToString()));
                return LibInitStatus.DRIVER_NOT_INSTALLED;
            }

            // Reached only when every trial threw.
            return LibInitStatus.ERROR;
        }

        public static LibUnInitStatus UnInstallDriverService(ServiceData serviceData)
        {
            if (serviceData == null)
            {
                LogHelper.Error("UnInstallDriverService {} service data object is null");
                return LibUnInitStatus.SERVICE_DATA_NULL;
            }

            if (String.IsNullOrEmpty(serviceData.Name) || String.IsNullOrEmpty(serviceData.DisplayName) || String.IsNullOrEmpty(serviceData.BinaryPath))
            {
                LogHelper.Error("UnInstallDriverService() : Service data is not correct, " +
                    "'Name : " + serviceData.Name + "', 'Display Name : " + serviceData.DisplayName + "', 'Binary path : " + serviceData.BinaryPath + "'");
                return LibUnInitStatus.SERVICE_DATA_INCORRECT;
            }

            try
            {
                // A service that is not installed counts as success, so calling this a second time
                // returns SUCCESS without touching the service manager.
                if (ServiceOperation.ServiceIsInstalled(serviceData.Name))
                {
                    int trial = 0;
                    do
                    {
                        trial++;
                        try
                        {
                            LogHelper.Info(string.Format("UnInstallDriverService() : Trial-{0}: UnInstalling service '{1}' ('{2}') with path '{3}'",
                                trial, serviceData.Name, serviceData.DisplayName, serviceData.BinaryPath));

                            // Stop runs before Uninstall, and a failure in either sends the trial
                            // to the retry path.
                            ServiceOperation.StopService(serviceData.Name);
                            ServiceOperation.Uninstall(serviceData.Name);

                            LogHelper.Info(string.Format("UnInstallDriverService() : Trial-{0}: UnInstalling Service '{1}' ('{2}') with path '{3}'",
                                trial, serviceData.Name, serviceData.DisplayName, serviceData.BinaryPath));
                            return LibUnInitStatus.SUCCESS;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn(string.Format("UnInstallDriverService() : Trial-{0}: Sleeping for next {1} sec. Failed to un-install service '{2}' ('{3}') with path '{4}' exception {5}.",
                                trial, Constants.SERVICE_TRIAL_SLEEP_TIME / 1000, serviceData.Name, serviceData.DisplayName, serviceData.BinaryPath, ex));
                        }

                        Thread.Sleep(Constants.SERVICE_TRIAL_SLEEP_TIME);

                    } while (trial < Constants.TRIAL_NUMBER);
                }
                else
                {
                    LogHelper.Info("UnInstallDriverService() : Service '" + serviceData.Name + "' ('" + serviceData.DisplayName + "') with path '" + serviceData.BinaryPath + "' already un-installed");
                    // Nothing is stopped or removed in this case, and no retries or sleeps happen.
                    return LibUnInitStatus.SUCCESS;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from ServiceIsInstalled, or from anything outside the per-trial try,
                // end up here as DRIVER_NOT_UNINSTALLED.
                LogHelper.Error("UnInstallDriverService() : failed with Error: " + ex.Message);
                LogHelper.Debug(string.Format("UnInstallDriverService() : failed with Error: {0}", ex.ToString()));
                return LibUnInitStatus.DRIVER_NOT_UNINSTALLED;
            }

            // Reached only when every trial threw.
            return LibUnInitStatus.ERROR;
        }
    }
}
