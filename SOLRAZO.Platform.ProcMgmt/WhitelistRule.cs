/*
 * Rule definitions supplied per session by callers. Type and Action decide the reason code in
 * AppPathEvaluator, and the ACTION Description texts are what GetDescription returns.
 */
using System;

namespace SOLRAZO.Platform.ProcMgmt
{
    [Serializable]
    public enum ACTION
    {
        [System.ComponentModel.Description("Allow application")]
        ALLOW_EXECUTION,

        [System.ComponentModel.Description("Block application")]
        BLOCK_EXECUTION,

        /// <summary>
        /// In CloseRunningProcess, REPORTED_MODE is treated the same as BLOCK_EXECUTION.
        /// </summary>
        [System.ComponentModel.Description("Report application")]
        REPORTED_MODE
    }

    public partial class WhitelistRule
    {
        public PathType Type { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Version { get; set; }
        public string Checksum { get; set; }
        public bool EvaluatePath { get; set; }
        public bool EvaluateChecksum { get; set; }
        public bool EvaluateVersion { get; set; }
        public bool EvaluateSignature { get; set; }
        public bool EvaluateChildProcess { get; set; }
        public ACTION Action { get; set; }
        public ACTION ChildAction { get; set; }
    }
}
