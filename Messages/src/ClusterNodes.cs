using System.Collections.Generic;

namespace Messages
{
    /// <summary>
    /// The cluster's node addresses by group, with the configuration version they belong to.
    /// </summary>
    public class ClusterNodes : ProfileUnityMessage
    {
        public List<List<string>> Nodes { get; set; }

        public long Version { get; set; }
    }
}
