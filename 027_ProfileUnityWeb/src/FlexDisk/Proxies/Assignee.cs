/*
 * Holds one assignee's identity fields and its pools as concrete Pool objects, and offers those
 * pools to IAssignee callers as a new IPool list.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Interfaces;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.Web.FlexDisk.Proxies
{
    public class Assignee : IAssigneeWithPools
    {
        IList<IPool> IAssignee.Pools
        {
            // Builds a fresh list on each read, so adding to the returned list does not change
            // Pools.
            get => Pools.ToList<IPool>();
            // Writes through the interface are ignored; set Pools directly instead.
            set { }
        }

        public string Name { get; set; }

        public string Domain { get; set; }

        public string Kind { get; set; }

        public string Sid { get; set; }

        public string Id { get; set; }

        public IList<Pool> Pools { get; set; }
    }
}
