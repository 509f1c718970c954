/*
 * Fixed driver service and file names, plus flags 1 through 32 that each set one distinct bit, so
 * they combine with bitwise OR.
 */
namespace EvteNo
{
    public class AppConstants
    {
        public static string DriverServiceName { get; } = "EvteNo";

        public static string DriverServiceDisplayName { get; } = "Welnetor Process Filter";

        public static string DriverFileName { get; } = "ProcFilter.sys";

        public static int FullPathBitWiseValue { get; } = 1;

        public static int ContextBitWiseValue { get; } = 2;

        public static int ChecksumBitWiseValue { get; } = 4;

        public static int VersionBitWiseValue { get; } = 8;

        public static int SignatureBitWiseValue { get; } = 16;

        public static int ChildProcessBitWiseValue { get; } = 32;

        /// <summary>
        /// Negative, so it is not one of the single-bit flags above.
        /// </summary>
        public static int ContinuousMonitoringInAnyContext { get; } = -3;
    }
}
