/*
 * Assignee contract extended with a settable list of PoolProxy pools.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public interface IAssigneeWithPools : IAssignee
    {
        IList<PoolProxy> Pools { get; set; }
    }
}
