using System.Collections.Generic;

namespace SOLRAZO.Platform.RegistryHelper.Models
{
    /// <summary>
    /// A value of a component, kept under HKLM\SOFTWARE\Welnetor\ComponentName
    /// </summary>
    public class RegistryRequest
    {
        /// <summary>
        /// Appended to the base path as is. For example, "X" addresses the subkey X, and null
        /// addresses the base key itself.
        /// </summary>
        public string ComponentName { get; set; }

        public string KeyName { get; set; }
    }

    public class SaveRegistryRequest : RegistryRequest
    {
        public string Value { get; set; }
    }

    public class GetRegistryRequest : RegistryRequest
    {
        /// <summary>
        /// Written and answered when the value is missing
        /// </summary>
        public string DefaultValue { get; set; }
    }

    public class SaveRegistryMultiStringRequest : RegistryRequest
    {
        /// <summary>
        /// Stored as REG_MULTI_SZ. A null list makes the save fail with ResponseCode -1.
        /// </summary>
        public List<string> Values { get; set; }
    }

    public class GetRegistryMultiStringRequest : RegistryRequest
    {
    }
}
