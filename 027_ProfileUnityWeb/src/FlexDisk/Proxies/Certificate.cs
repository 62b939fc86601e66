/*
 * Carries certificate data with its password and an Exportable flag that starts as true.
 */
using ProfileUnity.Public.Interfaces.Certificate;

namespace ProfileUnity.Web.FlexDisk.Proxies
{
    public class Certificate : ICertificate
    {
        public string Data { get; set; }

        public string Password { get; set; }

        public bool Exportable { get; set; } = true;
    }
}
