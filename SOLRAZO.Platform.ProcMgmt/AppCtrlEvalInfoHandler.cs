using System;
using System.Runtime.InteropServices;
using SOLRAZO.Platform.Win32Helper;
using System.Threading.Tasks;

namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// Pulls evaluation requests from the driver and starts one evaluation task per record. The
    /// handle and event are static, so UnInitialize from any instance closes them for all
    /// instances.
    /// </summary>
    internal class AppCtrlEvalInfoHandler
    {
        private static NamedEvent _AppCtrlEvalInfoEvent = new NamedEvent(Constants.AppCtrlEvalInfo, true);
        private bool _MoreRecordExist;

        /// <summary>
        /// Sized for a full wrapper, so one fetch can carry up to
        /// MAX_NUM_OF_APP_CTRL_EVAL_INFO_RECORD records.
        /// </summary>
        private int evalBufSize = Marshal.SizeOf(typeof(APPCTRLEVALINFOWRAP));
        /// <summary>
        /// Codes 2052 (hand over the event) and 2053 (fetch records) must match the driver's
        /// definitions. Windows leaves codes from 2048 up to vendors.
        /// </summary>
        private static uint uIOCTL_APP_CTRL_EVAL_EVENT_CALLBACK = CtlOperation.uCTL_CODE(Constants.uFILE_DEVICE_UNKNOWN, 2052,
                                                                Constants.uMETHOD_BUFFERED, Constants.uFILE_ANY_ACCESS);
        private uint uIOCTL_GET_APP_CTRL_EVAL_INFO = CtlOperation.uCTL_CODE(Constants.uFILE_DEVICE_UNKNOWN, 2053,
                                                                Constants.uMETHOD_BUFFERED, Constants.uFILE_ANY_ACCESS);
        private static Microsoft.Win32.SafeHandles.SafeFileHandle hFileHandle = null;

        public AppCtrlEvalInfoHandler()
        {
            LogHelper.Info("Application control evaluation info structure version used for communication with driver [" + Constants.APP_CTRL_EVAL_INFO_STRUCTURE_VERSION + "]");
        }

        /// <summary>
        /// This method  is used to initialize and set the evaluation event handle. 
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
                    LogHelper.Error(string.Format("RegisterEvent() file handle for _AppCtrlEvalInfoEvent is not created, error code [{0}]", Marshal.GetLastWin32Error()));
                    return false;
                }

                // RegisterAppCtrlEvalInfoEvent resets the event before handing it over, so the
                // fetch loop first wakes on a driver signal.
                _AppCtrlEvalInfoEvent.Set();
                return RegisterAppCtrlEvalInfoEvent();
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error occured while registering the _AppCtrlEvalInfoEvent [" + ex.Message + "]");
                LogHelper.Debug(string.Format("Error occured while registering the _AppCtrlEvalInfoEvent [{0}]", ex));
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
                _AppCtrlEvalInfoEvent.Reset();
                _AppCtrlEvalInfoEvent.Close();
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error occured while unregistering the _AppCtrlEvalInfoEvent " + ex.Message);
                LogHelper.Debug(string.Format("Error occured while unregistering the _AppCtrlEvalInfoEvent {0}", ex));
            }
        }

        /// <summary>
        /// This method is a blocking call which returns when stopping is requested. Caller is expected to run it in a dedicated thread.
        /// </summary>
        public void DownloadAppCtrlEvalInfo()
        {
            try
            {
                // The flag is read only between fetches, and each fetch begins by waiting on the
                // event, so setting the flag does not end a wait in progress.
                while (!LibData.IsStopAppCtrlEvalEvent)
                {
                    FetchAndUpdateAppCtrlEvalInfo();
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
                UnInitialize();
            }
        }

        /// <summary>
        /// Registers the event to receive the app ctrl evaluation request from driver
        /// </summary>
        private static bool RegisterAppCtrlEvalInfoEvent()
        {
            IntPtr iPtr_eventHandle = IntPtr.Zero;
            try
            {
                if (hFileHandle != null && !hFileHandle.IsInvalid)
                {
                    _AppCtrlEvalInfoEvent.Reset();

                    // The driver receives the handle value itself, so the input is exactly pointer
                    // sized: 8 bytes in a 64-bit process, 4 in a 32-bit one.
                    byte[] submitEventByteBuf = GenericHelper.ObjectToByteArray<IntPtr>(_AppCtrlEvalInfoEvent.GetEventHandle());

                    uint bytesReturned = 0;
                    iPtr_eventHandle = Marshal.AllocHGlobal(submitEventByteBuf.Length);
                    Marshal.Copy(submitEventByteBuf, 0, iPtr_eventHandle, submitEventByteBuf.Length);

                    IntPtr iPtr = IntPtr.Zero;
                    uint inBufferSize = Convert.ToUInt32(Marshal.SizeOf(typeof(IntPtr)));

                    // Any return value other than 1 counts as failure.
                    uint result = Win32Methods.DeviceIoControl(hFileHandle, uIOCTL_APP_CTRL_EVAL_EVENT_CALLBACK, iPtr_eventHandle, inBufferSize, iPtr, 0, ref bytesReturned, iPtr);
                    if (result != 1)
                    {
                        LogHelper.Info(string.Format("RegisterAppCtrlEvalInfoEvent() : App ctrl eval Info registeration failed Status : [{0}] error code [{1}]", result, Win32Methods.GetLastError()));
                        return false;
                    }
                }
                else
                {
                    LogHelper.Error("RegisterAppCtrlEvalInfoEvent() : file handle is null");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("RegisterAppCtrlEvalInfoEvent() failed with error: [" + ex.Message + "]");
                LogHelper.Debug(string.Format("RegisterAppCtrlEvalInfoEvent() failed with error: [{0}]", ex));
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
        /// This  method will fetch the app ctrl evaluation information and updates 
        /// </summary>
        private bool FetchAndUpdateAppCtrlEvalInfo()
        {
            bool result = false;
            try
            {
                if (hFileHandle != null && !hFileHandle.IsInvalid)
                {
                    // Cleared for each batch so a value left from an earlier batch cannot keep the
                    // drain loop going if processing throws before setting it.
                    _MoreRecordExist = false;
                    _AppCtrlEvalInfoEvent.Wait(int.MaxValue);

                    if (_AppCtrlEvalInfoEvent.GetEventHandle() != System.IntPtr.Zero)
                    {
                        // Reset before draining, not after, so a signal raised mid-drain stays set
                        // and triggers the next pass instead of being erased.
                        _AppCtrlEvalInfoEvent.Reset();

                        // Repeats while the driver reports more records. A failed call or an empty
                        // reply clears the flag.
                        do
                        {
                            IntPtr iPtr_evalOutBuf = System.IntPtr.Zero;
                            try
                            {
                                IntPtr iPtr = IntPtr.Zero;
                                iPtr_evalOutBuf = Marshal.AllocHGlobal(evalBufSize);

                                uint bytesReturned = 0;

                                uint status = Win32Methods.DeviceIoControl(hFileHandle, uIOCTL_GET_APP_CTRL_EVAL_INFO, iPtr, 0,
                                                                                          iPtr_evalOutBuf, evalBufSize, ref bytesReturned, iPtr);
                                if (status == 0)
                                {
                                    LogHelper.Error(string.Format("FetchAndUpdateAppCtrlEvalInfo() failed with error code : [{0}]", Marshal.GetLastWin32Error()));
                                    _MoreRecordExist = false;
                                }
                                else
                                {
                                    StartAppCtrlEvalProcess(bytesReturned, iPtr_evalOutBuf);
                                    result = true;
                                }
                            }
                            finally
                            {
                                if (iPtr_evalOutBuf != System.IntPtr.Zero)
                                {
                                    Marshal.FreeHGlobal(iPtr_evalOutBuf);
                                }
                            }

                        } while (_MoreRecordExist);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("FetchAndUpdateAppCtrlEvalInfo() failed with error: [" + ex.Message + "]");
                LogHelper.Debug(string.Format("FetchAndUpdateAppCtrlEvalInfo() failed with error: [{0}]", ex));
            }
            return result;
        }

        /// <summary>
        /// Starts the evaluation process for the processes which are got eligible for the evaluation.
        /// </summary>
        private void StartAppCtrlEvalProcess(uint lpBytesReturned, IntPtr lpOutBuffer)
        {
            try
            {
                if (lpBytesReturned > 0)
                {
                    APPCTRLEVALINFOWRAP appCtrlEvalInfoBuff = (APPCTRLEVALINFOWRAP)Marshal.PtrToStructure(lpOutBuffer, typeof(APPCTRLEVALINFOWRAP));

                    LogHelper.Debug(string.Format("App Ctrl evaluation info record received from driver [{0}] moreRecordExist: [{1}] version: [{2}]",
                                        appCtrlEvalInfoBuff.count, appCtrlEvalInfoBuff.moreRecordExist, appCtrlEvalInfoBuff.version));

                    // Only the value 1 continues the drain.
                    if (appCtrlEvalInfoBuff.moreRecordExist == 1)
                    {
                        _MoreRecordExist = true;
                    }
                    else
                    {
                        _MoreRecordExist = false;
                    }

                    // A count above the array length throws here. The catch logs it, tasks already
                    // started keep running, and the flag keeps the value set above.
                    for (int iter = 0; iter < appCtrlEvalInfoBuff.count; iter++)
                    {
                        // A new object is made on each pass so each task's lambda captures its own
                        // record.
                        AppCtrlEvalInfo evalInfo = new AppCtrlEvalInfo();
                        // In the default unchecked context these casts keep the low 32 bits of the
                        // 64-bit IDs.
                        evalInfo.Pid = (int)appCtrlEvalInfoBuff.appCtrlEvalInfo[iter].processID;
                        evalInfo.Guid = GenericHelper.CharToString(appCtrlEvalInfoBuff.appCtrlEvalInfo[iter].guid);
                        evalInfo.ProcessPath = DevicePathMapper.GetNormalizePath(GenericHelper.CharToString(appCtrlEvalInfoBuff.appCtrlEvalInfo[iter].processPath));
                        evalInfo.WtsId = (int)appCtrlEvalInfoBuff.appCtrlEvalInfo[iter].sessionID;
                        evalInfo.ParentPID = (int)appCtrlEvalInfoBuff.appCtrlEvalInfo[iter].parentPID;

                        // Not awaited, so records run concurrently in no fixed order. Exceptions
                        // inside Evaluate are not observed here.
                        Task.Factory.StartNew(() => AppCtrlEvalHelper.Evaluate(evalInfo));
                    }
                }
                else
                {
                    LogHelper.Debug("StartAppCtrlEvalProcess() No Logs from driver. reset buffer");
                    _MoreRecordExist = false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("StartAppCtrlEvalProcess() failed with error: [" + ex.Message + "]");
                LogHelper.Debug(string.Format("StartAppCtrlEvalProcess() failed with error: [{0}]", ex));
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
                    LogHelper.Error("Error occured while closing the AppCtrlEvalInfo file handle [" + e.Message + "]");
                    LogHelper.Debug(string.Format("Error occured while closing the AppCtrlEvalInfo file handle [{0}]", e));
                }
            }
        }
    }
}
