using SOLRAZO.Platform.Win32Helper;
using System;
using System.Runtime.InteropServices;

namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// This class is used to share the process id of this application with the driver.
    /// </summary>
    internal class DriverControlInfoHandler
    {
        /// <summary>
        /// Control code for the driver-info request, built from function 2055; it must match the
        /// code the driver handles for this request.
        /// </summary>
        private static uint uIOCTL_DRIVER_HANDLER_INFO = CtlOperation.uCTL_CODE(Constants.uFILE_DEVICE_UNKNOWN, 2055,
                                                            Constants.uMETHOD_BUFFERED, Constants.uFILE_ANY_ACCESS);
        /// <summary>
        /// Static, so every instance shares one handle; each call opens it and closes it again in
        /// its finally block.
        /// </summary>
        private static Microsoft.Win32.SafeHandles.SafeFileHandle hFileHandle = null;

        /// <summary>
        /// Opens the driver, sends this process id in one buffered request, and closes the driver.
        /// Returns true only if the driver accepts it.
        /// </summary>
        public bool ExecuteOperation()
        {
            // Starts as Zero so the finally block frees memory only if it was allocated.
            IntPtr iPtrBuff = System.IntPtr.Zero;
            try
            {
                LogHelper.Debug("ExecuteOperation() Creating file handle for enabling the driver info handler.");

                //Opens the existing file.
                hFileHandle = Win32Methods.CreateFile(Constants.DriverFileName, Constants.uFile_SHARE_READ_WRITE,
                                                      0, System.IntPtr.Zero, Constants.uOPEN_EXISTING, 0, System.IntPtr.Zero);

                if (hFileHandle == null || hFileHandle.IsInvalid)
                {
                    // The last Win32 error is read here, before any other native call can
                    // overwrite it.
                    LogHelper.Error(string.Format("ExecuteOperation() file handle is not created corrected for driver hanlder info sharing, error code {0}", Marshal.GetLastWin32Error()));
                    return false;
                }

                //Driver handler info structure object
                DriverHandlerInfo driverHandlerInfoObj = new DriverHandlerInfo();
                driverHandlerInfoObj.pid = GenericHelper.GetCurrentProcessID();

                // -1 is the failure value from GetCurrentProcessID, so a process id is never sent
                // as -1.
                if (driverHandlerInfoObj.pid == -1)
                {
                    LogHelper.Error("ExecuteOperation() process id of the application is not extracted correctly.");
                    return false;
                }

                //convert the data to byte array 
                byte[] submitByteBuf = GenericHelper.ObjectToByteArray<DriverHandlerInfo>(driverHandlerInfoObj);

                uint bytesReturned = 0;
                // The request takes a pointer, so the bytes are copied to unmanaged memory, which
                // is freed in the finally block.
                iPtrBuff = Marshal.AllocHGlobal(submitByteBuf.Length);
                Marshal.Copy(submitByteBuf, 0, iPtrBuff, submitByteBuf.Length);

                IntPtr iPtr = IntPtr.Zero;
                uint inBufferSize = Convert.ToUInt32(Marshal.SizeOf(driverHandlerInfoObj));

                // No output buffer is passed (null pointer, size 0) and no overlapped pointer, so
                // the call returns only after the driver finishes.
                uint result = Win32Methods.DeviceIoControl(hFileHandle, uIOCTL_DRIVER_HANDLER_INFO, iPtrBuff, inBufferSize, iPtr, 0,
                    ref bytesReturned, iPtr);

                // Only a result of exactly 1 counts as success.
                if (result != 1)
                {
                    LogHelper.Info(string.Format("ExecuteOperation() : Driver handler Info failed Status : {0}, error code {1}", result, Win32Methods.GetLastError()));
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("ExecuteOperation() failed Error : " + ex.Message);
                LogHelper.Debug(string.Format("ExecuteOperation() failed Error : {0}", ex));
                return false;
            }
            finally
            {
                // This runs on every path, including early returns: the buffer is freed first,
                // then the handle is closed.
                if (iPtrBuff != System.IntPtr.Zero)
                {
                    //Clearing allocated memory buffer
                    Marshal.FreeHGlobal(iPtrBuff);
                }
                CloseSafeFileHandle();
            }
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
                    // Marks the handle invalid, so a later IsInvalid check skips it.
                    hFileHandle.SetHandleAsInvalid();
                }
                catch (Exception e)
                {
                    LogHelper.Error("Error occured while closing the file handle " + e.Message);
                    LogHelper.Debug(string.Format("Error occured while closing the file handle {0}", e));
                }
            }
        }
    }
}
