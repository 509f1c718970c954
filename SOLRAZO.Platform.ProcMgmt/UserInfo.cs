/*
 * User and domain names resolved for a session, used in block logs.
 */
namespace SOLRAZO.Platform.ProcMgmt
{
    internal class UserInfo
    {
        public string Username { get; set; }

        public string DomainName { get; set; }

        public int wtsid { get; set; }
    }
}
