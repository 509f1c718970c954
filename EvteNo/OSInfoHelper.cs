/*
 * Gathers a description of the host Windows system and caches it in a static property. GetOsInfo
 * fills the record once: it detects 64-bit Windows through kernel32, reads product name and build
 * from the machine registry, maps the product name to an OSType by substring matching, reads the
 * install language, and adds host and domain names. A failure while building the record leaves the
 * cache null, so the next call tries again.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using SOLRAZO.Platform.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace EvteNo
{
    /// <summary>
    /// Numeric values do not follow release order: Unknown is 18, and newer server and client
    /// versions come after it.
    /// </summary>
    public enum OSType
    {
        Windows_7 = 0,
        Windows_8 = 1,
        Windows_8_1 = 2,
        Windows_Server_8 = 3,
        Windows_Server_12 = 4,
        Windows_10 = 5,
        Windows_Server_16 = 6,
        Ubuntu_14 = 7,
        Ubuntu_16 = 8,
        Ubuntu_18 = 9,
        Ubuntu_20 = 10,
        CentOS_7 = 11,
        Red_Hat_6 = 12,
        Red_Hat_7 = 13,
        Cloud_1_8_x = 14,
        Cloud_3_7_x = 15,
        Cloud_4_x = 16,
        Cloud_6_x = 17,
        Unknown = 18,
        Windows_Server_19 = 19,
        Windows_Server_22 = 20,
        Windows_11 = 21
    };

    public enum OSFamily
    {
        Windows = 0,
        Linux = 1,
        Cloud1 = 2,
        Cloud3 = 3,
        Cloud4 = 4,
        Cloud6 = 5
    }

    /// <summary>
    /// Starts at 1, so a default-initialised value of 0 is none of the named members.
    /// </summary>
    public enum Architecture
    {
        x86 = 1,
        x86_64 = 2,
        unknown = 3
    }

    public enum LanguageCode
    {
        ENGLISH,
        JAPANESE,
        Unknown
    };

    public class OSInfo
    {
        public string OSVersion { get; set; }


        public string ProductName { get; set; }


        public OSType Type { get; set; }

        public string Build { get; set; }


        public Architecture Architecture { get; set; }


        public OSFamily OSFamily { get; set; }


        /// <summary>
        /// Nullable, but GetOsInfo always assigns it, using Unknown when the language read fails.
        /// </summary>
        public LanguageCode? LanguageCode { get; set; }


        public string HostName { get; set; }


        public string DomainName { get; set; }
    }

    public class OSInfoHelper
    {
        /// <summary>
        /// Cached result of GetOsInfo; null until the first successful call.
        /// </summary>
        public static OSInfo OsInfo
        {
            get;
            private set;
        }

        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("kernel32.dll")]
        static extern bool IsWow64Process(IntPtr hProcess, out bool wow64Process);

        /// <summary>
        /// Returns true for a 64-bit process, or for a 32-bit process running under WOW64; a 32-bit
        /// process on 32-bit Windows gets false.
        /// </summary>
        public static bool Is64BitOperatingSystem()
        {
            // Check if this process is natively an x64 process. If it is, it will only run on native x64.
            if (IntPtr.Size == 8) return true;

            // Check if this process is an x86 process running on x64 using WOW64.
            IntPtr moduleHandle = GetModuleHandle("kernel32");
            if (moduleHandle != IntPtr.Zero)
            {
                // The export is looked up first so IsWow64Process is only called when kernel32
                // provides it; otherwise the method falls through to false.
                IntPtr processAddress = GetProcAddress(moduleHandle, "IsWow64Process");
                if (processAddress != IntPtr.Zero)
                {
                    bool result;
                    // True only when the call succeeds and reports the process as running under
                    // WOW64.
                    if (IsWow64Process(GetCurrentProcess(), out result) && result)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the string form of a value under HKLM, or an empty string when the key is
        /// missing; a missing value makes ToString throw on null, which the catch also turns into
        /// an empty string.
        /// </summary>
        private static string HKLM_GetString(string key, string value)
        {
            try
            {
                using (RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
                {
                    return rk != null ? rk.GetValue(value).ToString() : string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Maps the InstallLanguage value "0411" to JAPANESE and any other value to ENGLISH; if the
        /// value is missing or the read throws, the result stays Unknown.
        /// </summary>
        public static LanguageCode ReadOSDefaultLanguage()
        {

            RegistryKey regMachine = Registry.LocalMachine;
            LanguageCode languageCode = LanguageCode.Unknown;
            try
            {
                string k = @"System\CurrentControlSet\Control\NLs\Language";
                // CreateSubKey opens the key, creating it if absent, and needs write access to
                // HKLM; an access failure lands in the catch and yields Unknown.
                using (RegistryKey rk = regMachine.CreateSubKey(k))
                {
                    if (rk.GetValue("InstallLanguage").ToString() == "0411")
                    {
                        languageCode = LanguageCode.JAPANESE;
                        Logger.Instance.Info($"OS Language Code is fetched as [{LanguageCode.JAPANESE}]");
                    }
                    else
                    {
                        languageCode = LanguageCode.ENGLISH;
                        Logger.Instance.Info($"OS Language Code is fetched default as [{LanguageCode.ENGLISH}]");
                    }
                }
            }
            catch (Exception)
            {
                Logger.Instance.Error($"Error while fetching OS installed language");
            }
            return languageCode;
        }

        public static OSInfo GetOsInfo()
        {

            if (OsInfo == null)
            {
                try
                {
                    OsInfo = new OSInfo();
                    Logger.Instance.Debug($"OSInfo getting fetched...!!");

                    try
                    {
                        // A failure detecting bitness is contained here, so the record gets
                        // unknown instead of being discarded as a whole.
                        OsInfo.Architecture = Is64BitOperatingSystem() ? Architecture.x86_64 : Architecture.x86;
                    }
                    catch (Exception)
                    {
                        OsInfo.Architecture = Architecture.unknown;
                    }

                    OsInfo.OSVersion = Environment.OSVersion.ToString();
                    OsInfo.ProductName = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
                    // An empty ProductName, from a failed registry read, maps to OSType.Unknown.
                    OsInfo.Type = GetOSType(OsInfo.ProductName);
                    OsInfo.Build = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
                    OsInfo.OSFamily = OSFamily.Windows;
                    OsInfo.LanguageCode = OSInfoHelper.ReadOSDefaultLanguage();
                    OsInfo.HostName = System.Environment.MachineName;
                    OsInfo.DomainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                    Logger.Instance.Info($"OSInfo [{JsonConvert.SerializeObject(OsInfo)}]");
                }
                catch (Exception e)
                {
                    Logger.Instance.Error($"GetOsInfo() : {e.Message}");
                    // Clears the partly filled record so callers see null and a later call
                    // rebuilds it.
                    OsInfo = null;
                }
            }
            return OsInfo;
        }

        /// <summary>
        /// Lower-cases the name and returns the first substring check that matches, in the order
        /// written; for example "Windows 10 Pro" becomes "windows 10 pro" and returns Windows_10. A
        /// null name throws on ToLower.
        /// </summary>
        public static OSType GetOSType(string productName)
        {
            productName = productName.ToLower();

            if (productName.Contains("windows 7"))
            {
                return OSType.Windows_7;
            }
            // A name containing "windows 8.1" also contains "windows 8", so 8.1 is excluded here
            // and caught by the next check.
            if (productName.Contains("windows 8") && !productName.Contains("windows 8.1"))
            {
                return OSType.Windows_8;
            }
            if (productName.Contains("windows 8.1"))
            {
                return OSType.Windows_8_1;
            }
            if (productName.Contains("windows 10"))
            {
                return OSType.Windows_10;
            }
            if (productName.Contains("windows 11"))
            {
                return OSType.Windows_11;
            }
            if (productName.Contains("windows server 2008"))
            {
                return OSType.Windows_Server_8;
            }
            if (productName.Contains("windows server 2012"))
            {
                return OSType.Windows_Server_12;
            }
            if (productName.Contains("windows server 2016"))
            {
                return OSType.Windows_Server_16;
            }
            if (productName.Contains("windows server 2019"))
            {
                return OSType.Windows_Server_19;
            }
            if (productName.Contains("windows server 2022"))
            {
                return OSType.Windows_Server_22;
            }
            return OSType.Unknown;
        }
    }
}
