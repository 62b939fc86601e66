/*
 * Disk image formats for profile storage: MsVhdImage 0, labeled as a VHDX image, and
 * VmWareVmdkImage 1, labeled as a VMDK image.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum ProfileDiskStorageType
    {
        [EnumDescription(Name = "Microsoft VHDX Image", Description = "")]
        MsVhdImage,

        [EnumDescription(Name = "VMware VMDK Image", Description = "")]
        VmWareVmdkImage
    }
}
