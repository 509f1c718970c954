using SOLRAZO.Platform.Win32Helper;
using System;
using System.Runtime.InteropServices;

namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// Pulls execution log records from the driver and queues them on LibData.AppCtrlLogInfoBlock.
    /// The handle and event are static, so UnInitialize from any instance closes them for all
    /// instances.
    /// </summary>
    internal class AppCtrlLogInfoHandler
    {
        private static NamedEvent _AppCtrlLogInfoEvent = new NamedEvent(Constants.AppCtrlLogInfoLog, true);
        private bool _MoreRecordExist;

        /// <summary>
        /// Sized for a full wrapper, so one fetch can carry up to
        /// MAX_NUM_OF_LOGS_IN_APP_CTRL_LOG_RECORD records.
        /// </summary>
        private int logBufSize = Marshal.SizeOf(typeof(APPCTRLLOGINFOWRAP));
        /// <summary>
        /// Codes 2050 (hand over the event) and 2051 (fetch logs) must match the driver's
        /// definitions.
        /// </summary>
        private static uint uIOCTL_APP_CTRL_LOG_EVENT_CALLBACK = CtlOperation.uCTL_CODE(Constants.uFILE_DEVICE_UNKNOWN, 2050,
                                                                Constants.uMETHOD_BUFFERED, Constants.uFILE_ANY_ACCESS);

        private uint uIOCTL_GET_APP_CTRL_LOGS = CtlOperation.uCTL_CODE(Constants.uFILE_DEVICE_UNKNOWN, 2051,
                                                                Constants.uMETHOD_BUFFERED, Constants.uFILE_ANY_ACCESS);
        private static Microsoft.Win32.SafeHandles.SafeFileHandle hFileHandle = null;

        public AppCtrlLogInfoHandler()
        {
            LogHelper.Info("Application control Log info structure version used for communication with driver [" + Constants.APP_CTRL_LOG_INFO_STRUCTURE_VERSION + "]");
        }

        /// <summary>
        /// This method  is used to initialize and set the Log event handle. 
        /// </summary>
        public static bool Initialize()
        {
            try
            {
                //Opens the existing file.
                hFileHandle = Win32Methods.CreateFile(Constants.DriverFileName, Constants.uFile_SHARE_READ_WRITE,
                                                     0, System.IntPtr.Zero, Constants.uOPEN_EXISTING, 0, System.IntPtr.Zero);

                if (hFileHandle == null || hFileHandle.IsInvalid)
                {
                    LogHelper.Error(string.Format("RegisterEvent() file handle for _AppCtrlLogInfoEvent is not created, error code [{0}]", Marshal.GetLastWin32Error()));
                    return false;
                }

                // RegisterAppCtrlLogInfoEvent resets the event before handing it over, so the
                // fetch loop first wakes on a driver signal.
                _AppCtrlLogInfoEvent.Set();
                return RegisterAppCtrlLogInfoEvent();
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error occured while registering the _AppCtrlLogInfoEvent [" + ex.Message + "]");
                LogHelper.Debug(string.Format("Error occured while registering the _AppCtrlLogInfoEvent [{0}]", ex));
            }
            return false;
        }

        /// <summary>
        /// This method is to unregister the event handle.
        /// </summary>
        public static void UnInitialize()
        {
            try
            {
                CloseSafeFileHandle();
                _AppCtrlLogInfoEvent.Reset();
                _AppCtrlLogInfoEvent.Close();
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error occured while unregistering the _AppCtrlLogInfoEvent " + ex.Message);
                LogHelper.Debug(string.Format("Error occured while unregistering the _AppCtrlLogInfoEvent {0}", ex));
            }
        }

        /// <summary>
        /// This method is a blocking call which returns when stopping is requested. Caller is expected to run it in a dedicated thread.
        /// </summary>
        public void DownloadAppCtrlLogInfo()
        {
            try
            {
                // Read only between fetches. Each fetch begins by waiting on the event, so setting
                // the flag does not end a wait in progress.
                while (!LibData.IsStopLogEvent)
                {
                    FetchAndUpdateAppCtrlLogInfo();
                }
                LogHelper.Info("App ctrl log Info Event Thread is exiting.");
            }
            catch (Exception ex)
            {
                LogHelper.Error("DownloadAppCtrlLogInfo(): Device Event Thread failed with error: [" + ex.Message + "]");
                LogHelper.Debug(string.Format("DownloadAppCtrlLogInfo(): Device Event Thread failed with error: [{0}]", ex));
            }
            finally
            {
                // Runs after an exception too, closing the shared handle and event.
                UnInitialize();
            }
        }

        /// <summary>
        /// Registers the event to receive the app ctrl Log request from driver
        /// </summary>
        private static bool RegisterAppCtrlLogInfoEvent()
        {
            IntPtr iPtr_eventHandle = IntPtr.Zero;
            try
            {
                if (hFileHandle != null && !hFileHandle.IsInvalid)
                {
                    _AppCtrlLogInfoEvent.Reset();

                    // The driver receives the handle value itself, so the input is exactly pointer
                    // sized: 8 bytes in a 64-bit process.
                    byte[] submitEventByteBuf = GenericHelper.ObjectToByteArray<IntPtr>(_AppCtrlLogInfoEvent.GetEventHandle());

                    uint bytesReturned = 0;
                    iPtr_eventHandle = Marshal.AllocHGlobal(submitEventByteBuf.Length);
                    Marshal.Copy(submitEventByteBuf, 0, iPtr_eventHandle, submitEventByteBuf.Length);

                    IntPtr iPtr = IntPtr.Zero;
                    uint inBufferSize = Convert.ToUInt32(Marshal.SizeOf(typeof(IntPtr)));

                    uint result = Win32Methods.DeviceIoControl(hFileHandle, uIOCTL_APP_CTRL_LOG_EVENT_CALLBACK, iPtr_eventHandle, inBufferSize, iPtr, 0, ref bytesReturned, iPtr);
                    // Any return value other than 1 counts as failure.
                    if (result != 1)
                    {
                        LogHelper.Info(string.Format("RegisterAppCtrlLogInfoEvent() : App ctrl log Info registeration failed Status : [{0}] error code [{1}]", result, Win32Methods.GetLastError()));
                        return false;
                    }
                }
                else
                {
                    LogHelper.Error("RegisterAppCtrlLogInfoEvent() : file handle is null");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("RegisterAppCtrlLogInfoEvent() failed with error: [" + ex.Message + "]");
                LogHelper.Debug(string.Format("RegisterAppCtrlLogInfoEvent() failed with error: [{0}]", ex));
                return false;
            }
            finally
            {
                if (iPtr_eventHandle != System.IntPtr.Zero)
                {
                    //Clearing allocated memory buffer
                    Marshal.FreeHGlobal(iPtr_eventHandle);
                }
            }
            return true;
        }

        /// <summary>
        /// This  method will fetch the app ctrl log information and updates 
        /// </summary>
        private bool FetchAndUpdateAppCtrlLogInfo()
        {
            bool result = false;
            try
            {
                if (hFileHandle != null && !hFileHandle.IsInvalid)
                {
                    // Cleared for each batch so a stale value cannot keep the drain loop going if
                    // processing throws before setting it.
                    _MoreRecordExist = false;
                    _AppCtrlLogInfoEvent.Wait(int.MaxValue);

                    if (_AppCtrlLogInfoEvent.GetEventHandle() != System.IntPtr.Zero)
                    {
                        // Reset before draining so a signal raised mid-drain survives and triggers
                        // the next pass.
                        _AppCtrlLogInfoEvent.Reset();

                        // Repeats while the driver reports more records. A failed call or an empty
                        // reply ends it.
                        do
                        {
                            IntPtr iPtr_LogOutBuf = System.IntPtr.Zero;
                            try
                            {
                                IntPtr iPtr = IntPtr.Zero;
                                // A fresh buffer for each call, freed in the finally even when
                                // processing throws.
                                iPtr_LogOutBuf = Marshal.AllocHGlobal(logBufSize);

                                uint bytesReturned = 0;

                                uint status = Win32Methods.DeviceIoControl(hFileHandle, uIOCTL_GET_APP_CTRL_LOGS, iPtr, 0,
                                                                                          iPtr_LogOutBuf, logBufSize, ref bytesReturned, iPtr);
                                if (status == 0)
                                {
                                    LogHelper.Error(string.Format("FetchAndUpdateAppCtrlLogInfo() failed with error code : [{0}]", Marshal.GetLastWin32Error()));
                                    _MoreRecordExist = false;
                                }
                                else
                                {
                                    UpdateAppCtrlLogInfoQueue(bytesReturned, iPtr_LogOutBuf);
                                    result = true;
                                }
                            }
                            finally
                            {
                                if (iPtr_LogOutBuf != System.IntPtr.Zero)
                                {
                                    Marshal.FreeHGlobal(iPtr_LogOutBuf);
                                }
                            }

                        } while (_MoreRecordExist);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("FetchAndUpdateAppCtrlLogInfo() failed with error: [" + ex.Message + "]");
                LogHelper.Debug(string.Format("FetchAndUpdateAppCtrlLogInfo() failed with error: [{0}]", ex));
            }
            return result;
        }

        /// <summary>
        /// UPdate the app ctrl log in the queue 
        /// </summary>
        private void UpdateAppCtrlLogInfoQueue(uint lpBytesReturned, IntPtr lpOutBuffer)
        {
            try
            {
                if (lpBytesReturned > 0)
                {
                    APPCTRLLOGINFOWRAP appCtrlLogInfoBuff = (APPCTRLLOGINFOWRAP)Marshal.PtrToStructure(lpOutBuffer, typeof(APPCTRLLOGINFOWRAP));

                    LogHelper.Debug(string.Format("App Ctrl log info record received from driver [{0}] moreRecordExist: [{1}] version: [{2}]",
                                        appCtrlLogInfoBuff.count, appCtrlLogInfoBuff.moreRecordExist, appCtrlLogInfoBuff.version));

                    // Only the value 1 continues the drain.
                    if (appCtrlLogInfoBuff.moreRecordExist == 1)
                    {
                        _MoreRecordExist = true;
                    }
                    else
                    {
                        _MoreRecordExist = false;
                    }

                    // A count above the array length throws. The catch below drops the rest of the
                    // batch, and records added before that stay queued.
                    for (int iter = 0; iter < appCtrlLogInfoBuff.count; iter++)
                    {
                        // Date parts are not zero padded and the day comes first, so minutes 7 and
                        // milliseconds 45 print as ":7:" and ":45". The int casts keep the low 32
                        // bits of the 64-bit IDs in the default unchecked context.
                        AppCtrlLogInfo log = new AppCtrlLogInfo
                        {
                            Datetime = string.Format("{0}-{1}-{2} {3}:{4}:{5}:{6}", appCtrlLogInfoBuff.appCtrlLogInfo[iter].Day, appCtrlLogInfoBuff.appCtrlLogInfo[iter].Month,
                                            appCtrlLogInfoBuff.appCtrlLogInfo[iter].Year, appCtrlLogInfoBuff.appCtrlLogInfo[iter].Hours, appCtrlLogInfoBuff.appCtrlLogInfo[iter].Minutes,
                                            appCtrlLogInfoBuff.appCtrlLogInfo[iter].Seconds, appCtrlLogInfoBuff.appCtrlLogInfo[iter].Milliseconds),
                            Pid = (int)appCtrlLogInfoBuff.appCtrlLogInfo[iter].ProcessID,
                            ReasonCode = appCtrlLogInfoBuff.appCtrlLogInfo[iter].ReasonCode,
                            Action = appCtrlLogInfoBuff.appCtrlLogInfo[iter].Action,
                            ProcessPath = DevicePathMapper.GetNormalizePath(GenericHelper.CharToString(appCtrlLogInfoBuff.appCtrlLogInfo[iter].ProcessPath)),
                            Wtsid = (int)appCtrlLogInfoBuff.appCtrlLogInfo[iter].SessionID,
                            ParentPID = (int)appCtrlLogInfoBuff.appCtrlLogInfo[iter].ParentPID
                        };

                        try
                        {
                            // For records blocked by ID, the session is taken from the live
                            // process. If that process has exited, GetProcessById throws
                            // ArgumentException, the catch logs it, and the driver's SessionID
                            // stays.
                            if (log.Action == ACTION.BLOCK_EXECUTION && log.ReasonCode == REASONCODE.ID_BLOCK)
                            {
                                using (System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById(log.Pid))
                                {
                                    if (!(p is null))
                                    {
                                        log.Wtsid = p.SessionId;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            LogHelper.Debug("UpdateAppCtrlLogInfoQueue(): GetProcessById: " + e?.ToString());
                        }

                        // Username and domain are resolved per record from the final session ID,
                        // so the override above changes whose name is logged.
                        UserInfo user = GenericHelper.GetUsernameBySessionId(log.Wtsid, false);
                        log.Username = user.Username;
                        log.Domain = user.DomainName;

                        // Queued in driver order. A throw before this line drops this record and
                        // the rest of the batch.
                        LibData.AppCtrlLogInfoBlock.Add(log);
                    }
                }
                else
                {
                    LogHelper.Debug("UpdateAppCtrlLogInfoQueue() No Logs from driver. reset buffer");
                    _MoreRecordExist = false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("UpdateAppCtrlLogInfoQueue() failed with error: [" + ex.Message + "]");
                LogHelper.Debug(string.Format("UpdateAppCtrlLogInfoQueue() failed with error: [{0}]", ex));
            }
        }

        /// <summary>
        /// Close the file handle.
        /// </summary>
        private static void CloseSafeFileHandle()
        {
            // Errors are logged, not rethrown, so UnInitialize still resets and closes the event.
            if (hFileHandle != null && !hFileHandle.IsInvalid)
            {
                try
                {
                    hFileHandle.Close();
                    hFileHandle.Dispose();
                    hFileHandle.SetHandleAsInvalid();
                }
                catch (Exception e)
                {
                    LogHelper.Error("Error occured while closing the AppCtrlLog file handle [" + e.Message + "]");
                    LogHelper.Debug(string.Format("Error occured while closing the AppCtrlLog file handle [{0}]", e));
                }
            }
        }
    }
}
