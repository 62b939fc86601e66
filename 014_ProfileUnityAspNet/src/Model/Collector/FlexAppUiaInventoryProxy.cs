/*
 * Plain settable holder for an application name, an installer name, a hash and a 64-bit install
 * count.
 */
using System.Xml.Serialization;

namespace ProfileUnity.AspNet.Model.Collector
{
    public class FlexAppUiaInventoryProxy
    {
        public string ApplicationName { get; set; }
        public string InstallerName { get; set; }
        public string Hash { get; set; }
        public long Installs { get; set; }
    }
}
