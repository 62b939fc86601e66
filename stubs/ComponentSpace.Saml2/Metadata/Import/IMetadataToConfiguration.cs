// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): turns a
// partner's metadata into configuration.
using ComponentSpace.Saml2.Configuration;

namespace ComponentSpace.Saml2.Metadata.Import
{
    public interface IMetadataToConfiguration
    {
        SamlConfiguration Import(EntityDescriptor entityDescriptor);
    }
}
