// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): a partner
// identity provider as configured or read from its metadata.
using System.Collections.Generic;

namespace ComponentSpace.Saml2.Configuration
{
    public class PartnerIdentityProviderConfiguration
    {
        public string Name { get; set; }

        public bool SignAuthnRequest { get; set; }

        public string SingleSignOnServiceUrl { get; set; }

        public string SingleLogoutServiceUrl { get; set; }

        public IList<Certificate> PartnerCertificates { get; set; }

        public bool DisableInResponseToCheck { get; set; }

        public bool WantAssertionOrResponseSigned { get; set; }
    }
}
