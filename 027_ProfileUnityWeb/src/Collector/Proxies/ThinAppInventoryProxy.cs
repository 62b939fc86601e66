/*
 * Inventory row for one ThinApp; ApplicationName returns the file name from the ThinApp path and
 * ignores any value written to it.
 */
using System.IO;

namespace ProfileUnity.Web.Collector.Proxies
{
    public class ThinAppInventoryProxy
    {
        public long Devices { get; set; }
        public long Users { get; set; }
        public string ApplicationName { get => Path.GetFileName(ThinApp); set { } }
        public string ThinApp { get; set; }
        public string Hash { get; set; }
    }
}
