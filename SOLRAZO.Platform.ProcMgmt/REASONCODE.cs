/*
 * Declares a one-field sequential struct carrying a process ID, and the REASONCODE enum. Each
 * explicit REASONCODE value from 0 to 18 has a Description saying whether the process is allowed
 * or blocked to run, and why.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SOLRAZO.Platform.ProcMgmt
{
    [Serializable()]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DriverHandlerInfo
    {
        /// <summary>
        /// Declared as int, whereas the marshalled record structs carry process IDs as ulong.
        /// </summary>
        public int pid;
    }

    [Serializable()]
    public enum REASONCODE
    {
        [Description("Allowed to execute, as application control feature is disabled")]
        APP_CONTROL_DISABLE = 0,
        [Description("Blocked to execute, as evaluation timeout for the process")]
        EVALUATION_TIMEOUT = 1,
        /// <summary>
        /// Folder and executable matches each have an allowed and a blocked code: 2 and 3 for
        /// folders, 4 and 5 for executables.
        /// </summary>
        [Description("Blocked to execute, as process matched with folder path")]
        BLOCKED_WITH_FOLDER_MATCH = 2,
        [Description("Allowed to execute, as process matched with folder path")]
        ALLOWED_WITH_FOLDER_MATCH = 3,
        [Description("Blocked to execute, as process matched with executable path")]
        BLOCKED_WITH_EXECUTABLE_MATCH = 4,
        [Description("Allowed to execute, as process matched with executable path")]
        ALLOWED_WITH_EXECUTABLE_MATCH = 5,
        [Description("Allowed to execute, as process found in critical process list")]
        CRITICAL_PROCESS = 6,
        [Description("Blocked to execute, UnKnown error occured in evaluation")]
        GENERIC_ERROR = 7,
        [Description("Allowed to execute, as application control feature is paused for session")]
        APP_CONTROL_PAUSED = 8,
        [Description("Blocked to execute, as process information is not extracted")]
        PROCESS_INFO_NOT_EXTRACTED = 9,
        [Description("Allowed to execute, as application control rule is not defined for session")]
        NO_RULE_EXIST = 10,
        [Description("Blocked to execute, as no rule matched with the process info")]
        NO_RULE_MATCHED = 11,
        [Description("Blocked to execute, as application control evaluation not registered.")]
        APP_CTRL_EVAL_NOT_REGISTERED = 12,
        [Description("Blocked to execute, as application control evaluation info not created for evaluation")]
        APP_CTRL_EVAL_INFO_NODE_ERROR = 13,
        [Description("Blocked to execute, as guid is not created for evaluation")]
        GUID_NOT_CREATED = 14,
        /// <summary>
        /// Codes 15 to 17 split failures to get the session ID by cause, while 18 covers a session
        /// ID that could not be identified.
        /// </summary>
        [Description("Blocked to execute, as session ID not extracted due to higher IRQL level")]
        WTS_NOT_EXTRACTED_HIGH_IRQL = 15,
        [Description("Blocked to execute, as session ID not extracted due to process token is NULL")]
        WTS_NOT_EXTRACTED_PTOKEN_NULL = 16,
        [Description("Blocked to execute, as session ID not extracted due to token extraction error")]
        WTS_NOT_EXTRACTED_TOKEN_ERROR = 17,
        [Description("Blocked to execute, as session ID of the process is not identified")]
        ID_BLOCK = 18
    }

}
