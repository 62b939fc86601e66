/*
 * Identifies a virtual machine by id, UUID and managed object reference, with its name, kind,
 * inventory path, datastore reference, and the vCenter id and host.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.Web.FlexDisk.Proxies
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
