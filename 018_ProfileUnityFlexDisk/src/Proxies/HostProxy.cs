/*
 * Describes a host by name and reference, with its networks and datastores.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class HostProxy : IHost
    {
        public string Name { get; set; }
        public string MoRef { get; set; }

        /// <summary>
        /// Both lists are typed to interfaces, so they can hold any INetwork or IDatastore
        /// implementation.
        /// </summary>
        public IList<INetwork> Networks { get; set; }
        public IList<IDatastore> Datastores { get; set; }
    }
}
