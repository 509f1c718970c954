using System;

namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// Defines the <see cref="Constants" />.
    /// </summary>
    internal class Constants
    {
        /// <summary>
        /// Gets the Hostname.
        /// </summary>
        private static string Hostname { get; set; }

        /// <summary>
        /// GetHostName returns the Environment.MachineName converted to lower.
        /// this also set the Hostname variable, so further call to get hostName returns the 
        /// variable.
        /// </summary>
        /// <returns>string Environment.MachineName converted to lower.</returns>
        public static string GetHostName
        {
            get
            {
                // Filled on first read and cached; an empty value is also refilled, so the getter
                // never returns null.
                if (string.IsNullOrEmpty(Hostname))
                {
                    // Lower-cased once so every log record's default Srchostname has the same
                    // casing.
                    Hostname = Environment.MachineName.ToLower();
                }
                return Hostname;
            }
        }

        /// <summary>
        /// Gets maximum number if app ctrl log number to be executed
        /// </summary>
        public static int TRIAL_NUMBER { get; } = 10;

        /// <summary>
        /// Gets sleep timer in millisec
        /// </summary>
        public static int TRIAL_SLEEP_TIME { get; } = 3000;

        /// <summary>
        /// Gets service trial sleep timer
        /// </summary>
        public static int SERVICE_TRIAL_SLEEP_TIME { get; } = 10000;

        /// <summary>
        /// Invalid handle value constant
        /// </summary>
        public static int INVALID_HANDLE_VALUE { get; } = -1;

        /// <summary>
        /// These three are zero; uINVALID_HANDLE_VALUE is not the unsigned form of
        /// INVALID_HANDLE_VALUE (-1), so the two cannot be swapped.
        /// </summary>
        public static uint uINVALID_HANDLE_VALUE { get; } = 0x0;
        public static uint uNULL { get; } = 0x0;
        /// <summary>
        /// Win32 calls report success as zero (ERROR_SUCCESS).
        /// </summary>
        public static uint uERROR_SUCCESS { get; } = 0x0;

        /// <summary>
        /// The uFILE_READ_DATA.
        /// </summary>
        public static uint uFILE_READ_DATA { get; } = 0x0001;

        /// <summary>
        /// The uFILE_SHARE_READ.
        /// </summary>
        public static uint uFILE_SHARE_READ { get; } = 0x00000001;

        /// <summary>
        /// The FILE_SHARE_WRITE.
        /// </summary>
        public static uint uFILE_SHARE_WRITE { get; } = 0x00000002;

        /// <summary>
        /// The OPEN_EXISTING.
        /// </summary>
        public static uint uOPEN_EXISTING { get; } = 3;

        /// <summary>
        /// The GENERIC_READ.
        /// </summary>
        public static uint uGENERIC_READ { get; } = 0x80000000;

        /// <summary>
        /// The GENERIC_WRITE.
        /// </summary>
        public static uint uGENERIC_WRITE { get; } = 0x40000000;

        /// <summary>
        /// The uFile_SHARE_READ_WRITE.
        /// </summary>
        public static uint uFile_SHARE_READ_WRITE { get; } = uFILE_SHARE_READ | uFILE_SHARE_WRITE;

        /// <summary>
        /// The METHOD_BUFFERED.
        /// </summary>
        public static uint uMETHOD_BUFFERED { get; } = 0;

        /// <summary>
        /// In the Windows CTL_CODE layout the device type sits at bit 16: 0x22 &lt;&lt; 16 =
        /// 0x220000; with METHOD_BUFFERED (0), FILE_ANY_ACCESS (0) and function 0x800 (0x800
        /// &lt;&lt; 2 = 0x2000) the code is 0x222000.
        /// </summary>
        public static uint uFILE_DEVICE_UNKNOWN = 0x00000022;

        /// <summary>
        /// The METHOD_NEITHER.
        /// </summary>
        public static uint uMETHOD_NEITHER { get; } = 3;

        /// <summary>
        /// The FILE_ANY_ACCESS.
        /// </summary>
        public static uint uFILE_ANY_ACCESS { get; } = 0;

        /// <summary>
        /// The FILE_DEVICE_VIRTUAL_DISK.
        /// </summary>
        public static uint uFILE_DEVICE_VIRTUAL_DISK { get; } = 0x00000024;

        /// <summary>
        /// The DriverFileName.
        /// </summary>
        public static string DriverFileName { get; } = "\\\\.\\accappctrdriver";

        /// <summary>
        /// The max omaximum length for app guid
        /// </summary>
        public const int APP_GUID_SIZE = 129;

        /// <summary>
        /// The APP FILE path size
        /// </summary>
        public const int FILE_PATH_SIZE = 513;

        /// <summary>
        /// string constant for app control log info
        /// </summary>
        public const string AppCtrlLogInfoLog = "WELNETOR_APP_CTRL_LOG";

        /// <summary>
        /// string constant for app control eval info
        /// </summary>
        public const string AppCtrlEvalInfo = "WELNETOR_APP_CTRL_EVAL_INFO";

        /// <summary>
        /// string constant for process monitor log info
        /// </summary>
        public const string ProcMonitorLogInfoLog = "WELNETOR_PROC_MON_LOG";

        /// <summary>
        /// The max nuber of logs in a app ctrl log record
        /// </summary>
        public const int MAX_NUM_OF_LOGS_IN_APP_CTRL_LOG_RECORD = 5;

        /// <summary>
        /// The max app ctrl eval info record
        /// </summary>
        public const int MAX_NUM_OF_APP_CTRL_EVAL_INFO_RECORD = 5;

        /// <summary>
        /// The max number of process monitor log in a record
        /// </summary>
        public const int MAX_NUM_OF_PROCESS_MONITOR_LOG_RECORD = 10;

        /// <summary>
        /// The AppCtrlLogInfo structure version
        /// </summary>
        public const string APP_CTRL_LOG_INFO_STRUCTURE_VERSION = "1";

        /// <summary>
        /// The AppCtrlEvalInfo structure version
        /// </summary>
        public const string APP_CTRL_EVAL_INFO_STRUCTURE_VERSION = "1";

        /// <summary>
        /// The ProcMonitorLogInfo structure version
        /// </summary>
        public const string PROC_MONITOR_LOG_INFO_STRUCTURE_VERSION = "1";
    }
}
