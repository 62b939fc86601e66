/*
 * Holds the web console's settings: authentication mode, CAC certificate thumbprints, and details
 * of the current certificate, mirroring ServedCertificateProxy's fields. It also covers SSL and
 * gov-mode switches, port, session and config-lock timeouts, the SAML identity provider and the
 * StartTLS switch.
 */
using ProfileUnity.Public.Enums;
using System;
using System.Collections.Generic;

namespace ProfileUnity.AspNet.Model.Server.Setting
{
    public class WebSettingsProxy
    {
        public string AuthenticationMode { get; set; }
        public HashSet<string> CacCertificateThumbprints { get; set; }
        public string CurrentCertificateHash { get; set; }
        public string CurrentCertificateIssuer { get; set; }
        public string CurrentCertificateSubject { get; set; }
        /// <summary>
        /// DateTime is not nullable, so an unset validity date reads as DateTime.MinValue rather
        /// than null.
        /// </summary>
        public System.DateTime CurrentCertificateNotBefore { get; set; }
        public System.DateTime CurrentCertificateNotAfter { get; set; }
        public string CurrentCertificateSha256Fingerprint { get; set; }
        public bool EnableCacCrlCache { get; set; }
        public bool EnableSsl { get; set; }
        public bool GovMode { get; set; }
        public uint Port { get; set; }
        /// <summary>
        /// Timeouts and port are uint, so negative values cannot be stored.
        /// </summary>
        public uint WebSessionTimeoutInMinutes { get; set; }
        public uint ConfigLockTimeoutInMinutes { get; set; }
        public SamlIdentityProvider SamlIdentityProvider { get; set; }
        public bool UseStartTlsForUserValidation { get; set; }
    }
}
