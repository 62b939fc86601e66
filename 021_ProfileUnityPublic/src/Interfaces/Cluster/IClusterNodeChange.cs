/*
 * Pairs a node address with whether that node was added, removed or changed.
 */
namespace ProfileUnity.Public.Interfaces.Cluster
{
	public interface IClusterNodeChange
	{
		string NodeAddress { get; set; }

        UpdateType Update { get; set; }
    }
}
