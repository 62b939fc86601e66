// Stand-in for AWSSDK.AWSMarketplaceMetering (not served by NuGet; AWS Marketplace metering is a billing service):
// the refusal when the customer has no subscription to the product.
using Amazon.Runtime;

namespace Amazon.AWSMarketplaceMetering.Model
{
    public class CustomerNotEntitledException : AmazonServiceException
    {
        public CustomerNotEntitledException(string message) : base(message)
        {
        }
    }
}
