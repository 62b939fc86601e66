// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): a SAML
// attribute of a signed-in user: its name and values.
using System.Collections.Generic;

namespace ComponentSpace.Saml2.Assertions
{
    public class SamlAttribute
    {
        public string Name { get; set; }

        public IList<AttributeValue> AttributeValues { get; set; } = new List<AttributeValue>();
    }
}
