/*
 * Describes one link of a disk within a tree: its parent and children, its file path and size, and
 * its user and VM.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class LinkProxy : ILink
    {
        public string Id { get; set; }
        /// <summary>
        /// Typed with interface arguments, so any IDisk built over those interfaces fits here.
        /// </summary>
        public IDisk<IVirtualMachine, IMount, ILink, IDiskMirror> Disk { get; set; }
        /// <summary>
        /// Parent, Children and ParentId are separate fields, and nothing here keeps ParentId equal
        /// to Parent.Id or mirrors a child into its parent's Children.
        /// </summary>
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
