/*
 * Turns proxy settings into a proxy URL string or a configured WebProxy, and returns null unless
 * the type is manually set. GetWebProxy gets its address from CompileAddress with plain http and
 * no credentials, then attaches the decrypted credentials separately.
 */
using System.Net;
using System.Text;
using GARRETEC.Public.Extensions;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Public.Entities.KeyValueTypes
{
    public static class ProxyExtensions
    {
        public static string CompileAddress(this ProxySettings proxy, bool secure = true, bool includeCredentials = true)
        {
            // Every other proxy type yields null, which GetWebProxy passes on as its own null
            // result.
            if (proxy.Type != ProxyType.ManualSet) return null;

            StringBuilder result = new StringBuilder("http" + (secure ? "s" : "") + "://");

            if (includeCredentials && proxy.UseAuthentication)
            {
                if (proxy.Domain.IsNotEmpty()) { result.Append(proxy.Domain + @"\"); }
                // Username and decrypted password are percent-escaped, so characters like @ or : in
                // them do not break the address.
                result.Append(System.Uri.EscapeDataString(proxy.Username ?? "") + ":" + System.Uri.EscapeDataString(proxy.Password.AesDecrypt() ?? "") + "@");
            }

            result.Append($"{proxy.Address}:{proxy.Port}");

            return result.ToString();
        }

        public static WebProxy GetWebProxy(this ProxySettings proxy)
        {
            // The credentials are kept out of the URI here and set through Credentials below
            // instead.
            string proxyAddress = proxy.CompileAddress(false, false);

            if (proxyAddress == null) return null;

            WebProxy webProxy = new WebProxy { Address = new System.Uri(proxyAddress) };

            if (proxy.UseAuthentication)
            {
                webProxy.Credentials = new NetworkCredential
                {
                    Domain = proxy.Domain,
                    Password = proxy.Password.AesDecrypt(),
                    UserName = proxy.Username
                };
            }

            return webProxy;
        }
    }
}
