using Information;
using SOLRAZO.Platform.Logging;
using System.Threading;

namespace EvteNo
{
    public class Program
    {
        public static void Main()
        {
            Logger.Instance.Info($"Starting the {GenericInformation.AppName} [{GenericInformation.AppShortName}]");

            OSInfoHelper.GetOsInfo();
            RegistryHelper.ReadAndUpdateAppConfigHKLM();

            // Notifications run on a background thread so they never keep the process alive;
            // StartServer blocks this thread in its accept loop.
            new Thread(NotificationHelper.ProcessNotification) { IsBackground = true }.Start();

            SocketServer.StartServer();

            // The stop command ends the process once it has answered and un-initialized
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
