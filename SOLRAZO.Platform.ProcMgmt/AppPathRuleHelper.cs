/*
 * Normalizes application path patterns and compares paths against them. GetExpandedPath expands
 * environment variables and turns a bare file name into a "*\name" suffix pattern. MergeRuleList
 * and ExpandPath use it to build rule lists sorted in descending path order, and IsRuleMatched
 * tests a process path against one pattern with a leading, trailing or two-sided "*". ExpandPath
 * changes the Path of the rules it is given as well as returning a sorted list.
 */
using System.Collections.Generic;
using System.Linq;

namespace SOLRAZO.Platform.ProcMgmt
{
    class AppPathRuleHelper
    {
        public static List<AppInfo> MergeRuleList(List<string> allowedList, List<string> blockedList, RuleEvaluationOrder order)
        {
            List<AppInfo> ruleList = new List<AppInfo>();
            // The list named by order goes in first. An entry from the other list is skipped when
            // its expanded path equals, case-sensitively, one already added. So with ALLOWED_LIST
            // a path in both lists stays allowed, and otherwise it stays blocked.
            if (order == RuleEvaluationOrder.ALLOWED_LIST)
            {
                ruleList.AddRange(allowedList.Select(path => new AppInfo() { AppPath = GetExpandedPath(path), Action = ACTION.ALLOW_EXECUTION }));

                ruleList.AddRange(
                    blockedList.Cast<string>()
                        .Select(path => new { path, expandedPath = GetExpandedPath(path)})
                        .Where(d => !ruleList.Exists(x => x.AppPath.Equals(d.expandedPath)))
                        .Select(d => new AppInfo() { AppPath = d.expandedPath, Action = ACTION.BLOCK_EXECUTION }));
            }
            else
            {
                ruleList.AddRange(blockedList.Select(path => new AppInfo() { AppPath = GetExpandedPath(path), Action = ACTION.BLOCK_EXECUTION }));

                ruleList.AddRange(
                    allowedList.Cast<string>()
                        .Select(path => new { path, expandedPath = GetExpandedPath(path) })
                        .Where(d => !ruleList.Exists(x => x.AppPath.Equals(d.expandedPath)))
                        .Select(d => new AppInfo() { AppPath = d.expandedPath, Action = ACTION.ALLOW_EXECUTION }));
            }

            // The result is re-sorted in descending order of AppPath, so the final order does not
            // show which list came first; only the duplicate removal does.
            return ruleList.OrderByDescending(rule => rule.AppPath).ToList();
        }

        public static List<WhitelistRule> ExpandPath(List<WhitelistRule> whitelistRules)
        {
            foreach (WhitelistRule rule in whitelistRules)
            {
                // "*" is left as is so that it keeps matching every path.
                if (!rule.Path.Equals("*"))
                {
                    rule.Path = GetExpandedPath(rule.Path);

                    // Folder rules become prefix patterns: "C:\Tools" and "C:\Tools\" both end up
                    // as "C:\Tools\*", and a path that already ends in "*" is kept unchanged.
                    if (rule.Type == PathType.FOLDER)
                    {
                        if (!(rule.Path.EndsWith("*")))
                        {
                            if (rule.Path.EndsWith("\\"))
                            {
                                rule.Path += "*";
                            }
                            else
                            {
                                rule.Path +=  "\\*";
                            }
                        }
                    }
                }
            }

            return whitelistRules.OrderByDescending(rule => rule.Path).ToList();
        }

        /// <summary>
        /// "*" passes through unchanged. A result with no backslash, such as "notepad.exe", becomes
        /// "*\notepad.exe" so it matches that file in any folder. "%windir%\x.exe" is expanded and
        /// returned as is.
        /// </summary>
        private static string GetExpandedPath(string path)
        {
            if (path.Equals("*"))
            {
                return path;
            }

            string expandedPath = System.Environment.ExpandEnvironmentVariables(path);
            if (expandedPath.Contains("\\"))
            {
                return expandedPath;
            }
            else
            {
                return "*\\" + expandedPath;
            }
        }

        /// <summary>
        /// Both sides are lower-cased, so matching ignores case. The checks run in order: exact
        /// equality, then "*text*" as a substring, "*text" as a suffix and "text*" as a prefix. For
        /// example, "*\notepad.exe" matches "c:\windows\notepad.exe" by suffix. A lone "*" skips
        /// the substring test because its length is 1, but it still matches everything through the
        /// suffix test with an empty suffix.
        /// </summary>
        public static bool IsRuleMatched(string pattern, string match)
        {
            pattern = pattern.ToLower();
            match = match.ToLower();

            if (pattern.Equals(match))
            {
                return true;
            }

            if (pattern.Length > 1 && pattern.StartsWith("*") && pattern.EndsWith("*"))
            {
                if (match.Contains(pattern.Substring(1, pattern.Length - 2)))
                {
                    return true;
                }
            }

            if (pattern.StartsWith("*") && match.EndsWith(pattern.Remove(0, 1)))
            {
                return true;
            }

            if (pattern.EndsWith("*") && match.StartsWith(pattern.Remove(pattern.Length - 1, 1)))
            {
                return true;
            }

            return false;
        }
    }
}
