// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): the list of
// SAML configurations.
using System.Collections.Generic;

namespace ComponentSpace.Saml2.Configuration
{
    public class SamlConfigurations
    {
        public IList<SamlConfiguration> Configurations { get; set; } = new List<SamlConfiguration>();

        public void Add(SamlConfiguration configuration)
        {
            Configurations ??= new List<SamlConfiguration>();
            Configurations.Add(configuration);
        }
    }
}
