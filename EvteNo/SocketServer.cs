/*
 * Runs a loopback TCP command server. StartServer binds a run-time port, writes it to the machine
 * registry, and loops posting one pending accept at a time, gated by the allDone event. Each
 * accepted socket is read in chunks into a StateObject until the text contains <EOM>, and the JSON
 * before the marker is parsed into CommunicationData. ProcessCommand dispatches on the command to
 * ProcMgmtHelper and yields an AppCommandResponse, whose number is sent back as ASCII text before
 * the connection is shut down. A STOP_APPLICATION command ends the accept loop, clears the stored
 * port and exits the process once the reply has been sent.
 */
using EvteNo.Models;
using SOLRAZO.Platform.Logging;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EvteNo
{
    public class SocketServer
    {
        /// <summary>
        /// Checked once per pass of the accept loop; within this class only the STOP_APPLICATION
        /// branch clears it, and being static it is shared by every connection.
        /// </summary>
        private static bool KeepRunning { get; set; } = true;
        /// <summary>
        /// Hand-off between the accept loop and AcceptCallback: the loop resets it and blocks on
        /// it, AcceptCallback sets it as soon as a connection arrives so the next accept can be
        /// posted, and STOP_APPLICATION sets it so a waiting loop wakes and sees KeepRunning false.
        /// </summary>
        public static ManualResetEvent allDone = new ManualResetEvent(false);

        public static void StartServer()
        {
            Thread.CurrentThread.Priority = ThreadPriority.Highest;

            // The port is chosen at run time rather than fixed, which is why the chosen number is
            // written to the registry after binding.
            int portnumber = GenericHelper.AvailablePort();
            if (portnumber == -1)
            {
                Logger.Instance.Error("Available port is not extracted correctly.");
            }

            // Binding to the loopback address means connections are accepted only from the same
            // machine.
            string ipaddress = "127.0.0.1";
            IPAddress localhostip = IPAddress.Parse(ipaddress);
            IPEndPoint localEndPoint = new IPEndPoint(localhostip, portnumber);

            Socket listener = new Socket(localhostip.AddressFamily,
                SocketType.Stream, ProtocolType.Tcp);

            try
            {
                listener.Bind(localEndPoint);
                // Up to 100 connection attempts may queue while earlier ones are being accepted.
                listener.Listen(100);
                Logger.Instance.Info($"Starting socket connection on [{ipaddress}:{portnumber}]");

                // Written only after Bind and Listen have succeeded, so the stored number names a
                // socket that is already listening.
                RegistryHelper.UpdateValueHKLM(RegistryHelper.PortNumberKey, portnumber.ToString());

                while (KeepRunning)
                {
                    // Reset before posting the accept so that a Set left over from the previous
                    // connection cannot make WaitOne return at once.
                    allDone.Reset();
                    Logger.Instance.Debug($"Waiting for a new connection on [{ipaddress}:{portnumber}]");
                    listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);
                    // Returns as soon as a connection is accepted, so the next accept is posted
                    // while the previous connection is still being read on its own callback
                    // thread.
                    allDone.WaitOne();
                }
            }
            catch (Exception ex)
            {
                // Bind, Listen and registry failures land here; after logging, StartServer returns
                // and no further connections are accepted.
                Logger.Instance.Error("Error occured while starting the server [" + ex.Message + "]");
                Logger.Instance.Debug($"Error occured while starting the server [{ex}]");
            }
        }

        /// <summary>
        /// Completion of BeginAccept: signals the loop first so the next accept is not delayed by
        /// this connection, then starts receiving into a new StateObject that belongs to this
        /// connection alone.
        /// </summary>
        public static void AcceptCallback(IAsyncResult ar)
        {
            allDone.Set();

            Socket listener = (Socket)ar.AsyncState;
            Socket handler = listener.EndAccept(ar);

            // Create the state object.
            StateObject state = new StateObject();
            state.workSocket = handler;
            // 1024 is passed as the count, so state.buffer must hold at least 1024 bytes or
            // BeginReceive throws.
            handler.BeginReceive(state.buffer, 0, 1024, 0,
                new AsyncCallback(ReadCallback), state);
        }

        /// <summary>
        /// Runs for each completed receive on a connection, adding the text to state.sb and either
        /// reading again or, once &lt;EOM&gt; is present, parsing, running and answering the
        /// command. For example, if a request arrives as 1024 and then 476 bytes, the first pass
        /// finds no marker and reads again, and the second pass finds it.
        /// </summary>
        public static void ReadCallback(IAsyncResult ar)
        {
            String content = string.Empty;

            // Retrieve the state object and the handler socket
            // from the asynchronous state object.
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.workSocket;

            // Read data from the client socket.
            int bytesRead = 0;
            // A failed EndReceive is logged and leaves bytesRead at 0, so it is handled below like
            // a connection the client closed.
            try
            {
                bytesRead = handler.EndReceive(ar);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error occured while reading the data: [" + ex.Message + "]");
                Logger.Instance.Debug($"Error occured while reading the data: [{ex}]");
            }

            // Only a positive count is appended; chunks are decoded as ASCII, so any byte above
            // 127 becomes '?'.
            if (bytesRead > 0)
            {
                // There  might be more data, so store the data received so far.
                state.sb.Append(Encoding.ASCII.GetString(
                    state.buffer, 0, bytesRead));

                // Check for end-of-file tag. If it is not there, read
                // more data.
                content = state.sb.ToString();
                // The whole accumulated text is searched, so the marker is found even when it is
                // split across two reads.
                if (content.IndexOf("<EOM>") > -1)
                {
                    // All the data has been read from the
                    // client.
                    Logger.Instance.Debug($"Read [{content.Length}] bytes from socket, Data : [{content}]");
                    // A parse failure yields null here, and ProcessCommand turns that into
                    // APWL_COMMAND_DATA_CORRUPTED, so the client still gets a reply.
                    Models.CommunicationData data = GetCommunicationData(content);
                    // The reply is the enum's number as text; for example, APWL_SUCCESS is sent as
                    // "2".
                    int result = (int)ProcessCommand(data);

                    // Send only starts the transfer; SendCallback closes the socket afterwards, so
                    // this connection is not read again.
                    IAsyncResult sendResult = Send(handler, result.ToString());

                    // By this point ProcessCommand has already stopped the accept loop and
                    // uninitialized the driver for this command; the rest of the shutdown happens
                    // here, after the reply has been queued.
                    if(data != null && data.CommandEnum == AppCommand.STOP_APPLICATION)
                    {
                        Logger.Instance.Info("Closing the application as per the command recieved");
                        // Clears the published port before the process exits.
                        RegistryHelper.UpdateValueHKLM(RegistryHelper.PortNumberKey, "");

                        // Let the answer reach the client before the process ends
                        sendResult.AsyncWaitHandle.WaitOne();
                        Environment.Exit(0);
                        Logger.Instance.Info("Application exit command is executed");
                        return;
                    }
                }
                else
                {
                    // Not all data received. Get more.
                    handler.BeginReceive(state.buffer, 0, 1024, 0,
                        new AsyncCallback(ReadCallback), state);
                }
            }
            else
            {
                // The client closed or reset the connection before the end of the command
                handler.Close();
            }
        }

        /// <summary>
        /// Encodes the reply as ASCII, starts an asynchronous send with the socket as the callback
        /// state, and returns the IAsyncResult so the caller can wait for it to finish.
        /// </summary>
        private static IAsyncResult Send(Socket handler, String data)
        {
            // Convert the string data to byte data using ASCII encoding.
            byte[] byteData = Encoding.ASCII.GetBytes(data);

            // Begin sending the data to the remote device.
            return handler.BeginSend(byteData, 0, byteData.Length, 0,
                new AsyncCallback(SendCallback), handler);
        }

        /// <summary>
        /// Completes the send, then shuts down both directions and closes the socket, so each
        /// connection carries one request and its reply; a failure is only logged.
        /// </summary>
        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket handler = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.
                int bytesSent = handler.EndSend(ar);
                Logger.Instance.Debug($"Sent [{bytesSent}] bytes to client.");

                handler.Shutdown(SocketShutdown.Both);
                handler.Close();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error occured while sending the data: [" + ex.Message + "]");
                Logger.Instance.Debug($"Error occured while sending the data: [{ex}]");
            }
        }

        /// <summary>
        /// Removes a trailing &lt;EOM&gt; and deserializes the rest as JSON, turning any exception
        /// into null. For example, {"command":3,"message":"..."}&lt;EOM&gt; becomes Command 3,
        /// which is APP_WHITELIST_DATA, with the message text. The marker is removed only when it
        /// ends the text.
        /// </summary>
        private static Models.CommunicationData GetCommunicationData(string socketData)
        {
            try
            {
                if (socketData.EndsWith("<EOM>"))
                {
                    socketData = socketData.Substring(0, socketData.LastIndexOf("<EOM>"));
                }
                return JsonConvert.DeserializeObject<Models.CommunicationData>(socketData);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error occured while deserilaizing the command data : [" + ex.Message + "]");
                Logger.Instance.Debug($"Error occured while deserilaizing the command data : [{ex}]");
                return null;
            }
        }

        /// <summary>
        /// Maps a parsed request to a response code. Null means the data could not be parsed;
        /// UNKNOWN and undefined numbers give APWL_UNKNOWN_COMMAND; ARS_CONFIGURATION and
        /// NOTIFICATION_MESSAGE report success without doing anything. Every other command calls
        /// ProcMgmtHelper, passing the message where needed, and a true or false result becomes
        /// APWL_SUCCESS or APWL_ERROR.
        /// </summary>
        private static AppCommandResponse ProcessCommand(Models.CommunicationData data)
        {
            if (data == null)
            {
                Logger.Instance.Error("Command data is null, no operation done by application");
                return AppCommandResponse.APWL_COMMAND_DATA_CORRUPTED;
            }

            switch (data.CommandEnum)
            {
                case AppCommand.UNKNOWN:
                    Logger.Instance.Warn($"Unknown command is sent by client, no operation done by application");
                    return AppCommandResponse.APWL_UNKNOWN_COMMAND;
                case AppCommand.INITIALIZE_APPWHITELIST_OPERATION:
                    if (ProcMgmtHelper.InitializeDriver())
                    {
                        return AppCommandResponse.APWL_SUCCESS;
                    }
                    return AppCommandResponse.APWL_ERROR;
                case AppCommand.UN_INITIALIZE_APPWHITELIST_OPERATION:
                    if (ProcMgmtHelper.UnInitializeDriver())
                    {
                        return AppCommandResponse.APWL_SUCCESS;
                    }
                    return AppCommandResponse.APWL_ERROR;
                case AppCommand.APP_WHITELIST_DATA:
                    if (ProcMgmtHelper.StartProcessMgmt(data.Message))
                    {
                        return AppCommandResponse.APWL_SUCCESS;
                    }
                    return AppCommandResponse.APWL_ERROR;
                case AppCommand.ARS_CONFIGURATION:
                    return AppCommandResponse.APWL_SUCCESS;
                case AppCommand.NOTIFICATION_MESSAGE:
                    return AppCommandResponse.APWL_SUCCESS;
                case AppCommand.STOP_APPLICATION:
                    // The accept loop is stopped before the driver is uninitialized; the reply is
                    // still sent, and ReadCallback then exits the process whatever the result.
                    KeepRunning = false;
                    allDone.Set();
                    if(ProcMgmtHelper.UnInitializeDriver())
                    {
                        return AppCommandResponse.APWL_SUCCESS;
                    }
                    return AppCommandResponse.APWL_ERROR;
                case AppCommand.UPDATE_SHOW_NOTIFICATION_STATE:
                    if (ProcMgmtHelper.UpdateNotificationShowState(data.Message))
                    {
                        return AppCommandResponse.APWL_SUCCESS;
                    }
                    return AppCommandResponse.APWL_ERROR;
                case AppCommand.MONITOR_PROCESS:
                    if (ProcMgmtHelper.ProcessAppMonitoring(data.Message))
                    {
                        return AppCommandResponse.APWL_SUCCESS;
                    }
                    return AppCommandResponse.APWL_ERROR;
                case AppCommand.MONITOR_HYSECURE_CLIENT_STATE:
                    if (ProcMgmtHelper.MonitorHySecureClientState(data.Message))
                    {
                        return AppCommandResponse.APWL_SUCCESS;
                    }
                    return AppCommandResponse.APWL_ERROR;
                // Reached for command numbers outside the enum, such as 42, because the Command
                // setter stores them without checking.
                default:
                    return AppCommandResponse.APWL_UNKNOWN_COMMAND;
            }
        }
    }
}
