/*
 * Wraps a user name and password into Windows credentials and checks them with the platform's
 * account management API. ValidateCredentials uses this machine's own account store when the
 * credentials' domain equals the machine name, ignoring case, and the domain otherwise. The
 * password leaves its SecureString only for the one validation call.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Net;
using System.Security;
using ProfileUnity.Public.Entities.Credentials;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Authentication;
using ProfileUnity.Public.Interfaces.Security.Credentials;

namespace ProfileUnity.WindowsManagement.Security.Credentials
{
    /// <summary>
    /// Checks Windows accounts with their domain, or with this machine when the domain is the
    /// machine's own name.
    /// </summary>
    public class WindowsCredentialValidationService : IWindowsCredentialValidationService
    {
        private readonly ILogManager _logManager;

        public WindowsCredentialValidationService(ILogManager logManager)
        {
            _logManager = logManager;
        }

        public IWindowsCredentials GetCredentials(string username, string password)
        {
            return GetCredentials(username, password.ToSecureString());
        }

        public IWindowsCredentials GetCredentials(string username, SecureString password)
        {
            return new WindowsCredentials(username, password);
        }

        public bool ValidateCredentials(IWindowsCredentials credentials)
        {
            // Example: on a machine named WS01, the domain "ws01" selects ContextType.Machine,
            // while "CORP" or a null domain selects ContextType.Domain.
            var contextType = string.Equals(credentials.Domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                ? ContextType.Machine
                : ContextType.Domain;
            _logManager.Debug($"Validating Windows credentials of '{credentials.Username}' against {contextType} '{credentials.Domain}'");
            using (var context = new PrincipalContext(contextType, credentials.Domain))
            {
                // The NetworkCredential turns the SecureString back into plain text just for this
                // call, and the context is disposed whatever the answer.
                return context.ValidateCredentials(credentials.Username, new NetworkCredential(string.Empty, credentials.Password).Password, ContextOptions.Negotiate);
            }
        }
    }
}
