/*
 * Data shapes for application monitoring: AppMonitoringConfigData and App carry the configured
 * apps, MonitoringApplication is the per-session entry ProcessMonitoringHelper builds from each
 * App, and FileInfo holds facts read from an executable.
 */
using System.Collections.Generic;

namespace EvteNo
{
    public class AppMonitoringConfigData
    {
        public string version { get; set; }

        public string last_update_date { get; set; }

        public List<App> apps { get; set; }
    }

    public class App
    {
        public string path { get; set; }

        public List<string> version { get; set; }

        public List<string> md5 { get; set; }

        public string signby { get; set; }

        /// <summary>
        /// Session selector read by UpdateMonitoringApplicationData: 0, 1, 2 or 3; any other value
        /// makes it throw.
        /// </summary>
        public int context { get; set; }
    }

    public class MonitoringApplication
    {
        public string Path { get; set; }

        public List<string> Version { get; set; }

        public List<string> Md5Sum { get; set; }

        public string SignBy { get; set; }

        public int SessionID { get; set; }

        /// <summary>
        /// The lists are compared by reference through object.Equals, so entries built from the
        /// same App share its lists and are equal when path, signer and session also match;
        /// MonitoredProcessInfo.Values.Contains depends on this.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as MonitoringApplication;
            if(other == null)
            {
                return false;
            }

            return Equals(Version, other.Version) && Equals(Path, other.Path) && Equals(Md5Sum, other.Md5Sum) && Equals(SignBy, other.SignBy) && SessionID == other.SessionID;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return base.ToString();
        }
    }


    public class FileInfo
    {
        public string Path { get; set; }

        public List<string> SignedByInfos { get; set; }

        public string Version { get; set; }

        public string Md5Sum { get; set; }
    }
}
