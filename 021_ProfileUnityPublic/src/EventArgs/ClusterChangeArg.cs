/*
 * Event data carrying the cluster configuration before and after a change, plus a success flag;
 * all three are set once in the constructor and cannot be reassigned from outside.
 */
using ProfileUnity.Public.Interfaces.Cluster;
using System;

namespace ProfileUnity.Public.EventArgs
{
    public class ClusterChangeArg : System.EventArgs
    {
        public ClusterChangeArg(IClusterConfiguration previous, IClusterConfiguration current, bool success)
        {
            PreviousClusterConfiguration = previous;
            CurrentClusterConfiguration = current;
            Success = success;
        }

        public IClusterConfiguration PreviousClusterConfiguration { get; private set; }
        public IClusterConfiguration CurrentClusterConfiguration { get; private set; }
        public bool Success { get; private set; }
    }
}
