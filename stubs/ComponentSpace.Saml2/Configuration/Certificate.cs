// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): a certificate
// named by thumbprint, or given as its base64 text (String) as metadata carries it.
namespace ComponentSpace.Saml2.Configuration
{
    public class Certificate
    {
        public string Thumbprint { get; set; }

        public string String { get; set; }
    }
}
