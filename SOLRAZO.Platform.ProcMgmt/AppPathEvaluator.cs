/*
 * Turns a whitelist rule that already matched a process into a RuleResult. The action is copied
 * from the rule, and the reason code depends on the rule's type and action. Only
 * PathType.EXECUTABLE counts as an executable match; every other type counts as a folder match.
 * Any action other than ALLOW_EXECUTION gives a BLOCKED reason, so a folder rule in REPORTED_MODE
 * yields REPORTED_MODE with BLOCKED_WITH_FOLDER_MATCH.
 */
namespace SOLRAZO.Platform.ProcMgmt
{
    internal class AppPathEvaluator : IRuleEvaluator
    {
        RuleResult IRuleEvaluator.EvaluateResult(WhitelistRule whiteListRule, AppCtrlEvalInfo appCtrlEvalInfo)
        {
            RuleResult ruleResult = new RuleResult()
            {
                Action = whiteListRule.Action
            };

            if (whiteListRule.Type == PathType.EXECUTABLE)
            {
                if (whiteListRule.Action == ACTION.ALLOW_EXECUTION)
                {
                    ruleResult.ReasonCode = REASONCODE.ALLOWED_WITH_EXECUTABLE_MATCH;
                }
                else
                {
                    ruleResult.ReasonCode = REASONCODE.BLOCKED_WITH_EXECUTABLE_MATCH;
                }
            }
            else
            {
                if (whiteListRule.Action == ACTION.ALLOW_EXECUTION)
                {
                    ruleResult.ReasonCode = REASONCODE.ALLOWED_WITH_FOLDER_MATCH;
                }
                else
                {
                    ruleResult.ReasonCode = REASONCODE.BLOCKED_WITH_FOLDER_MATCH;
                }
            }

            return ruleResult;
        }
    }
}
