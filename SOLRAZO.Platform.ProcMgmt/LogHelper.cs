/*
 * Thin wrappers that forward a message at one of five levels to the shared Logger.Instance, each
 * prefixed with LogAppendInfo so this module's lines can be told apart.
 */
using System.Runtime.Serialization.Json;

using SOLRAZO.Platform.Win32Helper;
using SOLRAZO.Platform.Logging;

namespace SOLRAZO.Platform.ProcMgmt
{
    class LogHelper
    {
        /// <summary>
        /// Read on every call, so assigning it changes the prefix of all later messages from this
        /// module.
        /// </summary>
        internal static object LogAppendInfo = "[NugProcMgmt] ";

        public static void Debug(string message)
        {
            Logger.Instance.Debug(string.Format("{0}{1}", LogAppendInfo, message));
        }

        public static void Error(string message)
        {
            Logger.Instance.Error(string.Format("{0}{1}", LogAppendInfo, message));
        }

        public static void Fatal(string message)
        {
            Logger.Instance.Fatal(string.Format("{0}{1}", LogAppendInfo, message));
        }

        public static void Info(string message)
        {
            Logger.Instance.Info(string.Format("{0}{1}", LogAppendInfo, message));
        }

        public static void Warn(string message)
        {
            Logger.Instance.Warn(string.Format("{0}{1}", LogAppendInfo, message));
        }
    }
}
