// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service this machine
// lacks): no sign-in is faked; each call fails plainly with a SamlException.
using System.Threading.Tasks;

namespace ComponentSpace.Saml2
{
    public class SamlServiceProvider : ISamlServiceProvider
    {
        private const string NoIdentityProvider = "No SAML identity provider is available: the SAML library is a stand-in.";

        public Task InitiateSsoAsync()
        {
            throw new SamlException(NoIdentityProvider);
        }

        public Task<SpSsoResult> ReceiveSsoAsync()
        {
            throw new SamlException(NoIdentityProvider);
        }

        public Task InitiateSloAsync(string partnerName, string logoutReason, string relayState)
        {
            throw new SamlException(NoIdentityProvider);
        }
    }
}
