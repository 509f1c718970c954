using SOLRAZO.Platform.Win32Helper;
using System;
using System.Runtime.InteropServices;

namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// This class is used to share the Evaluation result to driver with new result format.
    /// </summary>
    internal class AddAppCtrlEvalResultHandler
    {
        /// <summary>
        /// Shared by all instances; opened and closed again within each AddAppCtrlEvalResult call.
        /// </summary>
        private static Microsoft.Win32.SafeHandles.SafeFileHandle hFileHandle = null;
        /// <summary>
        /// Function code 2054 with buffered I/O and any access; the driver must expect this same
        /// control code.
        /// </summary>
        private static uint uIOCTL_APP_CTRL_EVAL_RESULT = CtlOperation.uCTL_CODE(Constants.uFILE_DEVICE_UNKNOWN, 2054,
                                                                Constants.uMETHOD_BUFFERED, Constants.uFILE_ANY_ACCESS);

        /// <summary>
        /// Sends one evaluation result for a process to the driver. It returns false on any
        /// failure, including a missing device, and never throws.
        /// </summary>
        public bool AddAppCtrlEvalResult(string guid, int processID, ACTION action, REASONCODE reason)
        {
            IntPtr iPtrBuff = System.IntPtr.Zero;
            try
            {
                LogHelper.Debug("AddAppCtrlEvalResult() Creating file handle for updating the result for guid [" + guid + "]");

                //Opens the existing file.
                hFileHandle = Win32Methods.CreateFile(Constants.DriverFileName, Constants.uFile_SHARE_READ_WRITE,
                                                      0, System.IntPtr.Zero, Constants.uOPEN_EXISTING, 0, System.IntPtr.Zero);

                // The error code is read right after CreateFile so no later call overwrites it.
                if (hFileHandle == null || hFileHandle.IsInvalid)
                {
                    LogHelper.Error(string.Format("AddAppCtrlEvalResult() file handle is not created corrected for for guid [{0}] error code [{1}]", guid, Marshal.GetLastWin32Error()));
                    return false;
                }

                //app ctrl evaluation result structure object
                APPCTRLEVALRESULT appCtrlEvalResultObj = GetAppCtrlEvalResultObj(guid, processID, action, reason);

                //convert the data to byte array 
                byte[] submitByteBuf = GenericHelper.ObjectToByteArray<APPCTRLEVALRESULT>(appCtrlEvalResultObj);

                uint bytesReturned = 0;
                // The structure bytes are copied to unmanaged memory because DeviceIoControl takes
                // a raw pointer. The memory is freed in finally.
                iPtrBuff = Marshal.AllocHGlobal(submitByteBuf.Length);
                Marshal.Copy(submitByteBuf, 0, iPtrBuff, submitByteBuf.Length);

                IntPtr iPtr = IntPtr.Zero;
                uint inBufferSize = Convert.ToUInt32(Marshal.SizeOf(appCtrlEvalResultObj));

                // No output buffer is passed: a null pointer with size 0.
                uint result = Win32Methods.DeviceIoControl(hFileHandle, uIOCTL_APP_CTRL_EVAL_RESULT, iPtrBuff, inBufferSize, iPtr, 0,
                    ref bytesReturned, iPtr);

                // Any return other than 1 counts as failure.
                if (result != 1)
                {
                    LogHelper.Info(string.Format("AddAppCtrlEvalResult() : Add failed for guid [{0}] Status : [{1}], error code [{2}]", guid, result, Win32Methods.GetLastError()));
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("AddAppCtrlEvalResult() failed for guid [" + guid + "] Error : [" + ex.Message + "]");
                LogHelper.Debug(string.Format("AddAppCtrlEvalResult() failed for guid [{0}] Error : [{1}]", guid, ex));
                return false;
            }
            finally
            {
                // Runs on every path, so the device handle is never left open between calls.
                CloseSafeFileHandle();
                if (iPtrBuff != System.IntPtr.Zero)
                {
                    //Clearing allocated memory buffer
                    Marshal.FreeHGlobal(iPtrBuff);
                }
            }
        }

        /// <summary>
        /// This method prepares the app ctrl evaluation result structure for the driver
        /// </summary>
        private APPCTRLEVALRESULT GetAppCtrlEvalResultObj(string guid, int processID, ACTION action, REASONCODE reason)
        {
            // The guid goes into a fixed-length char array of APP_GUID_SIZE, as the driver
            // structure requires.
            APPCTRLEVALRESULT appCtrlEvalResultObj = new APPCTRLEVALRESULT()
            {
                processID = Convert.ToUInt64(processID),
                action = action,
                reasonCode = reason,
                guid = new char[Constants.APP_GUID_SIZE]
            };
            GenericHelper.UpdateCharArray(appCtrlEvalResultObj.guid, guid);
            return appCtrlEvalResultObj;
        }

        /// <summary>
        /// To Close the file handle
        /// </summary>
        private void CloseSafeFileHandle()
        {
            if (hFileHandle != null && !hFileHandle.IsInvalid)
            {
                try
                {
                    hFileHandle.Close();
                    hFileHandle.Dispose();
                    // Marking the handle invalid makes a second call to this method do nothing.
                    hFileHandle.SetHandleAsInvalid();
                }
                catch (Exception e)
                {
                    LogHelper.Error("AppctrlResult Error occured while closing the file handle [" + e.Message + "]");
                    LogHelper.Debug(string.Format("AppctrlResult Error occured while closing the file handle [{0}]", e));
                }
            }
        }
    }
}
