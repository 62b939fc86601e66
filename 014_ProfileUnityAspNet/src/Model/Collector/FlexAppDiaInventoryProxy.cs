/*
 * Plain settable holder pairing a package id and a name with a 64-bit use count.
 */
using System.Xml.Serialization;

namespace ProfileUnity.AspNet.Model.Collector
{
    public class FlexAppDiaInventoryProxy
    {
        public string FlexAppPackageId { get; set; }
        public string Name { get; set; }
        public long UseCount { get; set; }
    }
}
