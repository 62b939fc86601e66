// Stand-in for AWSSDK.AWSMarketplaceMetering (not served by NuGet; AWS Marketplace metering is a billing service this
// machine can't reach): it answers unpaid. Every metering call fails with CustomerNotEntitledException unless a test
// sets Entitled itself.
using System;
using System.Threading;
using System.Threading.Tasks;
using Amazon.AWSMarketplaceMetering.Model;

namespace Amazon.AWSMarketplaceMetering
{
    public class AmazonAWSMarketplaceMeteringClient : IAmazonAWSMarketplaceMetering
    {
        /// <summary>
        /// False: no customer is entitled. Only a test's own call sets it; then each metering call is recorded
        /// under a new record id.
        /// </summary>
        public static bool Entitled { get; set; }

        /// <summary>No service is reached, so the region is not used.</summary>
        public AmazonAWSMarketplaceMeteringClient(RegionEndpoint region)
        {
        }

        public Task<MeterUsageResponse> MeterUsageAsync(MeterUsageRequest request, CancellationToken cancellationToken = default)
        {
            if (!Entitled)
            {
                throw new CustomerNotEntitledException($"The customer is not entitled to product {request.ProductCode}: no marketplace subscription is available.");
            }

            return Task.FromResult(new MeterUsageResponse { MeteringRecordId = Guid.NewGuid().ToString() });
        }
    }
}
