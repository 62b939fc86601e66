/*
 * Pairs a group name with its SID as a settable IProfileDiskGroup.
 */
using ProfileUnity.Public.Interfaces.ProfileDisk;

namespace ProfileUnity.AspNet.Model.Server.Deploy
{
    public class ProfileDiskGroupProxy : IProfileDiskGroup
    {
        public string Name { get; set; }
        public string Sid { get; set; }
    }
}
