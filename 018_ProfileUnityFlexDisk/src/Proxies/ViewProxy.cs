/*
 * Holds a view server's host, user, port and id for the IViewCredentials interface.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class ViewProxy : IViewCredentials
    {
        public string Host { get; set; }
        public string User  { get; set; }
        public int Port { get; set; }
        public string Id { get; set; }
    }
}
