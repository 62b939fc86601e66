/*
 * Carries Active Directory settings: deployment target path, domain, an overwrite-on-deploy flag
 * and a size limit.
 */
namespace ProfileUnity.Web.Server.Proxies
{
    public class ActiveDirectorySettingsProxy
    {
        public string DeploymentPath { get; set; }
        public string Domain { get; set; }

        public bool OverwriteFileOnDeployment { get; set; }
        public int SizeLimit { get; set; }
    }
}
