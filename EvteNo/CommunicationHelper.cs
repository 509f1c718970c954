/*
 * Defines the message record carried between components: an integer command code and a string
 * payload, with the code translated to an AppCommand value when read.
 */
using System.IO.Pipes;
using SOLRAZO.Platform.Logging;
using Newtonsoft.Json;

namespace EvteNo
{
    public class CommunicationData
    {
        /// <summary>
        /// Raw code as received; no range check is applied when it is set.
        /// </summary>
        public int Command { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Codes 1 through 9 map one-to-one to named commands; any other value, such as 0, 10 or a
        /// negative number, yields UNKNOWN rather than throwing.
        /// </summary>
        public AppCommand CommandEnum
        {
            get
            {
                switch (this.Command)
                {
                    case 1:
                        return AppCommand.INITIALIZE_APPWHITELIST_OPERATION;
                    case 2:
                        return AppCommand.UN_INITIALIZE_APPWHITELIST_OPERATION;
                    case 3:
                        return AppCommand.APP_WHITELIST_DATA;
                    case 4:
                        return AppCommand.ARS_CONFIGURATION;
                    case 5:
                        return AppCommand.NOTIFICATION_MESSAGE;
                    case 6:
                        return AppCommand.STOP_APPLICATION;
                    case 7:
                        return AppCommand.UPDATE_SHOW_NOTIFICATION_STATE;
                    case 8:
                        return AppCommand.MONITOR_PROCESS;
                    case 9:
                        return AppCommand.MONITOR_HYSECURE_CLIENT_STATE;
                    default:
                        return AppCommand.UNKNOWN;
                }
            }
        }

    }
}
