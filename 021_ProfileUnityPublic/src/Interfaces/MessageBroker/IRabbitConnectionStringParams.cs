/*
 * RabbitMQ connection parameters, extending the shared ones with a virtual host and an SSL flag.
 */
using ProfileUnity.Public.Interfaces.ConnectionString;

namespace ProfileUnity.Public.Interfaces.MessageBroker
{
    public interface IRabbitConnectionStringParams : IConnectionStringParams
    {
        string VHost { get; set; }
        bool UseSsl { get; set; }
    }
}
