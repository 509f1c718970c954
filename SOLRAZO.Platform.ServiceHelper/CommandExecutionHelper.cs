/*
 * Runs one command line through "cmd.exe /c" with a hidden window and captures its stdout, stderr
 * and exit code into an ExecuteCMDResponse. A run counts as failed when the exit code is above
 * zero or stderr has any text. In that case the captured fields stay filled, ResponseCode stays -1
 * and the message carries the error. On success ResponseMessage holds the command's output.
 */
using SOLRAZO.Platform.ServiceHelper.Models;
using System;
using System.Diagnostics;

namespace SOLRAZO.Platform.ServiceHelper
{
    /// <summary>
    /// CommandExecutionHelper Class
    /// </summary>
    public class CommandExecutionHelper
    {
        #region Public Methods

        /// <summary>
        /// To execute CMD command
        /// </summary>
        /// <param name="command"></param>
        /// <param name="IsWaitForExit"></param>
        /// <returns></returns>
        public static ExecuteCMDResponse ExecuteCMDCommand(string command, bool IsWaitForExit = true)
        {
            var response = new ExecuteCMDResponse
            {
                ResponseCode = -1,
                ResponseMessage = "ExecuteCMDCommand(): " + ServiceHelperConstant.MSG_INVALIDINPUT
            };
            if (string.IsNullOrWhiteSpace(command))
            {
                return response;
            }

            try
            {
                // The command text is appended after "/c" unchanged, so callers must check any
                // values they join into it.
                var process = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + command)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                });

                // Read both outputs while the command runs, so that it never waits on a full pipe
                var output = process.StandardOutput.ReadToEndAsync();
                // Reading stderr asynchronously alongside stdout keeps either pipe from filling
                // and blocking the child.
                var error = process.StandardError.ReadToEndAsync();

                if (IsWaitForExit)
                {
                    process.WaitForExit();
                }

                // Output and Error are stored before the failure test, so a failed run still
                // returns what the command printed.
                response.Output = output.Result;
                response.Error = error.Result;
                response.ExitCode = process.ExitCode;
                process.Close();

                // Exit code 1 with empty stderr fails, exit code 0 with a warning on stderr also
                // fails, and a negative exit code with empty stderr passes.
                if (response.ExitCode > 0 || !string.IsNullOrEmpty(response.Error))
                {
                    throw new Exception(response.Error + Environment.NewLine + response);
                }

                process = null;
                //Everything goes well
                response.ResponseCode = 0;
                response.ResponseMessage = response.Output;
            }
            catch (Exception ex)
            {
                response.ResponseMessage = "Execute CMD Command failed. Exception: " + ex.Message;
            }

            return response;
        }
        #endregion
    }
}
