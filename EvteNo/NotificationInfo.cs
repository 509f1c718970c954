/*
 * Declares a two-value notification state and a plain record of title, message and icon path.
 */
namespace EvteNo
{
    public enum NotificationState
    {
        PENDING,
        ACTIVE,
    }

    public class NotificationInfo
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public string IconPath { get; set; }
    }
}
