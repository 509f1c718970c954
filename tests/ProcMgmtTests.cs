using SOLRAZO.Platform.ProcMgmt;
using SOLRAZO.Platform.ServiceHelper;
using SOLRAZO.Platform.Win32Helper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Keeps the library initialised for the tests and un-initialises it after them.
    /// </summary>
    public class DriverFixture : IDisposable
    {
        /// <summary>
        /// All three fields are set; with only a name, InitializeLibrary answers
        /// SERVICE_DATA_INCORRECT.
        /// </summary>
        public static readonly ServiceData Driver = new ServiceData { Name = "SecurityTestsDriver", DisplayName = "Security tests driver", BinaryPath = "/tmp/ProcFilter.sys" };

        public DriverFixture()
        {
            // The fixture initialises the library once for the test class, and the tests share it
            // through LibInstance.
            ProcMgmtFactory.LibInstance.InitializeLibrary(Driver);
        }

        public void Dispose()
        {
            ProcMgmtFactory.LibInstance.UnInitializeLibrary();
        }
    }

    public class ProcMgmtTests : IClassFixture<DriverFixture>
    {
        /// <summary>
        /// This is the same instance the fixture initialised. Each test returns the shared state it
        /// changes to how it found it.
        /// </summary>
        private static readonly IProcessMgmt Lib = ProcMgmtFactory.LibInstance;

        /// <summary>
        /// Any other path evaluated against these rules is allowed by the folder rule, with
        /// ALLOWED_WITH_FOLDER_MATCH.
        /// </summary>
        private static List<WhitelistRule> Rules(string blockedPath)
        {
            // Every rule set ends with the allow-all rule
            return new List<WhitelistRule>
            {
                new WhitelistRule { Path = blockedPath, Type = PathType.EXECUTABLE, Action = ACTION.BLOCK_EXECUTION },
                new WhitelistRule { Path = "*", Type = PathType.FOLDER, Action = ACTION.ALLOW_EXECUTION }
            };
        }

        private static ProcessFilterDevice.EvaluationResult Evaluate(int wtsId, string processPath)
        {
            // A new GUID for each call ties the result read back to this evaluation only.
            string guid = Guid.NewGuid().ToString();
            // The pid is fixed at 4321 and comes back as ProcessId.
            AppCtrlEvalHelper.Evaluate(new AppCtrlEvalInfo { Guid = guid, Pid = 4321, WtsId = wtsId, ProcessPath = processPath });
            return ProcessFilterDevice.GetResult(guid).Value;
        }

        [Fact]
        public void LibraryInstallsTheDriverServiceAndRemovesIt()
        {
            // The test un-initialises first and ends initialised again, so the fixture's Dispose
            // still has a library to un-initialise.
            Assert.Equal(LibUnInitStatus.SUCCESS, Lib.UnInitializeLibrary());
            Assert.Equal(ServiceState.NotFound, ServiceOperation.GetServiceStatus(DriverFixture.Driver.Name));
            // While the library is un-initialised, these calls all answer false.
            Assert.False(Lib.StartAppControlMgmt());
            Assert.False(Lib.AddAppCtrlRule(3, Rules("C:\\blocked.exe")));
            Assert.False(Lib.StartProcMonitorLogCollection(new BlockingCollection<ProcMonitorLogInfo>()));

            // Null service data and incomplete service data are told apart.
            Assert.Equal(LibInitStatus.SERVICE_DATA_NULL, Lib.InitializeLibrary(null));
            Assert.Equal(LibInitStatus.SERVICE_DATA_INCORRECT, Lib.InitializeLibrary(new ServiceData { Name = "SecurityTestsDriver" }));
            Assert.Equal(LibInitStatus.SUCCESS, Lib.InitializeLibrary(DriverFixture.Driver));

            Assert.Equal(ServiceState.Running, ServiceOperation.GetServiceStatus(DriverFixture.Driver.Name));
            // Initialising records this test process as the driver's client.
            Assert.Equal(Process.GetCurrentProcess().Id, ProcessFilterDevice.ClientProcessId);
        }

        [Fact]
        public void AppControlMgmtTurnsLaunchControlOnAndOff()
        {
            Assert.True(Lib.StartAppControlMgmt());
            Assert.True(ProcessFilterDevice.IsLaunchControlEnabled);

            Assert.True(Lib.StopAppControlMgmt());
            Assert.False(ProcessFilterDevice.IsLaunchControlEnabled);
        }

        [Fact]
        public void ProcMonitorLogCollectionTurnsMonitoringOnAndOff()
        {
            Assert.True(Lib.StartProcMonitorLogCollection(new BlockingCollection<ProcMonitorLogInfo>()));
            Assert.True(ProcessFilterDevice.IsProcessMonitoringEnabled);

            Assert.True(Lib.StopProcMonitorLogCollection());
            Assert.False(ProcessFilterDevice.IsProcessMonitoringEnabled);
        }

        [Fact]
        public void NewRuleClosesTheBlockedRunningProcessAndLogsIt()
        {
            var logs = new BlockingCollection<AppCtrlLogInfo>();
            Process blocked = TestHelper.StartSleep("blocked");
            Process allowed = TestHelper.StartSleep("allowed");
            try
            {
                Assert.True(Lib.StartAppControlMgmt());
                Assert.True(Lib.StartAppCtrlLogCollection(logs));

                // Rules for session 0 close the running blocked copy.
                Assert.True(Lib.AddAppCtrlRule(0, Rules(blocked.MainModule.FileName)));

                Assert.True(blocked.WaitForExit(5000));
                Assert.False(allowed.HasExited);
                // The test waits up to 5 seconds for the single log entry. Assert.Empty then
                // proves there was only one.
                Assert.True(logs.TryTake(out AppCtrlLogInfo log, 5000));
                Assert.Equal(blocked.Id, log.Pid);
                Assert.Equal(TestHelper.CopySleep("blocked"), log.ProcessPath);
                Assert.Equal(ACTION.BLOCK_EXECUTION, log.Action);
                Assert.Equal(REASONCODE.BLOCKED_WITH_EXECUTABLE_MATCH, log.ReasonCode);
                Assert.Empty(logs);
            }
            finally
            {
                // This cleanup runs even when an assertion fails, so session 0 keeps no rule into
                // later tests.
                Lib.RemoveAppCtrlRule(0);
                Lib.StopAppControlMgmt();
                TestHelper.Stop(blocked);
                TestHelper.Stop(allowed);
            }
        }

        [Fact]
        public void AddAppCtrlRuleRefusesNullRulesAndBadSessions()
        {
            // A null list is refused. An empty list is accepted but stores nothing for the
            // session.
            Assert.False(Lib.AddAppCtrlRule(3, null));
            Assert.True(Lib.AddAppCtrlRule(3, new List<WhitelistRule>()));
            Assert.False(LibData.AppWhitelistRules.ContainsKey(3));
            // Session -2 is refused, while -1 is accepted below.
            Assert.False(Lib.AddAppCtrlRule(-2, Rules("C:\\blocked.exe")));
        }

        [Fact]
        public void RemovePauseAndResumeNeedRulesForTheSession()
        {
            // While session 5 has no rules, remove, pause and resume all fail.
            Assert.False(Lib.RemoveAppCtrlRule(5));
            Assert.False(Lib.PauseAppControlMgmt(5));
            Assert.False(Lib.ResumeAppControlMgmt(5));
            Assert.False(Lib.PauseAppControlMgmt(-2));

            Assert.True(Lib.AddAppCtrlRule(5, Rules("C:\\blocked.exe")));
            Assert.True(Lib.PauseAppControlMgmt(5));
            // Pause clears EvaluateRule on the stored set, and resume sets it again.
            Assert.False(LibData.AppWhitelistRules[5].EvaluateRule);
            Assert.True(Lib.ResumeAppControlMgmt(5));
            Assert.True(LibData.AppWhitelistRules[5].EvaluateRule);

            Assert.True(Lib.RemoveAppCtrlRule(5));
            Assert.False(LibData.AppWhitelistRules.ContainsKey(5));
        }

        [Fact]
        public void EvaluationAnswersTheDriverWithActionAndReason()
        {
            Assert.True(Lib.AddAppCtrlRule(6, Rules("C:\\apps\\blocked.exe")));
            // Session -1 rules reach session 7, which has none of its own, but not session 0,
            // which gets NO_RULE_EXIST.
            Assert.True(Lib.AddAppCtrlRule(-1, Rules("C:\\apps\\users.exe")));
            try
            {
                // The path match ignores case.
                var matched = Evaluate(6, "c:\\APPS\\blocked.exe");
                Assert.Equal((int)ACTION.BLOCK_EXECUTION, matched.Action);
                Assert.Equal((int)REASONCODE.BLOCKED_WITH_EXECUTABLE_MATCH, matched.Reason);
                Assert.Equal(4321UL, matched.ProcessId);

                var notMatched = Evaluate(6, "C:\\apps\\other.exe");
                Assert.Equal((int)ACTION.ALLOW_EXECUTION, notMatched.Action);
                Assert.Equal((int)REASONCODE.ALLOWED_WITH_FOLDER_MATCH, notMatched.Reason);

                var userSession = Evaluate(7, "C:\\apps\\users.exe");
                Assert.Equal((int)REASONCODE.BLOCKED_WITH_EXECUTABLE_MATCH, userSession.Reason);

                var systemSession = Evaluate(0, "C:\\apps\\users.exe");
                Assert.Equal((int)ACTION.ALLOW_EXECUTION, systemSession.Action);
                Assert.Equal((int)REASONCODE.NO_RULE_EXIST, systemSession.Reason);

                // A paused session allows even the blocked path, with APP_CONTROL_PAUSED.
                Assert.True(Lib.PauseAppControlMgmt(6));
                var paused = Evaluate(6, "C:\\apps\\blocked.exe");
                Assert.Equal((int)ACTION.ALLOW_EXECUTION, paused.Action);
                Assert.Equal((int)REASONCODE.APP_CONTROL_PAUSED, paused.Reason);
            }
            finally
            {
                Lib.RemoveAppCtrlRule(6);
                Lib.RemoveAppCtrlRule(-1);
            }
        }

        /// <summary>
        /// Matching ignores case, and '*' stands for any run of characters, backslashes included.
        /// So "*\\tool*" matches tool as a folder, while "c:\\apps\\*" does not match another
        /// folder.
        /// </summary>
        [Theory]
        [InlineData("C:\\Apps\\Tool.exe", "c:\\apps\\tool.exe", true)]
        [InlineData("*\\tool*", "c:\\apps\\tool\\x.exe", true)]
        [InlineData("*\\tool.exe", "c:\\apps\\tool.exe", true)]
        [InlineData("c:\\apps\\*", "c:\\apps\\tool.exe", true)]
        [InlineData("c:\\apps\\*", "c:\\other\\tool.exe", false)]
        [InlineData("*", "c:\\apps\\tool.exe", true)]
        public void RulePatternsMatchExactlyOrByWildcard(string pattern, string path, bool matched)
        {
            Assert.Equal(matched, AppPathRuleHelper.IsRuleMatched(pattern, path));
        }

        [Fact]
        public void DriverCharactersReadAsTheirTextUpToTheEnd()
        {
            // Of 513 characters only the first 16 hold text. The conversion stops at the first
            // '\0', so the trailing zeros never reach the string.
            char[] path = new char[513];
            "C:\\Apps\\Tool.exe".CopyTo(0, path, 0, 16);

            Assert.Equal("C:\\Apps\\Tool.exe", GenericHelper.UnicodeCharToString(path));
        }

        [Fact]
        public void ProcessListsHoldAStartedChildWithItsPath()
        {
            Process child = TestHelper.StartSleep("listed");
            try
            {
                string path = TestHelper.CopySleep("listed");

                // The child appears in both lists from the path of its copy. The second list is
                // filtered by the child's own session.
                Assert.Contains(Lib.GetProcesses(), p => p.Pid == child.Id && p.ProcessPath == path && p.State == PROCSTATE.PROC_STARTED);
                Assert.Contains(Lib.GetSystemAndUserProcesses(child.SessionId), p => p.Pid == child.Id && p.ProcessPath == path);
            }
            finally
            {
                TestHelper.Stop(child);
            }
        }
    }
}
