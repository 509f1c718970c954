/*
 * Decides whether a launched process may run and reports that decision. Evaluate looks up the
 * whitelist rule set for the process's session in LibData.AppWhitelistRules, and for a non-zero
 * session falls back to the entry keyed -1. GetWhitelistRule then picks the first path rule that
 * matches the process path, and AppPathEvaluator turns that rule into an action. The outcome is
 * handed to AddAppCtrlEvalResultHandler, keyed by the request Guid and Pid, on every path through
 * Evaluate, including the error paths.
 */
namespace SOLRAZO.Platform.ProcMgmt
{
    internal class AppCtrlEvalHelper
    {
        public static void Evaluate(AppCtrlEvalInfo appCtrlEvalInfo)
        {
            LogHelper.Debug(string.Format("AppCtrlInfo data GUID [{0}], PID [{1}], WTSID [{2}], Path [{3}] PPID [{4}]",
                            appCtrlEvalInfo.Guid, appCtrlEvalInfo.Pid, appCtrlEvalInfo.WtsId,
                            appCtrlEvalInfo.ProcessPath, appCtrlEvalInfo.ParentPID));

            //set the default result to block
            RuleResult ruleResult = new RuleResult();
            // Blocking with GENERIC_ERROR is only the starting value; every branch below assigns
            // its own action and reason code.
            ruleResult.Action = ACTION.BLOCK_EXECUTION;
            ruleResult.ReasonCode = REASONCODE.GENERIC_ERROR;

            //Get app whitelist rule
            bool ruleExist = false;
            AppWhitelistRule appWhitelistRule = null;
            // A session-specific entry wins over the -1 entry. Session 0 never falls back, so with
            // no key 0 entry it is allowed with NO_RULE_EXIST.
            if (LibData.AppWhitelistRules.TryGetValue(appCtrlEvalInfo.WtsId, out appWhitelistRule))
            {
                ruleExist = true;
            }
            else if (appCtrlEvalInfo.WtsId != 0)
            {
                /*
                 if no rule found for specific WTSID & WTSID is non-zero,
                 check if there is a any user rule applied for that processes
                 */
                if (LibData.AppWhitelistRules.TryGetValue(-1, out appWhitelistRule))
                {
                    ruleExist = true;
                }
            }

            //Evalute the process using the applicable list
            if (ruleExist)
            {
                // A key that is present but holds a null value counts as an existing rule, yet it
                // blocks with GENERIC_ERROR.
                if (appWhitelistRule == null)
                {
                    LogHelper.Error(string.Format("Error occured while fetching the app whitelist rule for the WTSID [{0}] PID [{1}]", appCtrlEvalInfo.WtsId, appCtrlEvalInfo.Pid));
                    ruleResult.Action = ACTION.BLOCK_EXECUTION;
                    ruleResult.ReasonCode = REASONCODE.GENERIC_ERROR;
                }
                else if (appWhitelistRule.EvaluateRule) //Evaluate rules
                {
                    //Get whitelist rule from evaluation type
                    var whitelistRule = GetWhitelistRule(appWhitelistRule, appCtrlEvalInfo);

                    // When no path rule matched, including when the Rules list is empty, the
                    // process is blocked rather than allowed.
                    if (whitelistRule == null)
                    {
                        ruleResult.Action = ACTION.BLOCK_EXECUTION;
                        ruleResult.ReasonCode = REASONCODE.NO_RULE_MATCHED;
                    }
                    else
                    {
                        IRuleEvaluator pathEvaluator = new AppPathEvaluator();
                        // The evaluator's result replaces the default object entirely, so its
                        // action and reason are the ones reported.
                        ruleResult = pathEvaluator.EvaluateResult(whitelistRule, appCtrlEvalInfo);
                    }

                }
                else
                {
                    //Bypass rules
                    ruleResult.Action = ACTION.ALLOW_EXECUTION;
                    // When EvaluateRule is false, every process in the session may run, and this
                    // is reported as APP_CONTROL_PAUSED.
                    ruleResult.ReasonCode = REASONCODE.APP_CONTROL_PAUSED;
                }
            }
            else
            {
                //Bypass rules
                ruleResult.Action = ACTION.ALLOW_EXECUTION;
                ruleResult.ReasonCode = REASONCODE.NO_RULE_EXIST;
            }            

            AddAppCtrlEvalResultHandler appCtrlResultHandler = new AddAppCtrlEvalResultHandler();
            
            // Only Guid, Pid, action and reason are passed on; the session and path are used only
            // for the decision and for logging.
            appCtrlResultHandler.AddAppCtrlEvalResult(appCtrlEvalInfo.Guid, appCtrlEvalInfo.Pid, ruleResult.Action, ruleResult.ReasonCode);
        }

        /// <summary>
        /// Walks Rules in list order and returns the first rule whose Path is "*" or matches
        /// ProcessPath under IsRuleMatched, so an earlier broad rule shadows later specific ones.
        /// Returns null when nothing matches.
        /// </summary>
        public static WhitelistRule GetWhitelistRule(AppWhitelistRule appWhitelistRule, AppCtrlEvalInfo appCtrlEvalInfo)
        {
            //Match rules, in order they are defined            
            foreach (WhitelistRule rule in appWhitelistRule.Rules)
            {
                if (rule.Path == "*" || AppPathRuleHelper.IsRuleMatched(rule.Path, appCtrlEvalInfo.ProcessPath))
                {
                    return rule;
                }
            }
            return null;
        }
    }
}
