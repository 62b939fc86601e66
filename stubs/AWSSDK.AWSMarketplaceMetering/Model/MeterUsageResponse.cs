// Stand-in for AWSSDK.AWSMarketplaceMetering (not served by NuGet; AWS Marketplace metering is a billing service):
// the id the marketplace records billed usage under.
namespace Amazon.AWSMarketplaceMetering.Model
{
    public class MeterUsageResponse
    {
        public string MeteringRecordId { get; set; }
    }
}
