using SOLRAZO.Platform.Win32Helper;
using System;
using System.Runtime.InteropServices;

namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// Sends a request to the driver to enable one feature. Each call opens and closes its own
    /// handle.
    /// </summary>
    internal class FeatureControlHandler
    {
        /// <summary>
        /// Control code for enabling a feature, built from function 2049; it must match the code
        /// the driver handles.
        /// </summary>
        private static uint uIOCTL_ENABLE_FEATURE = CtlOperation.uCTL_CODE(Constants.uFILE_DEVICE_UNKNOWN, 2049,
                                                            Constants.uMETHOD_BUFFERED, Constants.uFILE_ANY_ACCESS);
        private static Microsoft.Win32.SafeHandles.SafeFileHandle hFileHandle = null;

        /// <summary>
        /// Returns false if the driver cannot be opened, the call throws, or the driver rejects the
        /// request.
        /// </summary>
        public bool ExecuteOperation(FeaturesEnum feature)
        {
            IntPtr iPtrBuff = System.IntPtr.Zero;
            try
            {
                LogHelper.Debug(string.Format("EnableDriverFeature() Creating file handle for enabling the feature : {0}", feature));

                //Opens the existing file.
                hFileHandle = Win32Methods.CreateFile(Constants.DriverFileName, Constants.uFile_SHARE_READ_WRITE,
                                                      0, System.IntPtr.Zero, Constants.uOPEN_EXISTING, 0, System.IntPtr.Zero);

                if (hFileHandle == null || hFileHandle.IsInvalid)
                {
                    // The last Win32 error is read here, before any other native call can
                    // overwrite it.
                    LogHelper.Error(string.Format("EnableDriverFeature() file handle is not created corrected for feature {0} error code {1}", feature, Marshal.GetLastWin32Error()));
                    return false;
                }

                //Feature control structure object
                FeatureControl featureCtrlObj = new FeatureControl() { feature = feature };

                //convert the data to byte array 
                byte[] submitByteBuf = GenericHelper.ObjectToByteArray<FeatureControl>(featureCtrlObj);

                uint bytesReturned = 0;
                iPtrBuff = Marshal.AllocHGlobal(submitByteBuf.Length);
                Marshal.Copy(submitByteBuf, 0, iPtrBuff, submitByteBuf.Length);

                IntPtr iPtr = IntPtr.Zero;
                // The driver is told the marshaled struct size.
                uint inBufferSize = Convert.ToUInt32(Marshal.SizeOf(featureCtrlObj));

                // No output buffer or overlapped pointer is passed, so the call returns only after
                // the driver finishes.
                uint result = Win32Methods.DeviceIoControl(hFileHandle, uIOCTL_ENABLE_FEATURE, iPtrBuff, inBufferSize, iPtr, 0,
                    ref bytesReturned, iPtr);

                // Only a result of exactly 1 counts as success.
                if (result != 1)
                {
                    LogHelper.Info(string.Format("EnableDriverFeature() : Process control Info failed Status : {0}, error code {1}", result, Win32Methods.GetLastError()));
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("EnableDriverFeature() failed Error : " + ex.Message);
                LogHelper.Debug(string.Format("EnableDriverFeature() failed Error : {0}", ex));
                return false;
            }
            finally
            {
                // This runs on every path: unmanaged memory is freed before the handle is closed.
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
