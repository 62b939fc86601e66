/*
 * Saveable web server settings: authentication mode, SSL and certificate hashes, Cac thumbprints
 * and CRL caching, client certificate enforcement, SAML identity provider, language, port and
 * timeouts. Each Validate method takes the candidate value as object, and the port has two
 * validators, ValidatePort and ValidateAvailablePort.
 */
#region

using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Manager;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

#endregion

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IWebProuSettings : IProuSettings, ISaveSettings
    { 
        string AuthenticationMode { get; set; }

        /// <summary>
        /// As a HashSet, the set keeps each thumbprint once, and a repeated entry does not add a
        /// second copy.
        /// </summary>
        HashSet<string> CacCertificateThumbprints { get; set; }

        string CertificateHash { get; set; }

        bool EnableCacCrlCache { get; set; }
        bool UseStartTlsForUserValidation { get; set; }
        /// <summary>
        /// Obsolete makes the compiler warn at every use of this property, but it remains part of
        /// the contract.
        /// </summary>
        [Obsolete]
        bool EnableConfigurationModuleFau { get; set; }

        bool EnableSsl { get; set; }

        bool EnforceClientCertificate { get; set; }
        bool GovMode { get; set; }
        string Language { get; set; }

        /// <summary>
        /// The port and both timeouts are uint, so a negative value cannot be stored.
        /// </summary>
        uint Port { get; set; }
        SamlIdentityProvider SamlIdentityProvider { get; set; }
        string UserCertificateHash { get; set; }

        uint WebSessionTimeoutInMinutes { get; set; }
        uint ConfigLockTimeoutInMinutes { get; set; }
        void ValidateAuthenticationMode(object value);

        void ValidateCertificateHash(object value);

        void ValidateEnableSsl(object value);

        void ValidatePort(object value);

        void ValidateAvailablePort(object value);

        void ValidateWebSessionTimeoutInMinutes(object value);
        void ValidateConfigLockTimeoutInMinutes(object value);
    }
}
