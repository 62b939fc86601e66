// Stand-in for AWSSDK.AWSMarketplaceMetering (not served by NuGet; AWS Marketplace metering is a billing service):
// the metering client's interface.
using System.Threading;
using System.Threading.Tasks;
using Amazon.AWSMarketplaceMetering.Model;

namespace Amazon.AWSMarketplaceMetering
{
    public interface IAmazonAWSMarketplaceMetering
    {
        Task<MeterUsageResponse> MeterUsageAsync(MeterUsageRequest request, CancellationToken cancellationToken = default);
    }
}
