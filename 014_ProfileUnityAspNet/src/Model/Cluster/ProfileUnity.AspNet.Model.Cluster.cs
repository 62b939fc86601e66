/*
 * Plain data shapes for cluster work: a request to confirm adding a node, a change record that
 * implements IClusterNodeChange with an update kind, certificates and node address, and RabbitMQ
 * cookie settings.
 */
namespace ProfileUnity.AspNet.Model.Cluster {
    public class ClusterAddConfirmRequest {
        public string Address { get; set; }
        public string MachineName { get; set; }
        public string LocalSettings { get; set; }
        public string LocalSettingsSignature { get; set; }
    }

    public class ClusterNodeChanges : ProfileUnity.Public.Interfaces.Cluster.IClusterNodeChange {
        public ProfileUnity.Public.Interfaces.Cluster.UpdateType Update { get; set; }
        public byte[][] Certificates { get; set; }
        public string NodeAddress { get; set; }
    }

    public class RabbitMqSettings {
        public string Cookie { get; set; }
        public string MachineName { get; set; }
    }
  }
