/*
 * Settable record for one link of a disk that can form a tree: Parent and Children hold object
 * references while ParentId keeps the parent's id, and Disk points back to the owning disk typed
 * by interfaces. Nothing in this class keeps these in step.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;
using System.Collections.Generic;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.AspNet.Model.FlexDisk.Disk
{
    public class Link : ILink
    {
        public string Id { get; set; }
        public IDisk<IVirtualMachine, IMount, ILink, IDiskMirror> Disk { get; set; }
        public IList<ILink> Children { get; set; }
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
