namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// One process state event, queued on LibData.ProcMonitorLogInfoBlock.
    /// </summary>
    public class ProcMonitorLogInfo
    {
        /// <summary>
        /// Held as a string, so no date format is enforced here.
        /// </summary>
        public string Datetime { get; set; }

        /// <summary>
        /// Gets or sets the Pid.
        /// </summary>
        public int Pid { get; set; }

        /// <summary>
        /// Gets or sets the process path.
        /// </summary>
        public string ProcessPath { get; set; }

        /// <summary>
        /// Gets or sets the state of the process.
        /// </summary>
        public PROCSTATE State { get; set; }

        /// <summary>
        /// Gets or sets the session id.
        /// </summary>
        public int SessionID { get; set; }
    }
}
