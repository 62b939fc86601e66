/*
 * Holds the web console's settings (authentication modes, port, certificate thumbprints, session
 * and lock timeouts, language and security switches) and checks values as they are assigned. The
 * setters for AuthenticationMode, Port and the two timeouts skip validation when the value is
 * unchanged. Otherwise they call the matching Validate method, which throws
 * InvalidConfigurationValueException before the field is stored. Both certificate hashes are
 * validated on every assignment and are marked LocalSetting. Save only raises SaveRequested and
 * then Saved.
 */
using ProfileUnity.Public.Attributes;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System;
using System.Text.RegularExpressions;
using ProfileUnity.Setting.Properties;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Settings;
using EventArgs = ProfileUnity.Public.EventArgs;


using ProfileUnity.Public.Enums;

namespace ProfileUnity.Setting
{
    public class WebProuSettings : IWebProuSettings
    {
        /// <summary>
        /// Static and compiled, so all instances share it. It can use the pattern declared below
        /// because a const is a compile-time value, not a static field set in order.
        /// </summary>
        private static readonly Regex _certHashRegex = new Regex(CERT_HASH_REGEX_PATTERN, RegexOptions.Compiled);
        /// <summary>
        /// The default is the names of the Basic and Ldap flags joined by a comma.
        /// ValidateAuthenticationMode accepts this because Enum.TryParse reads comma-separated
        /// names.
        /// </summary>
        private string _authenticationMode = $"{AuthenticationModeFlag.Basic},{AuthenticationModeFlag.Ldap}";
        private const string CERT_HASH_REGEX_PATTERN = "[A-Fa-f0-9]{40}";
        private string _certificateHash;
        /// <summary>
        /// Defaults are port 8000, a 720-minute session timeout and a 15-minute lock timeout. Field
        /// initializers do not pass through the property validation.
        /// </summary>
        private uint _port = 8000;
        private string _userCertificateHash = string.Empty;
        private uint _webSessionTimeoutInMinutes = 720;
        private uint _configLockTimeoutInMinutes = 15;
        private string _language;

        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            // Handlers run in order on the calling thread. Saved follows with null args and is
            // skipped if a SaveRequested handler throws.
            SaveRequested?.Invoke(this, new EventArgs.DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName = customKeyName });
            Saved?.Invoke(this, null);
        }

        public event EventHandler Saved;
        public event EventHandler<EventArgs.DatabaseKeyValueEventArgs> SaveRequested;

        [GlobalSetting]
        public string AuthenticationMode
        {
            get => _authenticationMode;
            set
            {
                // An unchanged value returns before validation, so a stored value is never
                // re-checked.
                if (_authenticationMode == value)
                    return;
                ValidateAuthenticationMode(value);
                _authenticationMode = value;
            }
        }

        [GlobalSetting]
        public HashSet<string> CacCertificateThumbprints { get; set; }


        [LocalSetting]
        public string CertificateHash
        {
            // Never returns null: an unset or null hash reads as empty.
            get => _certificateHash ?? "";
            set
            {
                // Validated on every assignment, even of the same value. An invalid hash throws
                // and leaves the field as it was.
                ValidateCertificateHash(value);
                _certificateHash = value;
            }
        }

        [GlobalSetting]
        public bool EnableCacCrlCache { get; set; }

        [LegacySetting]
        [Obsolete("This property is obsolete. Use MiscellaneousSettings.HiddenConfigurationModules instead.")]
        public bool EnableConfigurationModuleFau {
            // Both accessors always throw NotImplementedException, so any code that reads or
            // writes this property fails.
            get
            {
                throw new NotImplementedException("This property is obsolete. Use MiscellaneousSettings.HiddenConfigurationModules instead.");
            }
            set
            {
                throw new NotImplementedException("This property is obsolete. Use MiscellaneousSettings.HiddenConfigurationModules instead.");
            }
        }

        [Obsolete("Ssl should always be true and unable to be changed as of Profile Unity 6.8.6")]
        [GlobalSetting]
        public bool EnableSsl
        {
            // Always reads as true.
            get => true;
            set
            {
                //Do nothing because con move forward with disabling SSL
            }
        }

        [GlobalSetting]
        public bool EnforceClientCertificate { get; set; }

        [GlobalSetting]
        public bool GovMode { get; set; }

        [GlobalSetting]
        public string Language { get => _language ??= "en"; set => _language= value; }

        [GlobalSetting]
        public uint Port
        {
            get => _port;
            set
            {
                // Unchanged values skip validation, and an out-of-range port throws and keeps the
                // previous port.
                if (_port == value)
                    return;
                ValidatePort(value);
                _port = value;
            }
        }

        [GlobalSetting]
        public SamlIdentityProvider SamlIdentityProvider { get; set; }

        [LocalSetting]
        public string UserCertificateHash
        {
            get => _userCertificateHash;
            set
            {
                // An empty value clears the thumbprint, and anything else must match the hash
                // pattern.
                ValidateCertificateHash(value);
                _userCertificateHash = value;
            }
        }

        public void ValidateAuthenticationMode(object value)
        {
            // Null and non-string values throw with a null value. Empty text, or text that is not
            // one or more AuthenticationModeFlag names (case-insensitive, comma-separated), throws
            // with the text. Example: "ldap,basic" passes, while "Basic;Ldap" fails.
            if (value == null)
                throw new InvalidConfigurationValueException(nameof(AuthenticationMode), null);
            if (!(value is string item))
                throw new InvalidConfigurationValueException(nameof(AuthenticationMode), null);
            if (item.IsEmpty() || !Enum.TryParse(item, true, out AuthenticationModeFlag _))
                throw new InvalidConfigurationValueException(nameof(AuthenticationMode), item);
        }

        public void ValidateCertificateHash(object value)
        {
            // Empty input returns without error so that a hash can be cleared. Otherwise the text
            // must match the pattern of 40 hexadecimal characters.
            var hash = value?.ToString();
            if (hash.IsEmpty())
                return;
            if (value == null || !_certHashRegex.IsMatch(hash))
                throw new InvalidConfigurationValueException(nameof(CertificateHash), value);
        }

        [Obsolete("Ssl should always be true and unable to be changed as of Profile Unity 6.8.6")]
        public void ValidateEnableSsl(object value)
        {
            // Accepts any bool, while EnableSsl ignores what is assigned.
            if (!(value is bool))
                throw new InvalidConfigurationValueException(nameof(EnableSsl), value);
        }

        public void ValidatePort(object value)
        {
            // Anything that is not a boxed uint leaves port at 0 and is rejected. The valid range
            // is 1 to 65535: 8000 passes, while 0 and 70000 throw.
            uint port = 0;
            if (value is uint)
                port = (uint)value;
            if (port < 1U || port > 65535U)
                throw new InvalidConfigurationValueException(nameof(Port), value);
        }

        public void ValidateAvailablePort(object value)
        {
            // Expects a boxed uint, and any other type makes the cast throw InvalidCastException.
            // The port counts as taken when it equals the local port of an active TCP connection
            // reported by IPGlobalProperties.
            var port = (uint)value;
            var portFree = true;
            foreach (var tcpConnection in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections())
            {
                if (port == tcpConnection.LocalEndPoint.Port)
                {
                    portFree = false;
                    break;
                }
            }
            if (!portFree)
                throw new InvalidConfigurationValueException(nameof(Port), $"{value} already in use");
        }

        public void ValidateWebSessionTimeoutInMinutes(object value)
        {
            // Rejects non-uint values and anything outside 1 to 9999999 minutes. Calls from the
            // uint property always pass the type check, so only the range matters there.
            if (!(value is uint) || (uint)value < 1U || (uint)value > 9999999U)
                throw new InvalidConfigurationValueException(nameof(WebSessionTimeoutInMinutes), value);
        }
        public void ValidateConfigLockTimeoutInMinutes(object value)
        {
            // Same rule as the session timeout: 1 to 9999999 minutes.
            if (!(value is uint) || (uint)value < 1U || (uint)value > 9999999U)
                throw new InvalidConfigurationValueException(nameof(ConfigLockTimeoutInMinutes), value);
        }

        [GlobalSetting]
        public uint WebSessionTimeoutInMinutes
        {
            get => _webSessionTimeoutInMinutes;
            set
            {
                // Unchanged values skip validation. A rejected value throws and keeps the previous
                // timeout.
                if (_webSessionTimeoutInMinutes == value)
                    return;
                ValidateWebSessionTimeoutInMinutes(value);
                _webSessionTimeoutInMinutes = value;
            }
        }

        [GlobalSetting]
        public uint ConfigLockTimeoutInMinutes
        {
            get => _configLockTimeoutInMinutes;
            set
            {
                // Works like the session timeout setter, so an out-of-range value throws before
                // the field changes.
                if (_configLockTimeoutInMinutes == value)
                    return;
                ValidateConfigLockTimeoutInMinutes(value);
                _configLockTimeoutInMinutes = value;
            }
        }

        [GlobalSetting]
        public bool UseStartTlsForUserValidation { get; set; }
    }
}
