/*
 * Carries the fields for assigning a disk to a named identity, with its pools kept as untyped
 * objects.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class PostAssignmentProxy
    {
        public string DiskId { get; set; }
        public string Name { get; set; }
        public string Sid { get; set; }
        public string Kind { get; set; }
        public string Domain { get; set; }
        public IList<object> Pools { get; set; }
    }
}
