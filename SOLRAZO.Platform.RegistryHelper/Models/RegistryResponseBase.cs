using System.Collections.Generic;

namespace SOLRAZO.Platform.RegistryHelper.Models
{
    /// <summary>
    /// Result of a registry operation: ResponseCode 0 on success, -1 on failure
    /// </summary>
    public class RegistryResponseBase
    {
        public int ResponseCode { get; set; }

        public string ResponseMessage { get; set; }
    }

    public class RegistryResponseData : RegistryResponseBase
    {
        /// <summary>
        /// Null whenever ResponseCode is -1.
        /// </summary>
        public string Value { get; set; }
    }

    public class RegistryResponseList : RegistryResponseBase
    {
        /// <summary>
        /// Null on failure. An empty multi-string value gives an empty list with code 0.
        /// </summary>
        public List<string> Values { get; set; }
    }
}
