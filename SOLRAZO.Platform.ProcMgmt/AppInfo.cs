namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// Defines the <see cref="AppInfo" />.
    /// </summary>
    internal class AppInfo
    {
        /// <summary>
        /// Gets or sets the AppPath.
        /// </summary>
        public string AppPath { get; set; }

        /// <summary>
        /// Gets or sets the Action.
        /// </summary>
        public ACTION Action { get; set; }
    }
}
