using System.Collections.Concurrent;

namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// Define the library manager class to manager the library's generic libraries.
    /// </summary>
    internal class LibData
    {
        /// <summary>
        /// Gets or sets whether the library is initialized or not.
        /// </summary>
        public static bool IsLibraryInitialized { get; set; } = false;

        /// <summary>
        /// Gets or sets service libray object
        /// </summary>
        public static ServiceData ServiceDataObj { get; set; } = null;

        /// <summary>
        /// Gets or sets whether the log event should be stopped or not.
        /// </summary>
        public static bool IsStopLogEvent { get; set; } = false;

        /// <summary>
        /// Gets or sets whether the process monitor log event should be stopped or not.
        /// </summary>
        public static bool IsStopProcMonitorLogEvent { get; set; } = false;

        /// <summary>
        /// Gets or sets whether the app ctrl eval event should be stopped or not.
        /// </summary>
        public static bool IsStopAppCtrlEvalEvent { get; set; } = false;

        /// <summary>
        /// Gets or sets whether the process launch control feature is enabled or not.
        /// </summary>
        public static bool IsProcessLaunchControlEnabled { get; set; } = false;

        /// <summary>
        /// Gets or sets the list of white list rules per WTS.
        /// </summary>
        public static ConcurrentDictionary<int, AppWhitelistRule> AppWhitelistRules = new ConcurrentDictionary<int, AppWhitelistRule>();

        /// <summary>
        /// Gets or sets whether the log colleciton feature is enabled or not.
        /// </summary>
        public static bool IsLogCollectionEnabled { get; set; } = false;

        /// <summary>
        /// Gets or sets the BlockingCollection object that holds the log info.
        /// </summary>
        public static BlockingCollection<AppCtrlLogInfo> AppCtrlLogInfoBlock { get; set; } = null;

        /// <summary>
        /// Gets or sets the BlockingCollection object that holds the process monitor log info.
        /// </summary>
        public static BlockingCollection<ProcMonitorLogInfo> ProcMonitorLogInfoBlock { get; set; } = null;
    }
}
