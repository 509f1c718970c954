/*
 * Shows queued notifications: producers add NotificationInfo items to the shared NotificationInfos
 * queue, and ProcessNotification takes each one and runs its dialog on a separate task, so a
 * blocking ShowDialog never stalls the loop and several dialogs can be open at once.
 */
using SOLRAZO.Platform.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace EvteNo
{
    public class NotificationHelper
    {
        public static BlockingCollection<NotificationInfo> NotificationInfos { get; set; } = new BlockingCollection<NotificationInfo>();

        public static bool EnableNotification { get; set; } = true;

        public static void ProcessNotification()
        {
            // Take blocks on an empty queue and this condition is rechecked only after it returns,
            // so with EnableNotification false the loop drains what remains and exits, while a
            // Take already waiting keeps waiting.
            while (EnableNotification || NotificationInfos.Count > 0)
            {
                var notification = NotificationInfos.Take();
                if (notification != null)
                {
                    var task = Task.Factory.StartNew(() => ShowNotification(notification));
                }
            }
        }

        private static void ShowNotification(NotificationInfo notification)
        {
            if (notification == null)
            {
                return;
            }

            try
            {
                NotificationMessage.NotificationMessageBox message = new NotificationMessage.NotificationMessageBox(notification);
                message.ShowDialog();
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error occured while displaying the message [{JsonConvert.SerializeObject(notification)}], Error : [{e.Message}]");
                Logger.Instance.Debug($"Error occured while displaying the message [{JsonConvert.SerializeObject(notification)}], Error : [{e}]");
            }
        }
    }
}
