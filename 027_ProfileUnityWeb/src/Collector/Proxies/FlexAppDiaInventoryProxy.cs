/*
 * Carries one FlexApp DIA inventory row: package id, name and a use count.
 */
namespace ProfileUnity.Web.Collector.Proxies
{
    public class FlexAppDiaInventoryProxy
    {
        public string FlexAppPackageId { get; set; }
        public string Name { get; set; }
        public long UseCount { get; set; }
    }
}
