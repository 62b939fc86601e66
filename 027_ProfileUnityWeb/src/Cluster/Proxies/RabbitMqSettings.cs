/*
 * Plain holder pairing a RabbitMQ cookie with a machine name.
 */
namespace ProfileUnity.Web.Cluster.Proxies
{
    public class RabbitMqSettings
    {
        public string Cookie { get; set; }
        public string MachineName { get; set; }
    }
}
