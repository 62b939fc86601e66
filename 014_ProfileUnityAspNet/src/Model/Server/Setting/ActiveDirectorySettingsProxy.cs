/*
 * Holds Active Directory settings: deployment path, domain, an overwrite-on-deploy switch and an
 * integer size limit.
 */
namespace ProfileUnity.AspNet.Model.Server.Setting
{
    public class ActiveDirectorySettingsProxy
    {
        public string DeploymentPath { get; set; }
        public string Domain { get; set; }
        public bool OverwriteFileOnDeployment { get; set; }
        public int SizeLimit { get; set; }
    }
}
