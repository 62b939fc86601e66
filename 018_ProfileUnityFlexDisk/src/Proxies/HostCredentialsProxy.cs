/*
 * Holds a username and password pair for host access.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class HostCredentialsProxy : IHostCredentials
    {
        public string Password { get; set; }
        public string Username { get; set; }
    }
}
