namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// Defines the <see cref="ProcMgmtFactory" />.
    /// </summary>
    public class ProcMgmtFactory
    {
        /// <summary>Defines the ProcMgmtInstance.</summary>
        private static IProcessMgmt ProcMgmtInstance;

        /// <summary>
        /// Gets the LibInstance.
        /// </summary>
        public static IProcessMgmt LibInstance
        {
            get
            {
                if (ProcMgmtInstance == null)
                {
                    // Created on first access; every later read returns this same ProcMgmt, so its
                    // state is shared by all callers.
                    ProcMgmtInstance = new ProcMgmt();
                }
                return ProcMgmtInstance;
            }
        }
    }
}
