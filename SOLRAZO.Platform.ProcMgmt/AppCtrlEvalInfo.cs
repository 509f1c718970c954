namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// Defines the <see cref="AppCtrlEvalInfo" />.
    /// </summary>
    internal class AppCtrlEvalInfo
    {
        /// <summary>
        /// Gets or sets the value of the <see cref="Pid"/>.
        /// </summary>
        public int Pid { get; set; }

        /// <summary>
        /// Gets or sets the value of the <see cref="Guid"/>.
        /// </summary>
        public string Guid { get; set; }

        /// <summary>
        /// Gets or sets the value of the <see cref="ProcessPath"/>.
        /// </summary>
        public string ProcessPath { get; set; }

        /// <summary>
        /// Gets or sets the value of the <see cref="WtsId"/>.
        /// </summary>
        public int WtsId { get; set; }

        /// <summary>
        /// Gets or sets the value of the <see cref="ParentPID"/>.
        /// </summary>
        public int ParentPID { get; set; }
    }
}
