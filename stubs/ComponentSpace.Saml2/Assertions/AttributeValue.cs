// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): one value of a
// SAML attribute, as text or as the XML nodes it was sent as.
namespace ComponentSpace.Saml2.Assertions
{
    public class AttributeValue
    {
        public object Data { get; set; }
    }
}
