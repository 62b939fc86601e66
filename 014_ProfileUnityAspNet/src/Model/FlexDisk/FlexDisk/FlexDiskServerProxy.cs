/*
 * Read-only view over a FlexDiskServer entity exposing its name, address and port; the protected
 * field lets subclasses reach the rest of the entity.
 */
using ProfileUnity.Public.Entities;

namespace ProfileUnity.AspNet.Model.FlexDisk.FlexDisk
{
    internal class FlexDiskServerProxy : EntityProxy
    {
        protected readonly FlexDiskServer FlexDiskServer;

        public FlexDiskServerProxy(FlexDiskServer flexDiskServer) : base(flexDiskServer)
        {
            FlexDiskServer = flexDiskServer;
        }

        public string Name => FlexDiskServer.Name;
        public string Address => FlexDiskServer.Address;
        public int Port => FlexDiskServer.Port;
    }
}
