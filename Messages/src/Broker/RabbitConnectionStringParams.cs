/*
 * Plain holder for the parts of a broker connection string; GetConnectionStringParams fills it,
 * and BuildConnectionString and GetConnectionConfiguration read it back.
 */
using ProfileUnity.Public.Interfaces.MessageBroker;

namespace Messages.Broker
{
    public class RabbitConnectionStringParams : IRabbitConnectionStringParams
    {
        /// <summary>
        /// Each entry is "host:port".
        /// </summary>
        public string[] Servers { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string VHost { get; set; }

        public bool UseSsl { get; set; }
    }
}
