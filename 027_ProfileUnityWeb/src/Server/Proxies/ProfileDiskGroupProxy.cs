/*
 * One profile disk group assignment, given by its group name and SID.
 */
using ProfileUnity.Public.Interfaces.ProfileDisk;

namespace ProfileUnity.Web.Server.Proxies
{
    public class ProfileDiskGroupProxy : IProfileDiskGroup
    {
        public string Name { get; set; }
        public string Sid { get; set; }
    }
}
