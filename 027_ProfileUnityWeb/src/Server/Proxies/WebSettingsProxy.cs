/*
 * Web server and UI settings: authentication mode, CAC certificate thumbprints and CRL cache, SSL
 * certificate details, government banners, UI hiding flags, port, session and config lock
 * timeouts, the SAML identity provider and StartTLS use.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Settings;

namespace ProfileUnity.Web.Server.Proxies
{
    public class WebSettingsProxy
    {
        public string AuthenticationMode { get; set; }
        public HashSet<string> CacCertificateThumbprints { get; set; }
        public string CurrentCertificateHash { get; set; }
        public string CurrentCertificateIssuer { get; set; }
        public bool EnableCacCrlCache { get; set; }
        public bool EnableSecureBannerText { get; set; }
        public bool EnableSsl { get; set; }
        public bool GovMode { get; set; }
        public string GovModeBanner { get; set; }
        public string GovModeLoginBanner { get; set; }
        public bool HideExternalWebLinks { get; set; }
        public bool HideFlexDiskManagement { get; set; }
        public bool HideLwAppCatalog { get; set; }
        /// <summary>
        /// Unsigned, so the port and both timeouts cannot be negative.
        /// </summary>
        public uint Port { get; set; }
        public uint WebSessionTimeoutInMinutes { get; set; }
        public uint ConfigLockTimeoutInMinutes { get; set; }
        public SamlIdentityProvider SamlIdentityProvider { get; set; }
        public bool UseStartTlsForUserValidation { get; set; }

        /// <summary>
        /// Starts as an empty set, so Contains checks on a new instance report nothing hidden and
        /// don't need a null check; being a set, it ignores duplicate codes.
        /// </summary>
        public HashSet<string> HiddenConfigurationModules { get; set; } = new HashSet<string>();
    }
}
