/*
 * Message queuing settings: communication type, connection string, deployment path and whether to
 * overwrite on deploy.
 */
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Server.Proxies
{
    public class MessageQueuingSettingsProxy
    {
        public CommunicationType CommunicationType { get; set; }
        public string ConnectionString { get; set; }
        public string DeploymentPath { get; set; }
        public bool OverwriteOnDeploy { get; set; }
    }
}
