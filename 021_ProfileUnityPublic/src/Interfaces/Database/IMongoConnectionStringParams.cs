/*
 * Mongo-specific connection parameters layered on the generic params: replica set, database,
 * authentication source and an SSL flag.
 */
using ProfileUnity.Public.Interfaces.ConnectionString;

namespace ProfileUnity.Public.Interfaces.Database
{
    public interface IMongoConnectionStringParams : IConnectionStringParams
    {
        string ReplicaSetName { get; set; }

        string DatabaseName { get; set; }

        string AuthenticationSource { get; set; }

        bool UseSsl { get; set; }
    }
}
