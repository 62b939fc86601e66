/*
 * Cluster configuration: Version, Key, the read-only LocalNode, the Mongo key file contents, and
 * node addresses grouped in lists.
 */
using System;
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Cluster
{
    public interface IClusterConfiguration
    {
        long Version { get; set; }

        string Key { get; set; }

        string LocalNode { get; }

        string MongoDbKeyFileContents { get; set; }

        List<List<string>> GroupedNodeAddresses { get; set; }


    }
}
