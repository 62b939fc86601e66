/*
 * Extends the lite package proxy with the package Image, read through from the entity, and a
 * UseCount that callers set and that is not taken from the entity.
 */
using ProfileUnity.AspNet.Model.FlexDisk.Disk;
using ProfileUnity.Public.Entities;

namespace ProfileUnity.AspNet.Model.FlexAppPackage
{
    internal class FlexAppPackageProxy : FlexAppPackageLiteProxy
    {
        public FlexAppPackageProxy(ProfileUnity.Public.Entities.FlexAppPackage flexAppPackage) : base(flexAppPackage)
        {
        }

        public string Image => FlexAppPackage.Image;
        public long UseCount { get; set; }
    }
}
