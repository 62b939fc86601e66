/*
 * Names a host network and gives its managed object reference.
 */
namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    public interface INetwork
    {
        string Name { get; set; }

        string MoRef { get; set; }
    }
}
