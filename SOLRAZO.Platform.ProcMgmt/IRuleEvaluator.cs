/*
 * Contract that evaluates one WhitelistRule against one AppCtrlEvalInfo, giving a RuleResult.
 */
namespace SOLRAZO.Platform.ProcMgmt
{
    interface IRuleEvaluator
    {
        RuleResult EvaluateResult(WhitelistRule whiteListRule, AppCtrlEvalInfo appCtrlEvalInfo);
    }
}
