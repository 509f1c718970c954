using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Processes for the tests to watch or to have closed: copies of /bin/sleep in folders of their own.
    /// </summary>
    internal static class TestHelper
    {
        public static string CopySleep(string folderName)
        {
            string folder = Path.Combine(Path.GetTempPath(), "security-tests", folderName);
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "sleep");
            // The copy is kept between runs, so only the first call for a folder copies the file.
            if (!File.Exists(path))
            {
                File.Copy("/bin/sleep", path);
            }
            return path;
        }

        public static Process StartSleep(string folderName)
        {
            // The "300" argument keeps the process alive for five minutes unless a test stops it.
            var process = Process.Start(new ProcessStartInfo(CopySleep(folderName), "300") { UseShellExecute = false });
            // Gives the process time to start before a test looks for it.
            Thread.Sleep(200);
            return process;
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > until)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        public static void Stop(Process process)
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            // Waiting after Kill makes sure the process is gone before the next test starts.
            process.WaitForExit();
        }
    }
}
