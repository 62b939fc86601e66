// Stand-in for AWSSDK.AWSMarketplaceMetering (not served by NuGet; AWS Marketplace metering is a billing service):
// one hour's usage of a product to be billed.
using System;

namespace Amazon.AWSMarketplaceMetering.Model
{
    public class MeterUsageRequest
    {
        public bool? DryRun { get; set; }

        public string ProductCode { get; set; }

        public DateTime? Timestamp { get; set; }

        public int? UsageQuantity { get; set; }

        public string UsageDimension { get; set; }
    }
}
