/*
 * Settable record identifying one virtual machine by Id, Name, Uuid and MoRef, together with its
 * datastore, inventory path and the virtual center it belongs to.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.AspNet.Model.FlexDisk.Disk
{
    public class VirtualMachine : IVirtualMachine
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
