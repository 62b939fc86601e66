// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): the service
// provider side of SAML single sign-on and logout.
using System.Threading.Tasks;

namespace ComponentSpace.Saml2
{
    public interface ISamlServiceProvider
    {
        /// <summary>Sends the browser to the identity provider to sign in.</summary>
        Task InitiateSsoAsync();

        /// <summary>Reads the identity provider's response posted to the assertion consumer service.</summary>
        Task<SpSsoResult> ReceiveSsoAsync();

        /// <summary>Sends the browser to the identity provider to sign out.</summary>
        Task InitiateSloAsync(string partnerName, string logoutReason, string relayState);
    }
}
