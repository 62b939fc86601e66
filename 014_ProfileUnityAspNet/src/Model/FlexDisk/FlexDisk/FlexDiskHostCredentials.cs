/*
 * Username and password pair implementing IHostCredentials, with no logic of its own.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.AspNet.Model.FlexDisk.FlexDisk
{
    public class FlexDiskHostCredentials : IHostCredentials
    {
        public string Password { get; set; }
        public string Username { get; set; }
    }
}
