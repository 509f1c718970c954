using SOLRAZO.Platform.ProcMgmt;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace EvteNo
{
    public class AppCtrlNotificationHelper
    {
        public static BlockingCollection<AppCtrlLogInfo> NotificationLogs { get; set; } = new BlockingCollection<AppCtrlLogInfo>();

        public static bool EnableNotification { get; set; } = false;

        /// <summary>
        /// Runs until EnableNotification is cleared and the queue is empty; a null entry is the
        /// wake-up sent when notifications are turned off.
        /// </summary>
        public static void ProcessNotificationLogs()
        {
            while (EnableNotification || NotificationLogs.Count > 0)
            {
                var appCtrlLogInfo = NotificationLogs.Take();
                if (appCtrlLogInfo == null)
                {
                    continue;
                }

                // Gather the logs that come within the wait time, to notify each application once
                var logs = new List<AppCtrlLogInfo>() { appCtrlLogInfo };
                // The window is fixed from the first entry: with a wait time of 5 it collects what
                // arrives within 5 seconds of that entry, not 5 seconds after each one.
                var waitUntil = DateTime.Now.AddSeconds(AppConfiguration.AppCtrlNotificationWaitTime);
                var waitTime = waitUntil - DateTime.Now;
                // A null wake-up entry ends the batch early and is dropped, not re-queued.
                while (waitTime > TimeSpan.Zero && NotificationLogs.TryTake(out appCtrlLogInfo, waitTime) && appCtrlLogInfo != null)
                {
                    logs.Add(appCtrlLogInfo);
                    waitTime = waitUntil - DateTime.Now;
                }

                // Batches are still taken when notifications are hidden, so the queue keeps
                // draining.
                if (AppConfiguration.ShowNotifications != 1)
                {
                    continue;
                }

                foreach (var blockedLog in logs.Where(x => x.Action == ACTION.BLOCK_EXECUTION).DistinctBy(x => x.ProcessPath))
                {
                    NotificationHelper.NotificationInfos.Add(new NotificationInfo()
                    {
                        Title = "Application Blocked",
                        Message = $"{blockedLog.ProcessPath}\r\n\r\n{blockedLog.Reason}"
                    });
                }
            }
        }
    }
}
