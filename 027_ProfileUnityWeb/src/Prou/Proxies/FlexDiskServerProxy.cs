/*
 * Wraps a FlexDiskServer so that its Name, Address and Port are read from the entity on each
 * access. The entity also goes to EntityProxy's constructor, and the protected field lets
 * subclasses reach it.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Web.Proxies;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class FlexDiskServerProxy : EntityProxy
    {
        protected readonly FlexDiskServer FlexDiskServer;

        public string Name { get { return FlexDiskServer.Name; } }

        public string Address  { get { return FlexDiskServer.Address; } }

        public int Port { get { return FlexDiskServer.Port; } }

        public FlexDiskServerProxy(FlexDiskServer flexDiskServer) : base(flexDiskServer)
        {
            FlexDiskServer = flexDiskServer;
        }
    }
}
