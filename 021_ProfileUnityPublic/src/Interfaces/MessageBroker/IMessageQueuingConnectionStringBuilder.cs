/*
 * Connection string builder for RabbitMQ parameters, adding conversion of a RabbitMQ string to
 * EasyNetQ form.
 */
using ProfileUnity.Public.Interfaces.ConnectionString;

namespace ProfileUnity.Public.Interfaces.MessageBroker
{
    public interface IMessageQueuingConnectionStringBuilder : IConnectionStringBuilder<IRabbitConnectionStringParams>
    {
        string RabbitMqToEasyNetQConnectionString(string connectionString);
    }
}
