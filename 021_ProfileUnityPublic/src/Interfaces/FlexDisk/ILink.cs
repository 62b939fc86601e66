/*
 * Describes a link on a disk as a node in a tree. Parent and ParentId point up, Children points
 * down, and Disk refers back to the owning disk.
 */
using System;
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// ILink interface
    /// </summary>
    public interface ILink
    {
        IList<ILink> Children { get; set; }

        string Description { get; set; }

        /// <summary>
        /// This uses the base interfaces, which any concrete disk fits because IDisk is covariant.
        /// </summary>
        IDisk<IVirtualMachine, IMount, ILink, IDiskMirror> Disk { get; set; }

        long FileSizeBytes { get; set; }

        string Id { get; set; }

        bool Memory { get; set; }

        string MoRef { get; set; }

        string Name { get; set; }

        ILink Parent { get; set; }

        string ParentId { get; set; }

        string Path { get; set; }

        bool Quiesced { get; set; }

        string UserName { get; set; }

        string UserSid { get; set; }

        string VmName { get; set; }
    }
}
