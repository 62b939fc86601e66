/*
 * Holds a username and password pair for a FlexDisk host.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.Web.FlexDisk.Proxies
{
    public class FlexDiskHostCredentials : IHostCredentials
    {
        public string Password { get; set; }
        public string Username { get; set; }
    }
}
