// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): the loader of
// certificates given as text, which the host registers as its ICertificateImporter.
namespace ComponentSpace.Saml2.Metadata.Import
{
    public class CertificateStringImporter : ICertificateImporter
    {
    }
}
