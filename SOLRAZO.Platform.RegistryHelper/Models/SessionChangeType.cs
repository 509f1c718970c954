/*
 * Enumerates six session change kinds, covering lock and unlock as well as connection events.
 */
namespace SOLRAZO.Platform.RegistryHelper.Models
{
    public enum SessionChangeType
    {
        Connect,
        Reconnect,
        Disconnect,
        Lock,
        Logout,
        Unlock
    }
}
