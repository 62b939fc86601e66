/*
 * Describes a virtual machine: its ids, name, inventory path and kind, the datastore it sits on,
 * and the virtual center that manages it.
 */
namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// IVirtualMachine
    /// </summary>
    public interface IVirtualMachine
    {
        string DataStoreMoRef { get; set; }

        string Id { get; set; }

        string InventoryPath { get; set; }

        string Kind { get; set; }

        string MoRef { get; set; }

        string Name { get; set; }

        string Uuid { get; set; }

        string VcId { get; set; }

        string VirtualCenterHost { get; set; }
    }
}
