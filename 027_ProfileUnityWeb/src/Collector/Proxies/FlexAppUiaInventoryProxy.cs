/*
 * Carries one FlexApp UIA inventory row: application and installer names, a hash and an install
 * count.
 */
namespace ProfileUnity.Web.Collector.Proxies
{
    public class FlexAppUiaInventoryProxy
    {
        public string ApplicationName { get; set; }
        public string InstallerName { get; set; }
        public string Hash { get; set; }
        public long Installs { get; set; }
    }
}
