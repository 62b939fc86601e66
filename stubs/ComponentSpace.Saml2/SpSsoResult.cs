// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): what a
// received sign-in response tells: the user, the user's attributes and the relay state.
using System.Collections.Generic;
using ComponentSpace.Saml2.Assertions;

namespace ComponentSpace.Saml2
{
    public class SpSsoResult
    {
        public string UserID { get; set; }

        public IList<SamlAttribute> Attributes { get; set; } = new List<SamlAttribute>();

        public string RelayState { get; set; }
    }
}
