/*
 * Integer codes exchanged with local socket clients: AppCommand values arrive in a request's
 * command field, and the server answers with an AppCommandResponse number.
 */
namespace EvteNo
{
    public enum AppCommand
    {
        UNKNOWN = 0,
        INITIALIZE_APPWHITELIST_OPERATION = 1,
        UN_INITIALIZE_APPWHITELIST_OPERATION = 2,
        APP_WHITELIST_DATA = 3,
        ARS_CONFIGURATION = 4,
        NOTIFICATION_MESSAGE = 5,
        STOP_APPLICATION = 6,
        UPDATE_SHOW_NOTIFICATION_STATE = 7,
        MONITOR_PROCESS = 8,
        MONITOR_HYSECURE_CLIENT_STATE = 9
    }

    public enum AppCommandResponse
    {
        APWL_UNKNOWN_RESPONSE = 0,
        APWL_UNKNOWN_COMMAND = 1,
        APWL_SUCCESS = 2,
        APWL_ERROR = 3,
        /// <summary>
        /// Returned when the received text could not be turned into a command object.
        /// </summary>
        APWL_COMMAND_DATA_CORRUPTED = 4
    }
}
