namespace SOLRAZO.Platform.ServiceHelper
{
    internal class ServiceHelperConstant
    {
        public const int STANDARD_RIGHTS_REQUIRED = 0xF0000;

        /// <summary>
        /// Message that is sent when user has not entered any input
        /// </summary>
        public static string MSG_INVALIDINPUT = "Invalid input provided";

        /// <summary>
        /// Constant for services quering
        /// </summary>
        public const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;

        public const int SERVICE_KERNEL_DRIVER = 0x00000001;

        public const string CaHashKey = "CaHashKey";

        public const string ServerHashKey = "ServerHashKey";

        public static string HelperCommand
        {
            // If this is passed to CommandHelper.HelpWithCommand, it must be even-length hex
            // covering whole 16-byte blocks.
            get { return "<ENCRYPTED_CERTIFICATE_PASSWORD_HEX>"; }
        }
    }
}
