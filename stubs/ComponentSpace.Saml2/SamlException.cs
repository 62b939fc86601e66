// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): the error the
// SAML calls throw.
using System;

namespace ComponentSpace.Saml2
{
    public class SamlException : Exception
    {
        public SamlException(string message) : base(message)
        {
        }
    }
}
