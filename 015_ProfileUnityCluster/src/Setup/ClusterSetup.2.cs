using System;
using ProfileUnity.Public.Interfaces.Cluster;

namespace ProfileUnity.Cluster.Setup;

public interface IClusterSetup
{
    /// <summary>
    /// The configuration argument is optional and may be null.
    /// </summary>
    void Run(IClusterConfigurationSetup clusterConfiguration = null);
    bool RabbitMQOnly { get; set; }
    bool IsRabbitInstalled { get; set; }
    event EventHandler MongoRestart;
}

public interface IResetClusterSetup : IClusterSetup
{
    /// <summary>
    /// Reset runs with supplied credentials instead of a configuration.
    /// </summary>
    void Run(string username, string password);
}
