/*
 * Holds one app-control rule: its path and path type, whether it is recursive, whether it blocks,
 * an ID and comments. Rules order by Priority.
 */
using System;
using System.Runtime.InteropServices;

namespace SOLRAZO.Platform.ProcMgmt
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [Serializable()]
    public partial class WhitelistRule : IComparable
    {
        public int Priority;
        public PathType PathType;
        public string PathForRule;
        public bool IsRecursive;
        public bool IsBlacklist;
        public string UUID;
        public string Comments;

        //Sorting based on ascending priority order
        public int CompareTo(object objRhs)
        {
            // The cast throws InvalidCastException for an argument that is not a rule; a null
            // passes the cast, then fails on ruleRhs.Priority.
            WhitelistRule ruleRhs = (WhitelistRule)objRhs;
            return Priority.CompareTo(ruleRhs.Priority);
        }
    }
}
