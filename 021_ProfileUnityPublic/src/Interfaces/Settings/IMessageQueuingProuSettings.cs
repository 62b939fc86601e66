/*
 * Saveable queuing settings: communication type, a deployment path with an overwrite flag, a
 * machine name, and a connection string exposed both as a property and through a Get/Set method
 * pair.
 */
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IMessageQueuingProuSettings : IProuSettings, ISaveSettings
    {
        CommunicationType CommunicationType { get; set; }

        string ConnectionString { get; set; }

        string DeploymentPath { get; set; }

        bool OverwriteOnDeploy { get; set; }

        string MachineName { get; set; }

        string GetConnectionString();

        void SetConnectionString(string connectionString);
    }
}
