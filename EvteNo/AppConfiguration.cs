/*
 * Holds process-wide mutable settings with built-in defaults;
 * RegistryHelper.ReadAndUpdateAppConfigHKLM overwrites the dialog time and notification wait time
 * from the machine registry.
 */
namespace EvteNo
{
    public class AppConfiguration
    {
        public static int ShowNotifications
        {
            get;
            set;
        } = 1;


        public static int ShowNotificationMessageDialogTime
        {
            get;
            set;
        } = 20;

        public static int AppCtrlNotificationWaitTime
        {
            get;
            set;
        } = 1;

    }
}
