/*
 * Describes an available update: version, notes and the versions allowed to upgrade.
 */
using System.Collections.Generic;

namespace ProfileUnity.AspNet.Model.Server.Update
{
    public class UpdateInformationProxy
    {
        public string Version { get; set; }
        public string Notes { get; set; }

        public IList<string> AllowedUpgrades { get; set; }
    }
}
