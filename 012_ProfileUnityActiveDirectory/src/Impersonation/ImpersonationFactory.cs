/*
 * Builds Impersonator instances and decides on each call whether impersonation is switched off.
 * The settings-based constructor reads government mode from the live web settings on every Create,
 * while the bool constructor fixes it for the factory's life.
 */
using System.Security;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Impersonation
{
    /// <summary>
    /// Makes impersonators that log the given account on to Windows. In government mode the
    /// service identity does the work, so its impersonators run actions without switching identity.
    /// </summary>
    public class ImpersonationFactory : IImpersonationFactory
    {
        private readonly ILogManager _logManager;
        private readonly IWebProuSettings _webProuSettings;
        private readonly bool _govMode;

        public ImpersonationFactory(ILogManager logManager, IWebProuSettings webProuSettings)
        {
            _logManager = logManager;
            _webProuSettings = webProuSettings;
        }

        public ImpersonationFactory(ILogManager logManager, bool govMode)
        {
            _logManager = logManager;
            _govMode = govMode;
        }

        /// <summary>
        /// Web settings, when given, win and are read anew each time, so a change applies to the
        /// next impersonator; the bool only counts without them.
        /// </summary>
        public bool IsGovMode => _webProuSettings?.GovMode ?? _govMode;

        public IImpersonator Create()
        {
            // No account is given, so the impersonator runs actions under the current identity
            // whatever the mode.
            return new Impersonator(_logManager, null, null, null, true);
        }

        public IImpersonator Create(IWindowsCredentials windowsCredentials)
        {
            return Create(windowsCredentials.Username, windowsCredentials.Password, windowsCredentials.Domain);
        }

        public IImpersonator Create(string username, SecureString password, string domain)
        {
            return new Impersonator(_logManager, username, password, domain, IsGovMode);
        }
    }
}
