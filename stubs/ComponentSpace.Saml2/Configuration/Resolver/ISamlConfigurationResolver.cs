// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): the source the
// SAML configuration is read from at run time.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ComponentSpace.Saml2.Configuration.Resolver
{
    public interface ISamlConfigurationResolver
    {
        Task<bool> IsLocalServiceProviderAsync(string configurationName);

        Task<LocalServiceProviderConfiguration> GetLocalServiceProviderConfigurationAsync(string configurationName);

        Task<PartnerIdentityProviderConfiguration> GetPartnerIdentityProviderConfigurationAsync(string configurationName, string partnerName);

        Task<IList<string>> GetPartnerIdentityProviderNamesAsync(string configurationName);
    }
}
