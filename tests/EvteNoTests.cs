using Newtonsoft.Json;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The program as it runs: EvteNo.exe answering the commands of the HySecure client.
    /// </summary>
    public class EvteNoTests : IClassFixture<EvteNoProcess>
    {
        private readonly EvteNoProcess _evteNo;

        public EvteNoTests(EvteNoProcess evteNo)
        {
            _evteNo = evteNo;
        }

        private static string WhitelistRules(string blockedPath)
        {
            return JsonConvert.SerializeObject(new
            {
                appwl = new
                {
                    version = 1,
                    notify = true,
                    sendLogs = true,
                    rules = new[]
                    {
                        new { processes = new[] { new { path = blockedPath } }, matchingCriteria = 1, action = "block" },
                        new { processes = new[] { new { path = "*" } }, matchingCriteria = 0, action = "allow" }
                    }
                }
            });
        }

        private static string CriticalProcesses(string path)
        {
            return JsonConvert.SerializeObject(new { version = "1", last_update_date = "2026-12-01", apps = new[] { new { path, context = 1 } } });
        }

        private string HySecureClientIsThisProcess()
        {
            // The rule and critical-list tests send this after command 1 and before their own
            // command.
            return _evteNo.Send(9, Process.GetCurrentProcess().Id.ToString());
        }

        [Fact]
        public void InitializeAnswersSuccess()
        {
            Assert.Equal("2", _evteNo.Send(1));
        }

        [Fact]
        public void UnknownCommandAndCorruptedDataAreRefused()
        {
            // Command numbers 0 and 12 get one answer, and text that is not JSON gets another.
            Assert.Equal("1", _evteNo.Send(0));
            Assert.Equal("1", _evteNo.Send(12));
            Assert.Equal("4", _evteNo.SendRaw("{not json"));
            // Commands 4 and 5 are answered alike whatever message they carry, even an empty
            // object.
            Assert.Equal("2", _evteNo.Send(4, "{}"));
            Assert.Equal("2", _evteNo.Send(5, "message"));
        }

        [Fact]
        public void WhitelistRulesCloseTheBlockedRunningProcess()
        {
            Process blocked = TestHelper.StartSleep("evteno-blocked");
            Process allowed = TestHelper.StartSleep("evteno-allowed");
            try
            {
                Assert.Equal("2", _evteNo.Send(1));
                Assert.Equal("2", HySecureClientIsThisProcess());

                // The blocked process runs from the copy this path names. The allow-all rule keeps
                // the other sleep running.
                Assert.Equal("2", _evteNo.Send(3, WhitelistRules(TestHelper.CopySleep("evteno-blocked"))));

                Assert.True(blocked.WaitForExit(5000));
                Assert.False(allowed.HasExited);
                // Text that is not a rule and an empty object are both refused, with the same
                // answer.
                Assert.Equal("3", _evteNo.Send(3, "not a rule"));
                Assert.Equal("3", _evteNo.Send(3, "{}"));
            }
            finally
            {
                TestHelper.Stop(blocked);
                TestHelper.Stop(allowed);
            }
        }

        [Fact]
        public void ConnectionResetBeforeTheEndOfACommandLeavesTheProgramAnswering()
        {
            var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Connect("127.0.0.1", _evteNo.Port);
            // The command is cut off with no <EOM> marker.
            client.Send(Encoding.ASCII.GetBytes("{\"command\":1"));
            // This pause lets the partial command reach the program before the reset.
            Thread.Sleep(500);
            // Linger on with a zero timeout makes Close send a reset instead of an orderly close.
            client.LingerState = new LingerOption(true, 0);
            client.Close();
            // This gives the program time to meet the reset before the checks.
            Thread.Sleep(1000);

            Assert.False(_evteNo.Process.HasExited);
            // A new connection must still be answered after the reset.
            Assert.Equal("2", _evteNo.Send(7, "1"));
        }

        [Fact]
        public void NotificationStateTakesZeroOrOne()
        {
            Assert.Equal("2", _evteNo.Send(7, "0"));
            Assert.Equal("2", _evteNo.Send(7, "1"));
            // Only 0 and 1 are taken. Both 2 and a missing message, serialized as null, get the
            // same refusal.
            Assert.Equal("3", _evteNo.Send(7, "2"));
            Assert.Equal("3", _evteNo.Send(7));
        }

        [Fact]
        public void CriticalProcessListAnswersWhetherTheApplicationsRun()
        {
            Process critical = TestHelper.StartSleep("evteno-critical");
            try
            {
                Assert.Equal("2", _evteNo.Send(1));
                Assert.Equal("2", HySecureClientIsThisProcess());

                Assert.Equal("2", _evteNo.Send(8, CriticalProcesses(TestHelper.CopySleep("evteno-critical"))));
                // A list naming a path that no running process has gets the other answer.
                Assert.Equal("3", _evteNo.Send(8, CriticalProcesses("/no/such/application")));
                Assert.Equal("3", _evteNo.Send(8, "not a list"));
            }
            finally
            {
                TestHelper.Stop(critical);
            }
        }

        [Fact]
        public void HySecureClientStateTakesAProcessId()
        {
            Assert.Equal("2", _evteNo.Send(1));

            Assert.Equal("2", HySecureClientIsThisProcess());
            // A message that is not a number is refused.
            Assert.Equal("3", _evteNo.Send(9, "client"));
        }
    }

    /// <summary>
    /// This class starts its own program instead of using the shared fixture, because these
    /// commands end the process.
    /// </summary>
    public class EvteNoStopTests
    {
        [Fact]
        public void UnInitializeAndStopEndTheProgram()
        {
            using (var evteNo = new EvteNoProcess())
            {
                Assert.NotEqual(0, evteNo.Port);
                Assert.Equal("2", evteNo.Send(1));
                Assert.Equal("2", evteNo.Send(2));

                Assert.Equal("2", evteNo.Send(6));

                // After command 6 the process must exit with code 0 within 20 seconds, and it
                // clears the port value on the way out.
                Assert.True(evteNo.Process.WaitForExit(20000));
                Assert.Equal(0, evteNo.Process.ExitCode);
                Assert.Equal("", EvteNoProcess.ReadPort());
            }
        }
    }
}
