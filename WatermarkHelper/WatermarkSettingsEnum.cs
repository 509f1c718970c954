/*
 * Choice values held in WatermarkSettings; XML stores the member names.
 */
using System;

namespace WatermarkHelper
{
    public enum RunMode
    {
        None,
        CurrentUser,
        AllUsers
    }

    public enum SessionType
    {
        All,
        RDP,
        /// <summary>
        /// Console is pinned to 3, so the value 2 is unused.
        /// </summary>
        Console = 3
    }

    public enum RemoteLaunchType
    {
        All,
        Desktop,
        ShellApp
    }
}
