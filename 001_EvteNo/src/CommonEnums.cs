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
        APWL_COMMAND_DATA_CORRUPTED = 4
    }

    public enum Architecture
    {
        unknown,
        _32bit,
        _64bit
    };

    public enum LanguageCode
    {
        Unknown = 0,
        ENGLISH = 409,
        JAPANESE = 411,
    }

    public enum OSFamily
    {
        unknown,
        Windows,
        Linux
    };
    public enum OSType
    {
        Windows_7,
        Windows_8,
        Windows_8_1,
        Windows_10,
        Windows_11,
        Windows_Server_8,
        Windows_Server_12,
        Windows_Server_16,
        Windows_Server_19,
        Windows_Server_22,
        Unknown
    };

}
