using System;

namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// Defines the <see cref="AppCtrlLogInfo" />.
    /// </summary>
    public class AppCtrlLogInfo
    {
        /// <summary>
        /// Gets or sets the Datetime.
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
        /// Gets or sets the action.
        /// </summary>
        public ACTION Action { get; set; }

        /// <summary>
        /// Gets or sets the reason code.
        /// </summary>
        public REASONCODE ReasonCode { get; set; }

        /// <summary>
        /// Gets the reason.
        /// </summary>
        public string Reason
        {
            get
            {
                // Computed from ReasonCode on every read, so it always matches it; a code with no
                // Description attribute yields its enum name instead.
                return ReasonCode.GetDescription();
            }
        }

        /// <summary>
        /// Gets or sets the WtsID.
        /// </summary>
        public int Wtsid { get; set; }

        /// <summary>
        /// Parent process ID of the logged process; stays zero when never set.
        /// </summary>
        public int ParentPID { get; set; }

        /// <summary>
        /// Gets sets the Username.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Gets sets the Domain.
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Gets sets the Srchostname.
        /// </summary>
        public string Srchostname { get; set; } = Constants.GetHostName;
    }
}
