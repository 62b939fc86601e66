/*
 * Profile disk settings: deployment path, per-group disk settings, overwrite-on-deploy flag and
 * storage type.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Server.Proxies
{
    public class ProfileDiskSettingsProxy
    {
        public string DeploymentPath { get; set; }
        public List<ProfileDiskGroupSettingsProxy> GroupSettings { get; set; }
        public bool OverwriteOnDeploy { get; set; }
        public ProfileDiskStorageType StorageType { get; set; }
    }
}
