/*
 * Action and reason code produced by one process evaluation.
 */
namespace SOLRAZO.Platform.ProcMgmt
{
    internal class RuleResult
    {
        public ACTION Action { get; set; }

        public REASONCODE ReasonCode { get; set; }
    }
}
