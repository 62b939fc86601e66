/*
 * Turns manually configured proxy settings into either a URL string or a WebProxy, and any other
 * proxy type yields null from both. GetWebProxy builds a plain http address without credentials
 * and supplies the credentials separately as a NetworkCredential.
 */
using System.Net;
using System.Text;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Extensions
{
    public static partial class ProxyExtensions
    {
        public static string? CompileAddress(
                this ProxySettings proxy,
                bool secure = true,
                bool includeCredentials = true
            )
        {
            if (proxy.Type != ProxyType.ManualSet) return null;
            StringBuilder sb
                = new StringBuilder($"http{(secure ? "s" : "")}://");

            if (includeCredentials && proxy.UseAuthentication)
            {
                if (proxy.Domain.IsNotEmpty()) sb.Append($"{Uri.EscapeDataString(proxy.Domain)}\\");
                sb.Append($"{Uri.EscapeDataString(proxy.Username ?? "")}:{Uri.EscapeDataString(proxy.Password ?? "")}@");
            }

            sb.Append($"{proxy.Address}:{proxy.Port}");

            return sb.ToString();
        }

        public static WebProxy? GetWebProxy(
                this ProxySettings proxy
            )
        {
            string? address = proxy.CompileAddress(secure: false, includeCredentials: false);
            if (address == null) return null;

            // new Uri throws UriFormatException if Address and Port do not form a valid URL.
            WebProxy webProxy = new WebProxy {Address = new Uri(address)};

            if (proxy.UseAuthentication)
            {
                webProxy.Credentials = new NetworkCredential
                                       {
                                           Domain   = proxy.Domain,
                                           Password = proxy.Password,
                                           UserName = proxy.Username
                                       };
            }

            return webProxy;
        }
    }
}
