/*
 * Holds totals and disabled counts for configurations, filters, portabilities and FlexApp packages
 * as four pairs of settable integers, all starting at zero.
 */
namespace ProfileUnity.AspNet.Model.Summary
{
    class SummaryProxy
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
