/*
 * Keeps configured critical applications running in the client's session. IsAllProcessRunning
 * resolves the session, expands the config into MonitoringApps and tracks each matching running
 * process by PID in MonitoredProcessInfo; it must run before start events can match, since
 * UpdateMonitoringDictionary searches MonitoringApps. ProcessProcMonitorLogs then consumes start
 * and stop events, adding started matches and removing stopped PIDs. When the last tracked
 * instance of an app ends, a notification is queued and a named event pulsed five seconds later.
 * Stop events arriving mid-scan are parked in IntermediateClosedProcess and replayed afterwards.
 */
using SOLRAZO.Platform.Logging;
using SOLRAZO.Platform.ProcMgmt;
using SOLRAZO.Platform.Win32Helper;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace EvteNo
{
    public class ProcessMonitoringHelper
    {
        public static BlockingCollection<ProcMonitorLogInfo> ProcMonitorLogs { get; set; } = new BlockingCollection<ProcMonitorLogInfo>();

        /// <summary>
        /// Several PIDs may map to equal entries, one per running instance of the same configured
        /// app.
        /// </summary>
        public static ConcurrentDictionary<int, MonitoringApplication> MonitoredProcessInfo { get; set; } = new ConcurrentDictionary<int, MonitoringApplication>();

        public static List<MonitoringApplication> MonitoringApps { get; set; } = new List<MonitoringApplication>();

        /// <summary>
        /// A stop event for this PID shuts the whole process down in ProcessProcMonitorLogs.
        /// </summary>
        public static int? HySecurePID { get; set; } = null;

        public static int? HySecureClientSessionID { get; set; } = null;

        public static bool EnableProcMonitorHandling { get; set; } = false;

        /// <summary>
        /// While true, stop events are buffered, so a close seen mid-scan is applied after the
        /// scan's own TryAdd calls, not before them.
        /// </summary>
        public static bool IsProcessScanningInProgress { get; set; } = false;

        /// <summary>
        /// Guarded by locking the list itself, both when the event loop adds and when
        /// IsAllProcessRunning replays.
        /// </summary>
        public static List<ProcMonitorLogInfo> IntermediateClosedProcess { get; set; } = new List<ProcMonitorLogInfo>();

        public static void ProcessProcMonitorLogs()
        {
            // Take blocks on an empty queue and the condition is rechecked only after it returns.
            // Every state other than PROC_STARTED goes down the close path.
            while (EnableProcMonitorHandling || ProcMonitorLogs.Count > 0)
            {
                var info = ProcMonitorLogs.Take();

                if (info == null)
                {
                    continue;
                }

                if (info.State == PROCSTATE.PROC_STARTED)
                {
                    UpdateMonitoringDictionary(info.ProcessPath, info.Pid, info.SessionID);
                }
                else
                {
                    // The client's process ending is terminal: UnInitializeDriver is called, an
                    // empty string is written under PortNumberKey, and Environment.Exit(0) ends
                    // the process.
                    if (HySecurePID != null && info.Pid == HySecurePID)
                    {
                        Logger.Instance.Warn($"Closing the application whitelising as HySecure client is either crashed or forced closed, PID [{HySecurePID.Value}]");
                        ProcMgmtHelper.UnInitializeDriver();
                        RegistryHelper.UpdateValueHKLM(RegistryHelper.PortNumberKey, "");
                        Environment.Exit(0);
                    }
                    else
                    {
                        if(IsProcessScanningInProgress)
                        {
                            lock (IntermediateClosedProcess)
                            {
                                IntermediateClosedProcess.Add(info);
                            }
                        }
                        else
                        {
                            IsAllInstanceOfMonitoredProcessClosed(info);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries each entry with this path and a matching or any-context session, tracking the PID
        /// under the first whose checks pass; a failed TryAdd, such as for an already tracked PID,
        /// moves on to the next entry. Each candidate re-reads file info, hashing and running a
        /// signature check again.
        /// </summary>
        private static bool UpdateMonitoringDictionary(string processPath, int processId, int sessionID)
        {
            var infos = MonitoringApps.FindAll(x => x.Path.Equals(processPath, StringComparison.OrdinalIgnoreCase) && 
                                                   (x.SessionID == sessionID || x.SessionID == AppConstants.ContinuousMonitoringInAnyContext));

            foreach (var monitoringInfo in infos)
            {
                if (IsProcessInfoMatched(monitoringInfo, processPath))
                {
                    if (MonitoredProcessInfo.TryAdd(processId, monitoringInfo))
                    {
                        return true;
                    }
                    else
                    {
                        Logger.Instance.Error($"Error occured while adding the matched process info in monitoring list for process [{JsonConvert.SerializeObject(monitoringInfo)}]");
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Every criterion is optional: a null or empty Md5Sum or Version list, or a blank SignBy,
        /// accepts anything. Comparisons ignore case, so a lowercase configured hash matches
        /// GetChecksum's uppercase hex; a null hash or version fails any non-empty list.
        /// </summary>
        private static bool IsProcessInfoMatched(MonitoringApplication monitoringInfo, string processPath)
        {
            if (monitoringInfo == null)
            {
                Logger.Instance.Error($"Monitoring information is null based on the path [{processPath}]");
                return false;
            }

            var fileInfo = GenericHelper.GetFileInfo(processPath);
            if (fileInfo == null)
            {
                Logger.Instance.Error($"File info extracted is null based on the path [{processPath}]");
                return false;
            }

            Logger.Instance.Debug($"File info extracted as [{JsonConvert.SerializeObject(fileInfo)}]");

            if (monitoringInfo.Md5Sum != null && monitoringInfo.Md5Sum.Count > 0 && !monitoringInfo.Md5Sum.Any(x => x.Equals(fileInfo.Md5Sum, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            if (monitoringInfo.Version != null && monitoringInfo.Version.Count > 0 && !monitoringInfo.Version.Any(x => x.Equals(fileInfo.Version, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(monitoringInfo.SignBy))
            {
                if (fileInfo.SignedByInfos == null ||
                    fileInfo.SignedByInfos.Count <= 0 ||
                    !fileInfo.SignedByInfos.Any(x => x.Equals(monitoringInfo.SignBy, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool IsAllProcessRunning(AppMonitoringConfigData appMonitoringInfo)
        {
            try
            {
                // Set before anything else so stop events arriving during the scan are buffered;
                // the finally block clears it on every exit, early returns included.
                IsProcessScanningInProgress = true;
                UpdateHySecureSessionID();

                if(HySecureClientSessionID == null)
                {
                    Logger.Instance.Error($"Failed to identify the session in which HySecure client is running.");
                    return false;
                }

                // Runs only after the session is known, because contexts 1 and 2 read
                // HySecureClientSessionID.Value; an unsupported context throws here and the catch
                // notifies with no app.
                UpdateMonitoringApplicationData(appMonitoringInfo);

                var procs = ProcMgmtFactory.LibInstance.GetSystemAndUserProcesses(HySecureClientSessionID.Value);

                foreach (var monitoringInfo in MonitoringApps)
                {
                    if (monitoringInfo == null)
                    {
                        continue;
                    }

                    // An entry is satisfied only if some listed process at its path, in its
                    // session or under the any-context marker, passes IsProcessInfoMatched and is
                    // newly added; the first unsatisfied entry notifies and returns false, leaving
                    // later entries unchecked.
                    var procInfos = procs.FindAll(x => (x.ProcessPath.Equals(monitoringInfo.Path, StringComparison.OrdinalIgnoreCase) && (x.SessionID == monitoringInfo.SessionID || monitoringInfo.SessionID == AppConstants.ContinuousMonitoringInAnyContext)));

                    if (procInfos == null || procInfos.Count <= 0)
                    {
                        Logger.Instance.Error($"No process is running based on the monitoring data [{JsonConvert.SerializeObject(monitoringInfo)}]");
                        NotifyForCriticalProcessCloseState(monitoringInfo);
                        return false;
                    }

                    var processMonitored = false;
                    foreach(var procInfo in procInfos)
                    {
                        if (IsProcessInfoMatched(monitoringInfo, procInfo.ProcessPath))
                        {
                            if (MonitoredProcessInfo.TryAdd(procInfo.Pid, monitoringInfo))
                            {
                                processMonitored = true;
                            }
                            else
                            {
                                Logger.Instance.Error($"Error occured while adding the matched process info in monitoring list for process [{JsonConvert.SerializeObject(procInfo)}]");
                            }
                        }
                    }

                    if(!processMonitored)
                    {
                        Logger.Instance.Error($"No process is running based on the monitoring info [{JsonConvert.SerializeObject(monitoringInfo)}]");
                        NotifyForCriticalProcessCloseState(monitoringInfo);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error occured while checking the all required process running error [{e.Message}]");
                Logger.Instance.Debug($"Error occured while checking the all required process running error [{e.Message}]");
                NotifyForCriticalProcessCloseState(null);
                return false;
            }
            finally
            {
                IsProcessScanningInProgress = false;
            }

            // Replays stop events buffered during the scan against the filled dictionary; any that
            // ends an app's last instance makes the result false.
            lock (IntermediateClosedProcess)
            {
                foreach (var closedProcInfo in IntermediateClosedProcess)
                {
                    if(IsAllInstanceOfMonitoredProcessClosed(closedProcInfo))
                    {
                        return false;
                    }
                }

                IntermediateClosedProcess.Clear();
            }

            return true;
        }

        /// <summary>
        /// True when the PID was tracked and, once removed, no remaining PID maps to an equal
        /// entry. With PIDs 100 and 200 tracked for one app, closing 100 returns false; closing 200
        /// then notifies and returns true. Untracked PIDs return false; a failed TryRemove is
        /// logged and counted as closed.
        /// </summary>
        private static bool IsAllInstanceOfMonitoredProcessClosed(ProcMonitorLogInfo log)
        {
            if (MonitoredProcessInfo.TryGetValue(log.Pid, out MonitoringApplication info))
            {
                if (MonitoredProcessInfo.TryRemove(log.Pid, out info))
                {
                    if (info != null && !MonitoredProcessInfo.Values.Contains(info))
                    {
                        Logger.Instance.Warn($"No instance of monitored process [{JsonConvert.SerializeObject(info)}] is running");
                        NotifyForCriticalProcessCloseState(info);
                        return true;
                    }
                }
                else
                {
                    Logger.Instance.Error($"Error occured while removing the closed process info pid [{log.Pid}] Data [{JsonConvert.SerializeObject(info)}]");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Queues a message naming the app path, or a generic error text when app is null, then
        /// blocks the calling thread for 5000 ms, giving the notification loop time to show it
        /// before the event is pulsed.
        /// </summary>
        private static void NotifyForCriticalProcessCloseState(MonitoringApplication app)
        {
            var notificationTitle = $"Critical Application Not Running ";

            if (app == null)
            {
                NotificationHelper.NotificationInfos.Add(new NotificationInfo()
                {
                    Title = notificationTitle,
                    Message = $"An error occured while evaluating the state of critical processes.\r\n\r\nYour session will be logged out in few seconds as critical application is not running." });
            }
            else
            {
                NotificationHelper.NotificationInfos.Add(new NotificationInfo()
                {
                    Title = notificationTitle,
                    Message = $"{app.Path}\r\n\r\nYour session will be logged out in few seconds as critical application is not running."
                });
            }

            Thread.Sleep(5000);
            NotifyHySecureForCriticalProcessClosed();
        }

        /// <summary>
        /// Calls Pulse on a NamedEvent with a fixed name; a failure is only logged, so the caller
        /// carries on as if it had been sent.
        /// </summary>
        private static void NotifyHySecureForCriticalProcessClosed()
        {
            try
            {
                var criticalProcessClosedEvent = new NamedEvent("HySecCriticalProcessClosed", true);
                criticalProcessClosedEvent.Pulse();
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error occured while notifying the HySecure client for critical process closed [{e.Message}]");
                Logger.Instance.Debug($"Error occured while notifying the HySecure client for critical process closed [{e}]");
            }
        }

        /// <summary>
        /// Appends one entry per App: context 0 maps to session 0, 1 to the client's session, 2 to
        /// both as two entries sharing the App's lists, and 3 to the any-context marker. Context 2
        /// with client session 3 adds entries for sessions 0 and 3. Null apps are skipped.
        /// </summary>
        private static void UpdateMonitoringApplicationData(AppMonitoringConfigData appMonitoringInfo)
        {
            Logger.Instance.Info($"Application continous monitoring passed data, version [{appMonitoringInfo.version}], last updated [{appMonitoringInfo.last_update_date}].");

            foreach(var app in appMonitoringInfo.apps)
            {
                if(app == null)
                {
                    continue;
                }

                MonitoringApplication monitoringInfo = new MonitoringApplication()
                {
                    Md5Sum = app.md5,
                    Path = app.path,
                    SignBy = app.signby,
                    Version = app.version
                };

                if (app.context == 0)
                {
                    monitoringInfo.SessionID = 0;
                }
                else if (app.context == 1)
                {
                    monitoringInfo.SessionID = HySecureClientSessionID.Value;
                }
                else if (app.context == 2)
                {
                    monitoringInfo.SessionID = HySecureClientSessionID.Value;

                    MonitoringApplication monitoringInfoForZeroCont = new MonitoringApplication()
                    {
                        Md5Sum = app.md5,
                        Path = app.path,
                        SignBy = app.signby,
                        Version = app.version,
                        SessionID = 0
                    };
                    MonitoringApps.Add(monitoringInfoForZeroCont);
                }
                else if (app.context == 3)
                {
                    monitoringInfo.SessionID = AppConstants.ContinuousMonitoringInAnyContext;
                }
                else
                {
                    throw new Exception($"Context value is not supported value [{JsonConvert.SerializeObject(app)}]");
                }

                MonitoringApps.Add(monitoringInfo);
            }
        }

        /// <summary>
        /// Resolves the client's session once and caches it, first from HySecurePID, then from the
        /// first process with a fixed name; if both fail it stays null and the next call retries.
        /// </summary>
        public static void UpdateHySecureSessionID()
        {
            if(HySecureClientSessionID != null)
            {
                return;
            }

            if(HySecurePID != null)
            {
                var sessionId = GenericHelper.GetProcessSessionID(HySecurePID.Value);
                if(sessionId != null)
                {
                    HySecureClientSessionID = sessionId;
                    return;
                }
            }

            HySecureClientSessionID = GenericHelper.GetProcessSessionIDByName("vFVPNClientExe");
        }
    }
}
