/*
 * Carries an assignee (user or group identity plus its pools) and exposes its concrete PoolProxy
 * list through the IAssignee interface.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class AssigneeProxy : IAssigneeWithPools
    {
        public string Name { get; set; }
        public string Domain { get; set; }
        public string Kind { get; set; }
        public string Sid { get; set; }
        public string Id { get; set; }

        public IList<PoolProxy> Pools { get; set; }

        IList<IPool> IAssignee.Pools
        {
            get
            {
                // ToList builds a new list on each read, so edits to the returned list never reach
                // Pools, and reading it throws if Pools is null.
                return Pools.ToList<IPool>();
            }
            // Any value assigned through the interface is discarded, so the pools can only be set
            // through the concrete Pools property.
            set { }
        }
    }
}
