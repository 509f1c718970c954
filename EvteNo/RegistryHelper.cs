/*
 * Reads and writes string values under one application key in the 64-bit registry view of HKLM and
 * HKCU. ReadAndUpdateAppConfigHKLM copies two integer settings into AppConfiguration, falling back
 * to their current values; the Update methods create the key when absent, and the Get methods
 * return null when the key or value is missing. Each method opens and disposes its own keys and
 * logs failures instead of throwing.
 */
using SOLRAZO.Platform.Logging;
using Microsoft.Win32;
using System;

namespace EvteNo
{
    public class RegistryHelper
    {
        /// <summary>
        /// The same subkey path is used under both HKLM and HKCU.
        /// </summary>
        public static string AppRegistryLocation { get; } = "SOFTWARE\\Welnetor\\AppWhitelisting";

        public static string PortNumberKey { get; } = "port_number";

        public static string MessageDialogTime { get; } = "messagedialog_time";

        public static string AppCtrlNotificationWaitTime { get; } = "notification_wait_time";

        public static void ReadAndUpdateAppConfigHKLM()
        {
            // Registry64 is requested explicitly so a 32-bit process reads the same location as a
            // 64-bit one instead of a redirected view.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                var ni = baseKey.OpenSubKey(AppRegistryLocation);
                try
                {
                    //Check Registry Exist
                    if (ni == null)
                    {
                        Logger.Instance.Warn($"[Registry] Registy not exist in local machine [{AppRegistryLocation}]");
                        // Leaves AppConfiguration untouched; the finally block still runs, though
                        // ni is null here.
                        return;
                    }

                    // The current setting is passed as the fallback, so a missing or non-numeric
                    // value keeps it; for example, with no messagedialog_time value the time stays
                    // 20 unless it was changed earlier.
                    AppConfiguration.ShowNotificationMessageDialogTime = GetIntValue(ni, MessageDialogTime, AppConfiguration.ShowNotificationMessageDialogTime.ToString());
                    AppConfiguration.AppCtrlNotificationWaitTime = GetIntValue(ni, AppCtrlNotificationWaitTime, AppConfiguration.AppCtrlNotificationWaitTime.ToString());
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error($"[Registry] Error occured while reading the local machine registry [{ex.Message}]");
                    Logger.Instance.Debug($"[Registry] Error occured while reading the local machine registry [{ex.Message}]");
                }
                finally
                {
                    ni?.Dispose();
                }
            }
        }

        /// <summary>
        /// Any string starting with T or t counts as true, such as "True" or "t"; everything else,
        /// including "1", is false. A value stored as a non-string type makes the cast throw.
        /// </summary>
        private static bool GetBooleanValue(RegistryKey hyKey, string subKeyName, string defaultValue)
        {

            var value = (string)hyKey.GetValue(subKeyName);
            if (value == null)
            {
                Logger.Instance.Warn($"[Registry] Registry value [{subKeyName}] not exist, Initializing with default value [{defaultValue}]");
                value = defaultValue;
            }
            else
            {
                Logger.Instance.Info($"[Registry] Value of [{subKeyName}] String is : [{value}]");
            }

            if (value.StartsWith("T", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the parsed value, or the parsed fallback when the stored text is not an integer;
        /// for example "30" gives 30, while "abc" with fallback "20" gives 20.
        /// </summary>
        private static int GetIntValue(RegistryKey hyKey, string subKeyName, string defaultValue)
        {
            // A non-string value, such as a DWORD, makes this cast throw InvalidCastException,
            // which ReadAndUpdateAppConfigHKLM catches.
            var value = (string)hyKey.GetValue(subKeyName);
            if (value == null)
            {
                Logger.Instance.Warn($"[Registry] Registry value [{subKeyName}] not exist, Initializing with default value [{defaultValue}]");
                value = defaultValue;
            }
            else
            {
                Logger.Instance.Info($"[Registry] Value of [{subKeyName}] String is : [{value}]");
            }
            int num;
            if (int.TryParse(value, out num))
            {
                return num;
            }
            else
            {
                // Throws FormatException if the fallback itself is not an integer.
                return int.Parse(defaultValue);
            }
        }

        /// <summary>
        /// Writes the value as a string, opening the key writable or creating it first; failures,
        /// such as access denied, are logged and not rethrown.
        /// </summary>
        public static void UpdateValueHKCU(string keyValue, string value)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                var ni = baseKey.OpenSubKey(AppRegistryLocation, true);
                try
                {
                    //Check Registry Exist
                    if (ni == null)
                    {
                        ni = baseKey.CreateSubKey(AppRegistryLocation, true);
                    }

                    ni.SetValue(keyValue, value);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error($"[Registry] Error occured while updating the registry value in current user {keyValue} : {value} error {ex}");
                }
                finally
                {
                    ni?.Dispose();
                }
            }
        }

        /// <summary>
        /// Same as UpdateValueHKCU but under HKLM, which normally requires elevated rights to
        /// write.
        /// </summary>
        public static void UpdateValueHKLM(string keyValue, string value)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                var ni = baseKey.OpenSubKey(AppRegistryLocation, true);
                try
                {
                    //Check Registry Exist
                    if (ni == null)
                    {
                        ni = baseKey.CreateSubKey(AppRegistryLocation, true);
                    }

                    ni.SetValue(keyValue, value);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error($"[Registry] Error occured while updating the registry value in local machine {keyValue} : {value} error {ex}");
                }
                finally
                {
                    ni?.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the string value, or null when the key or value is missing or the read throws,
        /// for example when the value is not a string.
        /// </summary>
        public static string GetValueHKCU(string keyValue)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                var ni = baseKey.OpenSubKey(AppRegistryLocation);
                try
                {
                    //Check Registry Exist
                    if (ni == null)
                    {
                        Logger.Instance.Warn($"[Registry] Registy not exist in current user [{AppRegistryLocation}]");
                        return null;
                    }

                    return (string)ni.GetValue(keyValue);
                }
                catch (Exception)
                {
                    // Exceptions fall through to the null return below rather than propagating.
                    Logger.Instance.Info($"[Registry] Record not exist in the current user registry [{keyValue}]");
                }
                finally
                {
                    ni?.Dispose();
                }
            }
            return null;
        }

        /// <summary>
        /// HKLM counterpart of GetValueHKCU, with the same null results.
        /// </summary>
        public static string GetValueHKLM(string keyValue)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                var ni = baseKey.OpenSubKey(AppRegistryLocation);
                try
                {
                    //Check Registry Exist
                    if (ni == null)
                    {
                        Logger.Instance.Warn($"[Registry] Registy not exist in local machine [{AppRegistryLocation}]");
                        return null;
                    }

                    return (string)ni.GetValue(keyValue);
                }
                catch (Exception)
                {
                    Logger.Instance.Info($"[Registry] Record not exist in the local machine registry [{keyValue}]");
                }
                finally
                {
                    ni?.Dispose();
                }
            }
            return null;
        }
    }
}
