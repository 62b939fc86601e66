// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): one SAML
// configuration, holding what the caller gives it.
using System.Collections.Generic;

namespace ComponentSpace.Saml2.Configuration
{
    public class SamlConfiguration
    {
        public int Id { get; set; }

        public LocalServiceProviderConfiguration LocalServiceProviderConfiguration { get; set; }

        public IList<PartnerIdentityProviderConfiguration> PartnerIdentityProviderConfigurations { get; set; } = new List<PartnerIdentityProviderConfiguration>();
    }
}
