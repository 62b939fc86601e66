/*
 * Plain counters, a total and a disabled count each for Configuration, Filter, Portability and
 * FlexAppPackage. They are filled by the caller and all default to 0.
 */
namespace ProfileUnity.Web.Prou.Proxies
{
    internal class SummaryProxy
    {
        public int ConfigurationTotal { get; set; }
        public int ConfigurationsDisabled { get; set; }
        public int FilterTotal { get; set; }
        public int FiltersDisabled { get; set; }
        public int PortabilityTotal { get; set; }
        public int PortabilitiesDisabled { get; set; }
        public int FlexAppPackageTotal { get; set; }
        public int FlexAppPackagesDisabled { get; set; }
    }
}
