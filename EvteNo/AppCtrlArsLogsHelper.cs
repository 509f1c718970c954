using SOLRAZO.Platform.Logging;
using SOLRAZO.Platform.ProcMgmt;
using Newtonsoft.Json;
using System.Collections.Concurrent;

namespace EvteNo
{
    public class AppCtrlArsLogsHelper
    {
        public static BlockingCollection<AppCtrlLogInfo> ArsLogs { get; set; } = new BlockingCollection<AppCtrlLogInfo>();

        public static bool EnableLogging { get; set; } = false;

        /// <summary>
        /// Drains the queue until EnableLogging is cleared and it is empty; a null entry only wakes
        /// the blocked Take so the flag is rechecked.
        /// </summary>
        public static void ProcessArsLogs()
        {
            while (EnableLogging || ArsLogs.Count > 0)
            {
                var appCtrlLogInfo = ArsLogs.Take();
                if (appCtrlLogInfo != null)
                {
                    Logger.Instance.Info($"[ARS] {JsonConvert.SerializeObject(appCtrlLogInfo)}");
                }
            }
        }
    }
}
