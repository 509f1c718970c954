namespace SOLRAZO.Platform.ServiceHelper.Models
{
    /// <summary>
    /// Result of an operation: ResponseCode 0 on success, -1 on failure
    /// </summary>
    public class WinResponseBase
    {
        /// <summary>
        /// 0 on success, -1 on failure or invalid input.
        /// </summary>
        public int ResponseCode { get; set; }

        public string ResponseMessage { get; set; }
    }

    public class ExecuteCMDResponse : WinResponseBase
    {
        public string Output { get; set; }

        public string Error { get; set; }

        /// <summary>
        /// Raw process exit code. A value above 0 makes the call fail.
        /// </summary>
        public int ExitCode { get; set; }
    }

    public class InstallCertificateResponse : WinResponseBase
    {
        public string ServerHash { get; set; }
    }
}
