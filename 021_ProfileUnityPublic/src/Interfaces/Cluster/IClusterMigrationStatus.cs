/*
 * Status for a remote address. Messages is read-only, so entries are added through AddMessage,
 * alongside the Failed and ErrorMessage values.
 */
using System.Collections.ObjectModel;

namespace ProfileUnity.Public.Interfaces.Cluster
{
    public interface IClusterMigrationStatus
    {
        ReadOnlyCollection<string> Messages { get; }

        string Address { get; set; }

        bool RemoteNodeAddedToCluster { get; set; }

        bool Failed { get; set; }

        string ErrorMessage { get; set; }

        void AddMessage(string message);
    }
}
