// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): the base a
// program derives its own configuration source from.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ComponentSpace.Saml2.Configuration.Resolver
{
    public abstract class AbstractSamlConfigurationResolver : ISamlConfigurationResolver
    {
        public abstract Task<bool> IsLocalServiceProviderAsync(string configurationName);

        public abstract Task<LocalServiceProviderConfiguration> GetLocalServiceProviderConfigurationAsync(string configurationName);

        public abstract Task<PartnerIdentityProviderConfiguration> GetPartnerIdentityProviderConfigurationAsync(string configurationName, string partnerName);

        public abstract Task<IList<string>> GetPartnerIdentityProviderNamesAsync(string configurationName);
    }
}
