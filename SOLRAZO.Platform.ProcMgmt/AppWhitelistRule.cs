/*
 * Rule set stored per session ID; pause and resume toggle EvaluateRule.
 */
using System.Collections.Generic;

namespace SOLRAZO.Platform.ProcMgmt
{
    internal class AppWhitelistRule
    {
        public List<WhitelistRule> Rules { get; set; }

        public int WtsID { get; set; }

        public bool EvaluateRule { get; set; }
    }
}
