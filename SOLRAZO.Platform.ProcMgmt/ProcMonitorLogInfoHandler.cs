/*
 * Pulls process-monitor log records from the kernel driver and queues them in
 * LibData.ProcMonitorLogInfoBlock. Initialize opens the driver device and registers a named event
 * through one IOCTL. DownloadProcMonitorLogInfo then loops on the calling thread, waiting for the
 * event and draining records through a second IOCTL until the driver reports that none remain. The
 * file handle and event are static and shared by every instance, while _MoreRecordExist belongs to
 * each instance and carries the driver's flag from UpdateProcMonitorLogInfoQueue back to
 * FetchAndUpdateProcMonitorLogInfo. Initialize must succeed before downloading, and the download
 * loop closes the handle and event when it ends.
 */
using SOLRAZO.Platform.Win32Helper;
using System;
using System.Runtime.InteropServices;

namespace SOLRAZO.Platform.ProcMgmt
{
   
    internal class ProcMonitorLogInfoHandler
    {
        /// <summary>
        /// Device handle opened by Initialize and closed by CloseSafeFileHandle; each IOCTL path
        /// first checks that it is non-null and valid.
        /// </summary>
        private static Microsoft.Win32.SafeHandles.SafeFileHandle hFileHandle = null;
        /// <summary>
        /// Named event waited on before each fetch; its handle is sent to the driver at
        /// registration.
        /// </summary>
        private static NamedEvent _ProcMonitoringLogEvent = new NamedEvent(Constants.ProcMonitorLogInfoLog, true);
        /// <summary>
        /// Set from the driver's moreRecordExist flag in each reply, and keeps the drain loop in
        /// FetchAndUpdateProcMonitorLogInfo running.
        /// </summary>
        private bool _MoreRecordExist ;

        /// <summary>
        /// Function 2056 registers the event, with the buffered method and any access, so the
        /// function field adds 2056 x 4 = 8224 to the code.
        /// </summary>
        private static uint uIOCTL_PROC_MONITOR_LOG_EVENT_CALLBACK = CtlOperation.uCTL_CODE(Constants.uFILE_DEVICE_UNKNOWN, 2056, Constants.uMETHOD_BUFFERED, Constants.uFILE_ANY_ACCESS);

        /// <summary>
        /// Output size for one fetch is exactly one wrapper struct, so each call returns at most
        /// one batch of records.
        /// </summary>
        int procMonitorBufSize = Marshal.SizeOf(typeof(PROCMONITORLOGINFOWRAP));

        /// <summary>
        /// Function 2057 fetches one batch of log records into the output buffer.
        /// </summary>
        uint uIOCTL_GET_PROC_MONITOR_LOGS = CtlOperation.uCTL_CODE(Constants.uFILE_DEVICE_UNKNOWN, 2057, Constants.uMETHOD_BUFFERED, Constants.uFILE_ANY_ACCESS);

        public ProcMonitorLogInfoHandler()
        {
            LogHelper.Info("Process monitor Log info structure version used for communication with driver [" + Constants.PROC_MONITOR_LOG_INFO_STRUCTURE_VERSION + "]");
        }

        public static bool Initialize()
        {
            try
            {
                // OPEN_EXISTING with read/write sharing opens the driver's device, which must
                // already be present.
                hFileHandle = Win32Methods.CreateFile(Constants.DriverFileName,
                        Constants.uFile_SHARE_READ_WRITE,
                        0,
                        IntPtr.Zero,
                        Constants.uOPEN_EXISTING,
                        0, IntPtr.Zero);

                // Without a valid handle no event is registered and Initialize returns false.
                if (hFileHandle == null || hFileHandle.IsInvalid)
                {
                    LogHelper.Error("RegisterEvent() file handle for _ProcMonitoringLogEvent is not created, error code ["
                        + Marshal.GetLastWin32Error() + "]");
                    return false;
                }
                // The event is set here and then reset inside RegisterProcMonitorLogInfoEvent
                // before its handle is sent.
                _ProcMonitoringLogEvent.Set();
                return RegisterProcMonitorLogInfoEvent();
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error occured while registering the _ProcMonitoringLogEvent [" + ex.Message + "]");
                LogHelper.Debug(string.Format("Error occured while registering the _ProcMonitoringLogEvent [{0}]", ex.ToString()));
            }
            return false;
        }

        /// <summary>
        /// Closes the file handle before the event; errors are logged, not thrown.
        /// </summary>
        public static void UnInitialize()
        {
            try
            {
                CloseSafeFileHandle();
                _ProcMonitoringLogEvent.Reset();
                _ProcMonitoringLogEvent.Close();
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error occured while unregistering the _ProcMonitoringLogEvent " + ex.Message);
                LogHelper.Debug(string.Format("Error occured while unregistering the _ProcMonitoringLogEvent {0}", ex.ToString()));
            }
        }
        private static bool RegisterProcMonitorLogInfoEvent()
        {
            IntPtr pBuf = IntPtr.Zero;
            try
            {
                if (hFileHandle != null && !hFileHandle.IsInvalid)
                {
                    _ProcMonitoringLogEvent.Reset();

                    // The driver receives the raw handle value. The input size below is the
                    // pointer size: 8 bytes in a 64-bit process and 4 in a 32-bit one.
                    byte[] hEvent = GenericHelper.ObjectToByteArray<IntPtr>(_ProcMonitoringLogEvent.GetEventHandle());
                    uint lpBytesReturned = 0;

                    // Copy handle to buffer
                    pBuf = Marshal.AllocHGlobal(hEvent.Length);
                    // The handle bytes go into unmanaged memory because DeviceIoControl takes a
                    // pointer; the finally block frees it on every path.
                    Marshal.Copy(hEvent, 0, pBuf, hEvent.Length);

                    IntPtr outputBuffer = IntPtr.Zero;
                    UInt32 inputBufferSize = Convert.ToUInt32(Marshal.SizeOf(typeof(IntPtr)));

                    uint status = Win32Methods.DeviceIoControl(hFileHandle,
                                                uIOCTL_PROC_MONITOR_LOG_EVENT_CALLBACK,
                                                pBuf,
                                                inputBufferSize,
                                                outputBuffer,
                                                0,
                                                ref lpBytesReturned,
                                                outputBuffer);

                    // Only a return of exactly 1 counts as registered; no output buffer is used.
                    if (status != 1)
                    {
                        LogHelper.Info(string.Format("RegisterProcMonitorLogInfoEvent() : Process monitor log Info registeration failed Status : [{0}] error code [{1}]", status, Win32Methods.GetLastError()));
                        return false;
                    }
                }
                else
                {
                    LogHelper.Error("RegisterProcMonitorLogInfoEvent() : file handle is null");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("RegisterProcMonitorLogInfoEvent() failed with error: [" + ex.Message + "]");
                LogHelper.Debug(string.Format("RegisterProcMonitorLogInfoEvent() failed with error: [{0}]", ex.ToString()));
                return false;
            }
            finally
            {
                if (pBuf != IntPtr.Zero)
                    Marshal.FreeHGlobal(pBuf);
            }
            return true;
        }

        public void DownloadProcMonitorLogInfo()
        {
            try
            {
                // The stop flag is checked only between fetches, that is, after each wait has
                // returned.
                while (!LibData.IsStopProcMonitorLogEvent)
                {
                    FetchAndUpdateProcMonitorLogInfo();
                }
                LogHelper.Info("Process monitor log Info Event Thread is exiting.");
            }
            catch (Exception ex)
            {
                LogHelper.Error("DownloadProcMonitorLogInfo(): Device Event Thread failed with error: [" + ex.Message + "]");
                LogHelper.Debug(string.Format("DownloadProcMonitorLogInfo(): Device Event Thread failed with error: [{0}]", ex.ToString()));
            }
            finally
            {
                // The handle and event are released whether the loop ends on the stop flag or on
                // an exception.
                UnInitialize();
            }
        }

        private bool FetchAndUpdateProcMonitorLogInfo()
        {
            bool retStatus = false;
            try
            {
                if (hFileHandle != null && !hFileHandle.IsInvalid)
                {
                    // Cleared before waiting, so a failed IOCTL leaves the drain loop after a
                    // single pass.
                    _MoreRecordExist = false;
                    // int.MaxValue milliseconds is about 24.8 days, so in practice this waits
                    // until the event is signaled.
                    _ProcMonitoringLogEvent.Wait(int.MaxValue);
                    // A zero event handle means the event is no longer available, so nothing is
                    // fetched.
                    if (_ProcMonitoringLogEvent.GetEventHandle() != IntPtr.Zero)
                    {
                        // Cleared before the drain rather than after, so a signal raised during
                        // the drain is still pending at the next wait.
                        _ProcMonitoringLogEvent.Reset();
                        do
                        {
                            IntPtr outBufHandle = IntPtr.Zero;
                            try
                            {                                
                                IntPtr inBufHandle = IntPtr.Zero;
                                // A fresh buffer is allocated for each call and freed in the
                                // finally block, even if parsing throws.
                                outBufHandle = Marshal.AllocHGlobal(procMonitorBufSize);
                                uint bytesRead = 0;

                                uint status = Win32Methods.DeviceIoControl(hFileHandle,
                                                                           uIOCTL_GET_PROC_MONITOR_LOGS,
                                                                           inBufHandle,
                                                                           0,
                                                                           outBufHandle,
                                                                           procMonitorBufSize,
                                                                           ref bytesRead,
                                                                           inBufHandle);

                                // Zero means the call failed; the error is logged and the drain
                                // stops for this signal.
                                if (status == 0)
                                {
                                    LogHelper.Error(string.Format("FetchAndUpdateProcMonitorLogInfo() failed with error code : [{0}]", Marshal.GetLastWin32Error()));
                                    _MoreRecordExist = false;
                                }
                                else
                                {
                                    UpdateProcMonitorLogInfoQueue(bytesRead, outBufHandle);
                                    // retStatus becomes true if at least one call in this drain
                                    // succeeded.
                                    retStatus = true;
                                }
                            }
                            finally
                            {
                                if (outBufHandle != IntPtr.Zero)
                                {
                                    Marshal.FreeHGlobal(outBufHandle);
                                }
                            }
                                
                        } while (_MoreRecordExist);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("FetchAndUpdateProcMonitorLogInfo() failed with error: [" + ex.Message + "]");
                LogHelper.Debug(string.Format("FetchAndUpdateProcMonitorLogInfo() failed with error: [{0}]", ex.ToString()));
            }
            return retStatus;
        }

        private void UpdateProcMonitorLogInfoQueue(uint lpBytesReturned, IntPtr lpOutBuffer)
        {
            try
            {
                // Zero bytes means the driver returned nothing, which also ends the drain.
                if (lpBytesReturned > 0)
                {
                    
                    PROCMONITORLOGINFOWRAP logWrap = (PROCMONITORLOGINFOWRAP)Marshal.PtrToStructure(lpOutBuffer, typeof(PROCMONITORLOGINFOWRAP));
                    LogHelper.Debug(string.Format("Process Monitor log info record received from driver [{0}] moreRecordExist: [{1}] version: [{2}]",
                                            logWrap.count, logWrap.moreRecordExist, logWrap.version));
                    // Only the value 1 continues the drain; any other value stops it.
                    if (logWrap.moreRecordExist == 1)
                    {
                        _MoreRecordExist = true;                        
                    }
                    else
                    {
                        _MoreRecordExist = false;                        
                    }

                    // Each of the first count entries becomes one queued record; if one throws,
                    // the records added before it stay queued and the error is logged below.
                    for (int i = 0; i < logWrap.count; i++)
                    {
                        // The time is formatted as day-month-year followed by
                        // hours:minutes:seconds:milliseconds, with no zero padding. The path is
                        // converted from the driver's character array and then mapped to
                        // drive-letter or UNC form by DevicePathMapper.
                        LibData.ProcMonitorLogInfoBlock.Add(new ProcMonitorLogInfo(){
                                Datetime = string.Format("{0}-{1}-{2} {3}:{4}:{5}:{6}", 
                                                                        logWrap.procMonitorLogInfo[i].Day, 
                                                                        logWrap.procMonitorLogInfo[i].Month, 
                                                                        logWrap.procMonitorLogInfo[i].Year, 
                                                                        logWrap.procMonitorLogInfo[i].Hours, 
                                                                        logWrap.procMonitorLogInfo[i].Minutes, 
                                                                        logWrap.procMonitorLogInfo[i].Seconds, 
                                                                        logWrap.procMonitorLogInfo[i].Milliseconds), 
                                Pid = (int)logWrap.procMonitorLogInfo[i].ProcessID,
                                State = logWrap.procMonitorLogInfo[i].State,
                                SessionID = logWrap.procMonitorLogInfo[i].SessionID,
                                ProcessPath = DevicePathMapper.GetNormalizePath(GenericHelper.CharToString(logWrap.procMonitorLogInfo[i].ProcessPath)),

                            });
                    }
                }
                else
                {
                    LogHelper.Debug("UpdateProcMonitorLogInfoQueue() No Logs from driver. reset buffer");
                    _MoreRecordExist = false;
                }


            }
            catch (Exception ex)
            {
                LogHelper.Error("UpdateProcMonitorLogInfoQueue() failed with error: [" + ex.Message + "]");
                LogHelper.Debug(string.Format("UpdateProcMonitorLogInfoQueue() failed with error: [{0}]", ex.ToString()));
            }
        }

        /// <summary>
        /// Close releases the handle, Dispose after it has no further effect, and
        /// SetHandleAsInvalid marks the wrapper as unusable; any exception is logged and swallowed.
        /// </summary>
        private static void CloseSafeFileHandle()
        {
            if (hFileHandle != null && !hFileHandle.IsInvalid)
            {
                try
                {
                    hFileHandle.Close();
                    hFileHandle.Dispose();
                    hFileHandle.SetHandleAsInvalid();
                }
                catch (Exception ex)
                {
                    LogHelper.Error("Error occured while closing the ProcMonitoringLog file handle [" + ex.Message + "]");
                    LogHelper.Debug(string.Format("Error occured while closing the ProcMonitoringLog file handle [{0}]", ex.ToString()));
                }
            }
        }
    }
}
