// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): this
// program's side as a SAML service provider.
using System.Collections.Generic;

namespace ComponentSpace.Saml2.Configuration
{
    public class LocalServiceProviderConfiguration
    {
        public string Name { get; set; }

        public string AssertionConsumerServiceUrl { get; set; }

        public IList<Certificate> LocalCertificates { get; set; }
    }
}
