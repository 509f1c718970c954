namespace SOLRAZO.Platform.RegistryHelper.Models
{
    /// <summary>
    /// A value of any key under HKLM
    /// </summary>
    public class ReadBaseRegistry
    {
        /// <summary>
        /// Key path under HKLM
        /// </summary>
        public string KeyPath { get; set; }

        /// <summary>
        /// Name of the value inside KeyPath, not of a subkey.
        /// </summary>
        public string KeyName { get; set; }
    }

    public class SaveBaseRegistry : ReadBaseRegistry
    {
        public string Value { get; set; }
    }

    public class SaveBaseRegistryDWord : ReadBaseRegistry
    {
        /// <summary>
        /// Written as a REG_DWORD.
        /// </summary>
        public int Value { get; set; }
    }

    public class GetBaseRegistryRequest : ReadBaseRegistry
    {
        /// <summary>
        /// Written and answered when the value is missing
        /// </summary>
        public string DefaultValue { get; set; }
    }
}
