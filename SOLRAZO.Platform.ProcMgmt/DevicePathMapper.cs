/*
 * Converts kernel device-style process paths into drive-letter or UNC form. UpdateSystemDriveMap
 * fills a lock-guarded static map from lower-case drive letters such as "c:" to their lower-case
 * DOS device targets. GetNormalizePath first rewrites known prefixes, then looks the path up in
 * the map and refreshes the map once on a miss. FromDevicePath does a one-off conversion by
 * querying each drive directly.
 */
using SOLRAZO.Platform.Win32Helper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SOLRAZO.Platform.ProcMgmt
{
    static class DevicePathMapper
    {
        /// <summary>
        /// Keys are drive letters such as "c:", and values are the lower-cased QueryDosDevice
        /// target for that drive. The map is read and written only under
        /// _systemDriveDictionaryLock.
        /// </summary>
        private static IDictionary<string, string> systemDriveDictionary = new Dictionary<string, string>();
        private static object _systemDriveDictionaryLock = new object();

        public static string FromDevicePath(string devicePath)
        {
            // The trailing backslash in the test stops one device name from matching another that
            // merely shares its prefix. Returns null when no drive matches.
            var drive = Array.Find(DriveInfo.GetDrives(), d => devicePath.StartsWith(GetDevicePath(d) + "\\", StringComparison.InvariantCultureIgnoreCase));
            if (drive == null) return null;
            return ReplaceFirst(devicePath, GetDevicePath(drive), GetDriveLetter(drive));
        }

        private static string GetDevicePath(this DriveInfo driveInfo)
        {
            var devicepathTarget = new StringBuilder(128);
            // A return of 0 from QueryDosDevice means the lookup failed, which is reported as
            // null.
            if (Win32Methods.QueryDosDevice(driveInfo.GetDriveLetter(), devicepathTarget, devicepathTarget.Capacity + 1) == 0) return null;
            return devicepathTarget.ToString();
        }

        private static string GetDriveLetter(this DriveInfo driveInfo)
        {
            // DriveInfo.Name has the form "C:\", so this yields "C:".
            return driveInfo.Name.Substring(0, 2);
        }

        private static string ReplaceFirst(this string text, string search, string replace)
        {
            // Only the first occurrence is replaced, and the text comes back unchanged when search
            // is not found.
            int pos = text.IndexOf(search);
            if (pos < 0) return text;
            return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
        }

        public static void UpdateSystemDriveMap()
        {
            lock (_systemDriveDictionaryLock)
            {
                // The map is rebuilt from scratch, so drives that have gone are dropped; the first
                // drive seen for a letter wins.
                systemDriveDictionary.Clear();
                foreach (var systemDrive in DriveInfo.GetDrives())
                {
                    if (systemDrive != null)
                    {
                        string deviceDrivePath = GetDriveLetter(systemDrive);
                        if (deviceDrivePath != null && !systemDriveDictionary.ContainsKey(deviceDrivePath))
                        {
                            string genericDrivePath = systemDrive.GetDevicePath();
                            systemDriveDictionary.Add(deviceDrivePath.ToLower(), genericDrivePath.ToLower());
                        }
                    }                    
                }
            }
        }

        public static string GetNormalizePath(string processPath)
        {
            const string DeviceMupPath = "\\device\\mup";
            const string SharedPathPrefix = "\\??\\";
            const string SystemRootPath = "\\systemroot";

            if (String.IsNullOrWhiteSpace(processPath))
            {
                return processPath;
            }

            processPath = processPath.ToLower();
            // Collapses doubled backslashes before the prefix checks. For example,
            // "\Device\Mup\server\share\a.exe" becomes "\device\mup\server\share\a.exe", and
            // replacing "\device\mup" with "\" then gives the UNC path "\\server\share\a.exe".
            processPath = processPath.Replace("\\\\", "\\");
            if (processPath.StartsWith(DeviceMupPath))
            {
                processPath = ReplaceFirst(processPath, DeviceMupPath, "\\");
            }
            else if (processPath.StartsWith(SharedPathPrefix))
            {
                // For example, "\??\c:\x.exe" becomes "c:\x.exe".
                processPath = ReplaceFirst(processPath, SharedPathPrefix, "");
            }
            else if (processPath.StartsWith(SystemRootPath))
            {
                // A leading "\systemroot" is replaced with the lower-cased SYSTEMROOT environment
                // value.
                processPath = ReplaceFirst(processPath, SystemRootPath, System.Environment.ExpandEnvironmentVariables("%SYSTEMROOT%").ToLower());
            }

            lock (_systemDriveDictionaryLock)
            {
                // A default KeyValuePair has a null Value, and that is how a miss is detected.
                var driveMatch = systemDriveDictionary.Where(systemDrive => processPath.StartsWith(systemDrive.Value + "\\")).FirstOrDefault();
                if (driveMatch.Value != null)
                {
                    return ReplaceFirst(processPath, driveMatch.Value, driveMatch.Key);
                }
            }

            // On a miss the map is reloaded and matched once more, which picks up drives mounted
            // since the last refresh. UpdateSystemDriveMap takes the same lock again, which a
            // Monitor allows on the same thread.
            lock (_systemDriveDictionaryLock)
            {
                UpdateSystemDriveMap();
                var driveMatch = systemDriveDictionary.Where(systemDrive => processPath.StartsWith(systemDrive.Value + "\\")).FirstOrDefault();
                if (driveMatch.Value != null)
                {
                    return ReplaceFirst(processPath, driveMatch.Value, driveMatch.Key);
                }
            }

            // With no drive match, the lower-cased, prefix-rewritten path is returned.
            return processPath;
        }
    }
}
