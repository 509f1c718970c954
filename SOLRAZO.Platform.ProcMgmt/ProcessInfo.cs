namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// Pairs a process ID and path with its WTS session ID.
    /// </summary>
    internal class ProcessInfo
    {
        /// <summary>
        /// Gets or sets the WtsID.
        /// </summary>
        public int WtsID { get; set; }

        /// <summary>
        /// Gets or sets the ProcessPath.
        /// </summary>
        public string ProcessPath { get; set; }

        /// <summary>
        /// Gets or sets the PID.
        /// </summary>
        public int PID { get; set; }
    }
}
