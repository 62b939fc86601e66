// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): writes this
// program's service provider configuration as metadata for the identity provider.
using System.Threading.Tasks;
using ComponentSpace.Saml2.Configuration;

namespace ComponentSpace.Saml2.Metadata.Export
{
    public interface IConfigurationToMetadata
    {
        Task<EntityDescriptor> ExportAsync(SamlConfiguration configuration);
    }
}
