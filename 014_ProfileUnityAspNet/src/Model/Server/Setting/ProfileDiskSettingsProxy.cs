/*
 * Holds profile-disk settings: deployment path, overwrite switch, storage type and one
 * ProfileDiskGroupSettingsProxy per group.
 */
using System.Collections.Generic;
using ProfileUnity.AspNet.Model.Server.Deploy;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.AspNet.Model.Server.Setting
{
    public class ProfileDiskSettingsProxy
    {
        public string DeploymentPath { get; set; }
        public List<ProfileDiskGroupSettingsProxy> GroupSettings { get; set; }
        public bool OverwriteOnDeploy { get; set; }
        public ProfileDiskStorageType StorageType { get; set; }
    }
}
