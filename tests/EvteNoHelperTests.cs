using EvteNo;
using EvteNo.NotificationMessage;
using SOLRAZO.Platform.ProcMgmt;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The rules that the program's jobs rest on, in the program's own classes.
    /// </summary>
    public class EvteNoHelperTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one and clears the
        /// static state the tests share. The test process's own id stands as the client pid.
        /// </summary>
        public EvteNoHelperTests()
        {
            ProcessMonitoringHelper.MonitoringApps.Clear();
            ProcessMonitoringHelper.MonitoredProcessInfo.Clear();
            ProcessMonitoringHelper.HySecurePID = Process.GetCurrentProcess().Id;
            // Drains notifications left by earlier tests, so each test sees only its own; TryTake
            // returns false once the queue is empty.
            while (NotificationHelper.NotificationInfos.TryTake(out _))
            {
            }
        }

        /// <summary>
        /// A config holding a single app at the given path, which the tests use as the critical
        /// process.
        /// </summary>
        private static AppMonitoringConfigData CriticalProcess(string path)
        {
            return new AppMonitoringConfigData { version = "1", apps = new List<App> { new App { path = path, context = 1 } } };
        }

        private static Thread StartLoop(ThreadStart loop)
        {
            // A background thread, so a loop that never ends can't keep the test process alive.
            var thread = new Thread(loop) { IsBackground = true };
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Output is drained and discarded; a nonzero exit code fails the test.
        /// </summary>
        private static void RunCommand(string fileName, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void MonitoredProcessNotifiesWhenItsLastInstanceStops()
        {
            Process first = TestHelper.StartSleep("monitored");
            string path = TestHelper.CopySleep("monitored");
            Assert.True(ProcessMonitoringHelper.IsAllProcessRunning(CriticalProcess(path)));

            ProcessMonitoringHelper.EnableProcMonitorHandling = true;
            Thread loop = StartLoop(ProcessMonitoringHelper.ProcessProcMonitorLogs);
            try
            {
                // A second instance of the same path starts, so stopping the first still leaves
                // one running. No notification may come within 1 s.
                ProcessMonitoringHelper.ProcMonitorLogs.Add(new ProcMonitorLogInfo { Pid = 999999, ProcessPath = path, SessionID = first.SessionId, State = PROCSTATE.PROC_STARTED });
                ProcessMonitoringHelper.ProcMonitorLogs.Add(new ProcMonitorLogInfo { Pid = first.Id, ProcessPath = path, State = PROCSTATE.PROC_STOPPED });
                Assert.False(NotificationHelper.NotificationInfos.TryTake(out _, 1000));

                // The last instance stops, so a notification must arrive within 5 s, and its
                // message must start with the path.
                ProcessMonitoringHelper.ProcMonitorLogs.Add(new ProcMonitorLogInfo { Pid = 999999, ProcessPath = path, State = PROCSTATE.PROC_STOPPED });
                Assert.True(NotificationHelper.NotificationInfos.TryTake(out NotificationInfo notification, 5000));
                Assert.StartsWith(path, notification.Message);
            }
            finally
            {
                ProcessMonitoringHelper.EnableProcMonitorHandling = false;
                // The flag goes false first, then the null entry wakes the loop blocked on the
                // queue, and it ends; Join checks this within 10 s.
                ProcessMonitoringHelper.ProcMonitorLogs.Add(null);
                Assert.True(loop.Join(10000));
                TestHelper.Stop(first);
            }
        }

        [Fact]
        public void MissingCriticalProcessOrUnknownClientSessionIsNotRunning()
        {
            // A path with no running process counts as not running and queues one notification.
            // The title keeps its trailing space.
            Assert.False(ProcessMonitoringHelper.IsAllProcessRunning(CriticalProcess("/no/such/application")));
            Assert.True(NotificationHelper.NotificationInfos.TryTake(out NotificationInfo notification));
            Assert.Equal("Critical Application Not Running ", notification.Title);
            Assert.StartsWith("/no/such/application", notification.Message);

            // Without a known client pid or session, the check fails and queues no notification.
            ProcessMonitoringHelper.HySecurePID = null;
            ProcessMonitoringHelper.HySecureClientSessionID = null;
            Assert.False(ProcessMonitoringHelper.IsAllProcessRunning(CriticalProcess("/bin/sleep")));
            Assert.Empty(NotificationHelper.NotificationInfos);
        }

        [Fact]
        public void AppCtrlLogsAreRoutedToNotificationAndArsQueues()
        {
            AppCtrlNotificationHelper.EnableNotification = true;
            AppCtrlArsLogsHelper.EnableLogging = true;
            LogCollectionHelper.EnableLogsHandling = true;
            Thread loop = StartLoop(LogCollectionHelper.ProcessAppCtrlLogs);

            var log = new AppCtrlLogInfo { Pid = 12, ProcessPath = "/apps/blocked", Action = ACTION.BLOCK_EXECUTION };
            LogCollectionHelper.AppCtrlLogs.Add(log);

            Assert.True(AppCtrlNotificationHelper.NotificationLogs.TryTake(out AppCtrlLogInfo notified, 5000));
            Assert.True(AppCtrlArsLogsHelper.ArsLogs.TryTake(out AppCtrlLogInfo reported, 5000));
            // One log reaches both queues as the same object, not as copies.
            Assert.Same(log, notified);
            Assert.Same(log, reported);

            // Ending the loop with the flag off and a null entry also turns off notification and
            // ARS logging and passes a null into each downstream queue.
            LogCollectionHelper.EnableLogsHandling = false;
            LogCollectionHelper.AppCtrlLogs.Add(null);
            Assert.True(loop.Join(5000));
            Assert.False(AppCtrlNotificationHelper.EnableNotification);
            Assert.False(AppCtrlArsLogsHelper.EnableLogging);
            Assert.True(AppCtrlNotificationHelper.NotificationLogs.TryTake(out notified) && notified == null);
            Assert.True(AppCtrlArsLogsHelper.ArsLogs.TryTake(out reported) && reported == null);
        }

        [Fact]
        public void BlockedApplicationsBecomeOneNotificationPerPath()
        {
            AppConfiguration.AppCtrlNotificationWaitTime = 1;
            AppCtrlNotificationHelper.EnableNotification = true;
            Thread loop = StartLoop(AppCtrlNotificationHelper.ProcessNotificationLogs);
            try
            {
                // Two blocked logs for /apps/a must give a single notification, and the allowed
                // /apps/c must give none.
                foreach (var path in new[] { "/apps/a", "/apps/a", "/apps/b" })
                {
                    AppCtrlNotificationHelper.NotificationLogs.Add(new AppCtrlLogInfo { ProcessPath = path, Action = ACTION.BLOCK_EXECUTION, ReasonCode = REASONCODE.BLOCKED_WITH_EXECUTABLE_MATCH });
                }
                AppCtrlNotificationHelper.NotificationLogs.Add(new AppCtrlLogInfo { ProcessPath = "/apps/c", Action = ACTION.ALLOW_EXECUTION });

                var notifications = new List<NotificationInfo>();
                // Collects until 3 s pass with nothing new.
                while (NotificationHelper.NotificationInfos.TryTake(out NotificationInfo notification, 3000))
                {
                    notifications.Add(notification);
                }
                // The first line of each message, up to '\r', is the path.
                Assert.Equal(new[] { "/apps/a", "/apps/b" }, notifications.Select(x => x.Message.Split('\r')[0]));
                Assert.All(notifications, x => Assert.EndsWith("Blocked to execute, as process matched with executable path", x.Message));

                // With ShowNotifications at 0, a blocked log gives no notification.
                AppConfiguration.ShowNotifications = 0;
                AppCtrlNotificationHelper.NotificationLogs.Add(new AppCtrlLogInfo { ProcessPath = "/apps/d", Action = ACTION.BLOCK_EXECUTION });
                Assert.False(NotificationHelper.NotificationInfos.TryTake(out _, 3000));
            }
            finally
            {
                // Restores the shared static settings for later tests, then ends the loop the same
                // way as the other tests.
                AppConfiguration.ShowNotifications = 1;
                AppCtrlNotificationHelper.EnableNotification = false;
                AppCtrlNotificationHelper.NotificationLogs.Add(null);
                Assert.True(loop.Join(5000));
            }
        }

        [Fact]
        public void NotificationDialogShowsItsTextsAndClosesItself()
        {
            // With a display time of 1, the dialog must close itself: no sooner than 900 ms after
            // the thread starts and within 15 s.
            AppConfiguration.ShowNotificationMessageDialogTime = 1;
            var texts = new List<string>();
            System.Drawing.Image image = null;
            var dialog = new Thread(() =>
            {
                using (var box = new NotificationMessageBox(new NotificationInfo { Title = "Blocked", Message = "/apps/blocked" }))
                {
                    // The labels are read before ShowDialog, in control order: title, then
                    // message.
                    texts.AddRange(box.Controls.OfType<Label>().Select(x => x.Text));
                    image = box.Controls.OfType<PictureBox>().Single().Image;
                    // Blocks until the dialog closes, so the thread ends only when the dialog has
                    // closed itself.
                    box.ShowDialog();
                }
            });
            var watch = Stopwatch.StartNew();
            dialog.Start();

            Assert.True(dialog.Join(15000));
            Assert.InRange(watch.ElapsedMilliseconds, 900, 15000);
            Assert.Equal(new[] { "Blocked", "/apps/blocked" }, texts);
            Assert.NotNull(image);
        }

        [Fact]
        public void FileInfoHasChecksumVersionAndSigner()
        {
            string folder = Path.Combine(Path.GetTempPath(), "security-tests", "signing");
            Directory.CreateDirectory(folder);
            string unsigned = Path.Combine(folder, "unsigned.dll");
            string signed = Path.Combine(folder, "signed.dll");
            string altered = Path.Combine(folder, "altered.dll");
            string text = Path.Combine(folder, "abc.txt");
            File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SOLRAZO.Platform.Logging.dll"), unsigned, true);
            File.WriteAllText(text, "abc");
            File.Delete(signed);
            // A self-signed certificate valid for one day, with a key that has no passphrase, so
            // the signing step needs no input.
            RunCommand("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj \"/CN=Security Tests Signer\" -keyout " + folder + "/key.pem -out " + folder + "/cert.pem");
            RunCommand("osslsigncode", "sign -certs " + folder + "/cert.pem -key " + folder + "/key.pem -in " + unsigned + " -out " + signed);
            byte[] content = File.ReadAllBytes(signed);
            // Flipping every bit of byte 0x200 (512) changes the content after signing, so its
            // Authenticode hash no longer matches.
            content[0x200] ^= 0xFF;
            File.WriteAllBytes(altered, content);

            // Signed by a certificate that isn't trusted
            Assert.Empty(EvteNo.GenericHelper.GetFileInfo(signed).SignedByInfos);

            var signer = new X509Certificate2(Path.Combine(folder, "cert.pem"));
            // Trusting the test certificate as a root makes the signer valid. The finally block
            // removes it again, so later runs start untrusted.
            var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            roots.Open(OpenFlags.ReadWrite);
            roots.Add(signer);
            try
            {
                var signedInfo = EvteNo.GenericHelper.GetFileInfo(signed);

                // MD5 of "abc" is the well-known 900150983cd24fb0d6963f7d28e17f72; the checksum is
                // expected in upper-case hex.
                Assert.Equal("900150983CD24FB0D6963F7D28E17F72", EvteNo.GenericHelper.GetFileInfo(text).Md5Sum);
                Assert.Equal("1.0.0.0", signedInfo.Version);
                Assert.Equal(new[] { "Security Tests Signer" }, signedInfo.SignedByInfos);
                // Even with the root trusted, the altered and the unsigned copy have no signer.
                Assert.Empty(EvteNo.GenericHelper.GetFileInfo(altered).SignedByInfos);
                Assert.Empty(EvteNo.GenericHelper.GetFileInfo(unsigned).SignedByInfos);
                // A blank path gives null rather than an exception.
                Assert.Null(EvteNo.GenericHelper.GetFileInfo(" "));
            }
            finally
            {
                roots.Remove(signer);
                roots.Close();
            }
        }
    }
}
