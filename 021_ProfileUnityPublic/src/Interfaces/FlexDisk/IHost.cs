/*
 * Describes a hypervisor host by name and managed object reference, with its networks and
 * datastores.
 */
namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    public interface IHost
    {
        string Name { get; set; }

        string MoRef { get; set; }

        System.Collections.Generic.IList<INetwork> Networks { get; set; }

        System.Collections.Generic.IList<IDatastore> Datastores { get; set; }
    }
}
