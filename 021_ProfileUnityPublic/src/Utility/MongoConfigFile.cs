/*
 * Holds a MongoDB server configuration as nested plain objects for network, storage, logging,
 * security and replication settings, and renders it as indented JSON through Newtonsoft.Json.
 * Property names serialize exactly as declared, since no naming attributes or serializer settings
 * are applied.
 */
using Newtonsoft.Json;

namespace ProfileUnity.Public.Utility
{
    public class MongoConfigFile
    {
        public Net Net { get; set; }
        public Storage Storage { get; set; }
        public SystemLog SystemLog { get; set; }
        public Security Security { get; set; }
        public Replication Replication { get; set; }

        public override string ToString()
        {
            // With default serializer settings, unset sections are written as null, and unset ints
            // and bools as 0 and false.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class Net
    {
        public int Port { get; set; }
        public string BindIp { get; set; }
        public bool Ipv6 { get; set; }
        /// <summary>
        /// Tls and Ssl carry the same four fields; either, both or neither may be set, and each is
        /// serialized on its own.
        /// </summary>
        public Tls Tls { get; set; }
        public Ssl Ssl { get; set; }
    }

    public class Storage
    {
        public string DbPath { get; set; }
    }

    public class SystemLog
    {
        public string Destination { get; set; }
        public string Path { get; set; }
        public bool LogAppend { get; set; }
    }

    public class Security
    {
        public string Authorization { get; set; }
        public string KeyFile { get;set; }
    }

    public class Replication
    {
        public string ReplSetName { get; set; }
    }

    public class Tls
    {
        public string Mode { get; set; }
        public string CertificateSelector { get; set; }
        public bool AllowConnectionsWithoutCertificates { get; set; }
        public string DisabledProtocols { get; set; }
    }

    public class Ssl
    {
        public string Mode { get; set; }
        public string CertificateSelector { get; set; }
        public bool AllowConnectionsWithoutCertificates { get; set; }
        public string DisabledProtocols { get; set; }
    }
}
