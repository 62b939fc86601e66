// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): the
// certificate loader the host registers. The program calls none of its members, and without an identity provider the
// stand-in signs and verifies nothing, so it has none.
namespace ComponentSpace.Saml2.Metadata.Import
{
    public interface ICertificateImporter
    {
    }
}
