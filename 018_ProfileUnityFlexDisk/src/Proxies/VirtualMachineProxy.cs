/*
 * Describes one virtual machine: its references, inventory path, kind, name, UUID, and the id and
 * host of its virtual center.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class VirtualMachineProxy : IVirtualMachine
    {
        public string DataStoreMoRef { get; set; }
        public string Id { get; set; }
        public string InventoryPath { get; set; }
        public string Kind { get; set; }
        public string MoRef { get; set; }
        public string Name { get; set; }
        public string Uuid { get; set; }
        public string VcId { get; set; }
        public string VirtualCenterHost { get; set; }
    }
}
