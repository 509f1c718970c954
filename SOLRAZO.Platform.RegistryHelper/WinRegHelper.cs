using Microsoft.Win32;
using SOLRAZO.Platform.Logging;
using SOLRAZO.Platform.RegistryHelper.Interfaces;
using SOLRAZO.Platform.RegistryHelper.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRAZO.Platform.RegistryHelper
{
    /// <summary>
    /// Registry operations on HKLM. A component's values live under HKLM\SOFTWARE\Welnetor\ComponentName,
    /// the "Base" operations take a key path under HKLM. Failures answer ResponseCode -1, nothing throws.
    /// </summary>
    public class WinRegHelper : IRegistryoperations
    {
        #region Private Members
        private const string ComponentBasePath = "SOFTWARE\\Welnetor\\";

        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first calls still create a single
        /// instance.
        /// </summary>
        private static readonly Lazy<WinRegHelper> _instance = new Lazy<WinRegHelper>(() => new WinRegHelper());
        #endregion

        public static WinRegHelper Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// Private, so Instance is the only way to get one.
        /// </summary>
        private WinRegHelper()
        {
        }

        #region Public Methods
        public RegistryResponseData ReadOrResetRegistry(GetRegistryRequest data)
        {
            // A null request gives a null path, which fails inside Read or Save and answers -1.
            return ReadOrReset(ComponentPath(data), data?.KeyName, data?.DefaultValue);
        }

        public RegistryResponseData GetRegistryData(RegistryRequest data)
        {
            return Read(RegistryView.Registry64, ComponentPath(data), data?.KeyName);
        }

        public RegistryResponseData ReadBaseRegistry(ReadBaseRegistry data)
        {
            return Read(RegistryView.Registry64, data?.KeyPath, data?.KeyName);
        }

        /// <summary>
        /// Registry32 reads the 32-bit view (WOW6432Node on 64-bit Windows). Every write in this
        /// class goes to the 64-bit view, so for redirected keys the saved values are not seen
        /// here.
        /// </summary>
        public RegistryResponseData ReadBaseRegistryWOW6432(ReadBaseRegistry data)
        {
            return Read(RegistryView.Registry32, data?.KeyPath, data?.KeyName);
        }

        public RegistryResponseBase SaveRegistryData(SaveRegistryRequest data)
        {
            return Save(ComponentPath(data), data?.KeyName, data?.Value, RegistryValueKind.String);
        }

        public RegistryResponseBase SaveBaseRegistryDWord(SaveBaseRegistryDWord data)
        {
            return Save(data?.KeyPath, data?.KeyName, data?.Value, RegistryValueKind.DWord);
        }

        public RegistryResponseBase SaveBaseRegistry(SaveBaseRegistry data)
        {
            return Save(data?.KeyPath, data?.KeyName, data?.Value, RegistryValueKind.String);
        }

        public RegistryResponseData ReadOrResetBaseRegistry(GetBaseRegistryRequest data)
        {
            return ReadOrReset(data?.KeyPath, data?.KeyName, data?.DefaultValue);
        }

        public RegistryResponseBase SaveRegistryDataMultiString(SaveRegistryMultiStringRequest data)
        {
            return Save(ComponentPath(data), data?.KeyName, data?.Values?.ToArray(), RegistryValueKind.MultiString);
        }

        public RegistryResponseBase DeleteRegistryValue(RegistryRequest data)
        {
            return Delete(ComponentPath(data), data?.KeyName);
        }

        public RegistryResponseBase DeleteBaseRegistry(ReadBaseRegistry data)
        {
            return Delete(data?.KeyPath, data?.KeyName);
        }

        public RegistryResponseList GetRegistryDataMultiString(GetRegistryMultiStringRequest data)
        {
            return ReadList(ComponentPath(data), data?.KeyName);
        }

        public RegistryResponseList GetBaseRegistryValuesList(ReadBaseRegistry data)
        {
            return ReadList(data?.KeyPath, data?.KeyName);
        }
        #endregion

        #region Private Methods
        private static string ComponentPath(RegistryRequest data)
        {
            // For example, ComponentName "X" gives the base path followed by "X".
            return data == null ? null : ComponentBasePath + data.ComponentName;
        }

        private static object GetValue(RegistryView view, string keyPath, string keyName)
        {
            // OpenSubKey here opens the key read-only. A missing key leaves key null, which is
            // answered as a missing value.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var key = baseKey.OpenSubKey(keyPath))
            {
                return key?.GetValue(keyName);
            }
        }

        private static string NotFound(string keyPath, string keyName)
        {
            // For example, keyPath "SOFTWARE\A" and keyName "Mode" give "Registry value [Mode] not
            // found under [HKLM\SOFTWARE\A]".
            return "Registry value [" + keyName + "] not found under [HKLM\\" + keyPath + "]";
        }

        private static RegistryResponseData Read(RegistryView view, string keyPath, string keyName)
        {
            // Starts at -1, so every early return and every exception reports failure.
            var response = new RegistryResponseData { ResponseCode = -1 };
            try
            {
                object value = GetValue(view, keyPath, keyName);
                if (value == null)
                {
                    response.ResponseMessage = NotFound(keyPath, keyName);
                    return response;
                }

                // Every value kind becomes text. A DWORD 1 reads as "1", while a multi-string
                // reads as its type name; ReadList returns its items.
                response.Value = Convert.ToString(value);
                response.ResponseCode = 0;
            }
            catch (Exception ex)
            {
                response.ResponseMessage = "Read registry value [" + keyName + "] failed. Exception: " + ex.Message;
                Logger.Instance.Error(response.ResponseMessage);
            }
            return response;
        }

        private static RegistryResponseData ReadOrReset(string keyPath, string keyName, string defaultValue)
        {
            // Any failed read leads to writing the default as a string, including an access error
            // and not only a missing value.
            var response = Read(RegistryView.Registry64, keyPath, keyName);
            if (response.ResponseCode != 0)
            {
                var saveResponse = Save(keyPath, keyName, defaultValue, RegistryValueKind.String);
                response.ResponseCode = saveResponse.ResponseCode;
                response.ResponseMessage = saveResponse.ResponseMessage;
                // The value just written is reported without reading it back. A null default makes
                // Save fail, and Value stays null.
                response.Value = saveResponse.ResponseCode == 0 ? defaultValue : null;
            }
            return response;
        }

        private static RegistryResponseList ReadList(string keyPath, string keyName)
        {
            var response = new RegistryResponseList { ResponseCode = -1 };
            try
            {
                // Only the 64-bit view is read.
                object value = GetValue(RegistryView.Registry64, keyPath, keyName);
                if (value == null)
                {
                    response.ResponseMessage = NotFound(keyPath, keyName);
                    return response;
                }

                // A multi-string keeps its items, and any other kind becomes one item. For
                // example, a DWORD 5 gives ["5"].
                response.Values = value is string[] values ? values.ToList() : new List<string> { Convert.ToString(value) };
                response.ResponseCode = 0;
            }
            catch (Exception ex)
            {
                response.ResponseMessage = "Read registry values [" + keyName + "] failed. Exception: " + ex.Message;
                Logger.Instance.Error(response.ResponseMessage);
            }
            return response;
        }

        private static RegistryResponseBase Save(string keyPath, string keyName, object value, RegistryValueKind kind)
        {
            var response = new RegistryResponseBase { ResponseCode = -1 };
            try
            {
                // Always the 64-bit view, also when called from a 32-bit process.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.CreateSubKey(keyPath, true))
                {
                    // CreateSubKey above opened the key writable, creating any missing keys along
                    // the path. An existing value of any kind is overwritten, and a null value
                    // throws and answers -1.
                    key.SetValue(keyName, value, kind);
                }
                response.ResponseCode = 0;
                response.ResponseMessage = "Registry value [" + keyName + "] saved";
            }
            catch (Exception ex)
            {
                response.ResponseMessage = "Save registry value [" + keyName + "] failed. Exception: " + ex.Message;
                Logger.Instance.Error(response.ResponseMessage);
            }
            return response;
        }

        private static RegistryResponseBase Delete(string keyPath, string keyName)
        {
            var response = new RegistryResponseBase { ResponseCode = -1 };
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(keyPath, true))
                {
                    // A missing key or value answers -1 without throwing. Only the value is
                    // removed, and the key stays.
                    if (key == null || key.GetValue(keyName) == null)
                    {
                        response.ResponseMessage = NotFound(keyPath, keyName);
                        return response;
                    }
                    key.DeleteValue(keyName);
                }
                response.ResponseCode = 0;
                response.ResponseMessage = "Registry value [" + keyName + "] deleted";
            }
            catch (Exception ex)
            {
                response.ResponseMessage = "Delete registry value [" + keyName + "] failed. Exception: " + ex.Message;
                Logger.Instance.Error(response.ResponseMessage);
            }
            return response;
        }
        #endregion
    }
}
