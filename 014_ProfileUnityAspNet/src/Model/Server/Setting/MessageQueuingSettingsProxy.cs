/*
 * Holds the message-queue communication type, connection string, deployment path and an
 * overwrite-on-deploy switch.
 */
using ProfileUnity.Public.Enums;

namespace ProfileUnity.AspNet.Model.Server.Setting
{
    public class MessageQueuingSettingsProxy
    {
        public CommunicationType CommunicationType { get; set; }
        public string ConnectionString { get; set; }
        public string DeploymentPath { get; set; }
        public bool OverwriteOnDeploy { get; set; }
    }
}
