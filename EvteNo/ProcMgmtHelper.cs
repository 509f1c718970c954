using EvteNo.Models;
using SOLRAZO.Platform.Logging;
using SOLRAZO.Platform.ProcMgmt;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace EvteNo
{
    public static class ProcMgmtHelper
    {
        /// <summary>
        /// The library must be initialized before app-control starts, and the log consumer is
        /// started before the queue is handed to the library, so entries are handled as soon as
        /// collection begins.
        /// </summary>
        public static bool InitializeDriver()
        {
            try
            {
                var serviceData = new ServiceData()
                {
                    Name = AppConstants.DriverServiceName,
                    DisplayName = AppConstants.DriverServiceDisplayName,
                    BinaryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppConstants.DriverFileName)
                };

                var initStatus = ProcMgmtFactory.LibInstance.InitializeLibrary(serviceData);
                if (initStatus != LibInitStatus.SUCCESS)
                {
                    Logger.Instance.Error($"Error occured while initializing the process management library [{initStatus}]");
                    return false;
                }

                if (!ProcMgmtFactory.LibInstance.StartAppControlMgmt())
                {
                    Logger.Instance.Error("Error occured while starting the application control management");
                    return false;
                }

                // The flag keeps a repeated call from starting a second consumer thread.
                if (!LogCollectionHelper.EnableLogsHandling)
                {
                    LogCollectionHelper.EnableLogsHandling = true;
                    StartBackgroundThread(LogCollectionHelper.ProcessAppCtrlLogs);
                }

                if (!ProcMgmtFactory.LibInstance.StartAppCtrlLogCollection(LogCollectionHelper.AppCtrlLogs))
                {
                    Logger.Instance.Error("Error occured while starting the application control log collection");
                    return false;
                }

                Logger.Instance.Info("Application whitelisting is initialized");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Error occured while initializing the driver [{ex.Message}]");
                Logger.Instance.Debug($"Error occured while initializing the driver [{ex}]");
            }
            return false;
        }

        /// <summary>
        /// Stops management first, then gives each consumer a null entry so its blocked Take
        /// returns and it sees its cleared flag; entries already queued are still drained before
        /// the thread ends.
        /// </summary>
        public static bool UnInitializeDriver()
        {
            try
            {
                ProcMgmtFactory.LibInstance.StopAppControlMgmt();

                if (LogCollectionHelper.EnableLogsHandling)
                {
                    LogCollectionHelper.EnableLogsHandling = false;
                    LogCollectionHelper.AppCtrlLogs.Add(null);
                }

                if (ProcessMonitoringHelper.EnableProcMonitorHandling)
                {
                    ProcessMonitoringHelper.EnableProcMonitorHandling = false;
                    ProcessMonitoringHelper.ProcMonitorLogs.Add(null);
                }

                var unInitStatus = ProcMgmtFactory.LibInstance.UnInitializeLibrary();
                if (unInitStatus == LibUnInitStatus.SUCCESS)
                {
                    Logger.Instance.Info("Application whitelisting is un-initialized");
                    return true;
                }
                Logger.Instance.Error($"Error occured while un-initializing the process management library [{unInitStatus}]");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Error occured while un-initializing the driver [{ex.Message}]");
                Logger.Instance.Debug($"Error occured while un-initializing the driver [{ex}]");
            }
            return false;
        }

        /// <summary>
        /// Message is the GatewayWhiteListRule JSON; a missing appwl or rules list is rejected
        /// before any state changes.
        /// </summary>
        public static bool StartProcessMgmt(string message)
        {
            try
            {
                var gatewayRule = JsonConvert.DeserializeObject<GatewayWhiteListRule>(message);
                if (gatewayRule?.appwl?.rules == null)
                {
                    Logger.Instance.Error($"Whitelist rule data is not valid [{message}]");
                    return false;
                }

                // A consumer is started or woken only when the flag actually changes, so repeated
                // rule pushes do not start more threads.
                if (gatewayRule.appwl.notify != AppCtrlNotificationHelper.EnableNotification)
                {
                    AppCtrlNotificationHelper.EnableNotification = gatewayRule.appwl.notify;
                    if (gatewayRule.appwl.notify)
                    {
                        StartBackgroundThread(AppCtrlNotificationHelper.ProcessNotificationLogs);
                    }
                    else
                    {
                        // The null wakes the blocked consumer so it sees the cleared flag and
                        // exits once the queue is empty.
                        AppCtrlNotificationHelper.NotificationLogs.Add(null);
                    }
                }

                if (gatewayRule.appwl.sendLogs != AppCtrlArsLogsHelper.EnableLogging)
                {
                    AppCtrlArsLogsHelper.EnableLogging = gatewayRule.appwl.sendLogs;
                    if (gatewayRule.appwl.sendLogs)
                    {
                        StartBackgroundThread(AppCtrlArsLogsHelper.ProcessArsLogs);
                    }
                    else
                    {
                        AppCtrlArsLogsHelper.ArsLogs.Add(null);
                    }
                }

                // Each process of a rule becomes its own WhitelistRule. A rule with a null
                // processes list throws, failing the whole push after the notify and log flags are
                // already set.
                var rules = new List<WhitelistRule>();
                foreach (var rule in gatewayRule.appwl.rules)
                {
                    foreach (var process in rule.processes)
                    {
                        rules.Add(new WhitelistRule()
                        {
                            Path = process.path,
                            Action = string.Equals(rule.action, "allow", StringComparison.OrdinalIgnoreCase) ? ACTION.ALLOW_EXECUTION : ACTION.BLOCK_EXECUTION,
                            Type = IsBitSet(rule.matchingCriteria, AppConstants.FullPathBitWiseValue) ? PathType.EXECUTABLE : PathType.FOLDER,
                            EvaluatePath = IsBitSet(rule.matchingCriteria, AppConstants.FullPathBitWiseValue),
                            EvaluateChecksum = IsBitSet(rule.matchingCriteria, AppConstants.ChecksumBitWiseValue),
                            EvaluateVersion = IsBitSet(rule.matchingCriteria, AppConstants.VersionBitWiseValue),
                            EvaluateSignature = IsBitSet(rule.matchingCriteria, AppConstants.SignatureBitWiseValue),
                            EvaluateChildProcess = IsBitSet(rule.matchingCriteria, AppConstants.ChildProcessBitWiseValue)
                        });
                    }
                }

                // Rules apply to the HySecure client's session, or to all user sessions while it is unknown
                ProcessMonitoringHelper.UpdateHySecureSessionID();
                int sessionID = ProcessMonitoringHelper.HySecureClientSessionID ?? -1;

                Logger.Instance.Info($"Applying [{rules.Count}] whitelist rules for the session [{sessionID}]");
                return ProcMgmtFactory.LibInstance.AddAppCtrlRule(sessionID, rules);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Error occured while applying the whitelist rules [{ex.Message}]");
                Logger.Instance.Debug($"Error occured while applying the whitelist rules [{ex}]");
            }
            return false;
        }

        /// <summary>
        /// Only the exact strings "0" and "1" are accepted, so " 1" or "true" is rejected and
        /// int.Parse cannot throw.
        /// </summary>
        public static bool UpdateNotificationShowState(string message)
        {
            if (message == "0" || message == "1")
            {
                AppConfiguration.ShowNotifications = int.Parse(message);
                Logger.Instance.Info($"Show notification state is updated to [{message}]");
                return true;
            }

            Logger.Instance.Error($"Show notification state is not valid [{message}]");
            return false;
        }

        public static bool ProcessAppMonitoring(string message)
        {
            try
            {
                var appMonitoringInfo = JsonConvert.DeserializeObject<AppMonitoringConfigData>(message);
                if (appMonitoringInfo?.apps == null)
                {
                    Logger.Instance.Error($"Application monitoring data is not valid [{message}]");
                    return false;
                }

                // Collection starts before the scan, so processes that exit while it runs are
                // still reported.
                if (!StartProcMonitorLogCollection())
                {
                    return false;
                }

                return ProcessMonitoringHelper.IsAllProcessRunning(appMonitoringInfo);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Error occured while processing the application monitoring data [{ex.Message}]");
                Logger.Instance.Debug($"Error occured while processing the application monitoring data [{ex}]");
            }
            return false;
        }

        /// <summary>
        /// Message is the decimal PID; once it is stored, exit of that process shuts this program
        /// down in ProcessMonitoringHelper.
        /// </summary>
        public static bool MonitorHySecureClientState(string message)
        {
            if (!int.TryParse(message, out int hySecurePID))
            {
                Logger.Instance.Error($"HySecure client process ID is not valid [{message}]");
                return false;
            }

            ProcessMonitoringHelper.HySecurePID = hySecurePID;
            Logger.Instance.Info($"Monitoring the HySecure client process [{hySecurePID}]");
            return StartProcMonitorLogCollection();
        }

        /// <summary>
        /// Once handling is on, later calls neither restart collection nor start another consumer.
        /// The flag is set only after the library accepts the queue, so a failed start can be
        /// retried.
        /// </summary>
        private static bool StartProcMonitorLogCollection()
        {
            if (ProcessMonitoringHelper.EnableProcMonitorHandling)
            {
                return true;
            }

            if (!ProcMgmtFactory.LibInstance.StartProcMonitorLogCollection(ProcessMonitoringHelper.ProcMonitorLogs))
            {
                Logger.Instance.Error("Error occured while starting the process monitor log collection");
                return false;
            }

            ProcessMonitoringHelper.EnableProcMonitorHandling = true;
            StartBackgroundThread(ProcessMonitoringHelper.ProcessProcMonitorLogs);
            return true;
        }

        /// <summary>
        /// True only when every bit of the mask is set: 5 with mask 4 is true, 5 with mask 6 is
        /// false, and mask 0 is always true.
        /// </summary>
        private static bool IsBitSet(int value, int bitWiseValue)
        {
            return (value & bitWiseValue) == bitWiseValue;
        }

        private static void StartBackgroundThread(ThreadStart start)
        {
            // Background threads do not keep the process alive, so the consumer loops never hold
            // up exit.
            new Thread(start) { IsBackground = true }.Start();
        }
    }
}
