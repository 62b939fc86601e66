/*
 * Describes an available update: its version, release notes and the versions it may upgrade from.
 */
using System.Collections.Generic;

namespace ProfileUnity.Web.Server.Proxies
{
    public class UpdateInformationProxy
    {
        public string Version { get; set; }
        public string Notes { get; set; }
        public IList<string> AllowedUpgrades{ get; set; }
    }
}
