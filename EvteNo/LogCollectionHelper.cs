/*
 * Consumes a shared blocking queue of application-control log entries, copying each to the
 * notification and ARS queues when those consumers are enabled, and writing it to the logger as
 * JSON. Once handling is switched off and the queue is empty, it switches both consumers off and
 * queues a null into each.
 */
using SOLRAZO.Platform.Logging;
using SOLRAZO.Platform.ProcMgmt;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace EvteNo
{
    public class LogCollectionHelper
    {
        public static BlockingCollection<AppCtrlLogInfo> AppCtrlLogs { get; set; } = new BlockingCollection<AppCtrlLogInfo>();

        public static bool EnableLogsHandling { get; set; } = false;

        public static void ProcessAppCtrlLogs()
        {
            // Take blocks on an empty queue, so clearing EnableLogsHandling only ends the loop
            // after another item, null included, is added.
            while (EnableLogsHandling || AppCtrlLogs.Count > 0)
            {
                var appCtrlLogInfo = AppCtrlLogs.Take();
                // Null entries are skipped but still let the loop condition be checked again.
                if (appCtrlLogInfo != null)
                {
                    if (AppCtrlNotificationHelper.EnableNotification)
                    {
                        AppCtrlNotificationHelper.NotificationLogs.Add(appCtrlLogInfo);
                    }

                    if (AppCtrlArsLogsHelper.EnableLogging)
                    {
                        AppCtrlArsLogsHelper.ArsLogs.Add(appCtrlLogInfo);
                    }

                    // Reported-mode entries go to Info; every other action is logged at Warn
                    // level.
                    if (appCtrlLogInfo.Action == ACTION.REPORTED_MODE)
                    {
                        Logger.Instance.Info(JsonConvert.SerializeObject(appCtrlLogInfo));
                    }
                    else
                    {
                        Logger.Instance.Warn(JsonConvert.SerializeObject(appCtrlLogInfo));
                    }
                }
            }

            if (AppCtrlArsLogsHelper.EnableLogging)
            {
                AppCtrlArsLogsHelper.EnableLogging = false;
                AppCtrlArsLogsHelper.ArsLogs.Add(null);
            }

            if (AppCtrlNotificationHelper.EnableNotification)
            {
                AppCtrlNotificationHelper.EnableNotification = false;
                AppCtrlNotificationHelper.NotificationLogs.Add(null);
            }
        }
    }
}
