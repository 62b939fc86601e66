/*
 * Describes one link in a disk's tree of links, pointing back to its disk, to its parent both as
 * an object and as an id, and listing its children.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.Web.FlexDisk.Proxies
{
    public class Link : ILink
    {
        public string Id { get; set; }

        public IDisk<IVirtualMachine, IMount, ILink, IDiskMirror> Disk { get; set; }

        /// <summary>
        /// Children, Parent and ParentId are set separately, and nothing in this class keeps them
        /// in step.
        /// </summary>
        public IList<ILink> Children { get; set;  }

        public ILink Parent { get; set; }

        public string ParentId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public bool Quiesced { get; set; }

        public bool Memory { get; set; }

        public string Path { get; set; }

        public string UserSid { get; set; }

        public string MoRef { get; set; }

        public string UserName { get; set; }

        public string VmName { get; set; }

        public long FileSizeBytes { get; set; }
    }
}
