/*
 * Authenticate tries the local credential service first and the Windows one second, returning the
 * first credentials that validate; an empty username returns null without asking either. The
 * stream overload parses the JSON body through ParseLoginRequest and then takes the same path, so
 * a parse error reaches its caller.
 */
using System.IO;
using System.Security;
using Newtonsoft.Json.Linq;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Authentication;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.WindowsManagement.Exceptions;

namespace ProfileUnity.WindowsManagement.Security.Authentication
{
    /// <summary>
    /// Signs console users in: a local console user by its stored password, anyone else by their
    /// Windows account. The login body is JSON holding username and password.
    /// </summary>
    public class AuthenticationManager : IAuthenticationManager
    {
        private readonly ILogManager _logManager;
        private readonly ILocalCredentialValidationService _localCredentialValidationService;
        private readonly IWindowsCredentialValidationService _windowsCredentialValidationService;

        public AuthenticationManager(ILogManager logManager, ILocalCredentialValidationService localCredentialValidationService,
            IWindowsCredentialValidationService windowsCredentialValidationService)
        {
            _logManager = logManager;
            _localCredentialValidationService = localCredentialValidationService;
            _windowsCredentialValidationService = windowsCredentialValidationService;
        }

        /// <summary>
        /// The credentials that signed in, or null when neither kind of account accepts them.
        /// </summary>
        public ICredentials Authenticate(string username, SecureString password)
        {
            if (username.IsEmpty())
                return null;

            var localCredentials = _localCredentialValidationService.GetCredentials(username, password);
            // A valid local user whose account is disabled throws UserAccountDisabledException
            // instead of falling back to a Windows sign-in of the same name.
            if (_localCredentialValidationService.ValidateCredentials(localCredentials))
            {
                if (_localCredentialValidationService.IsUserDisabled(username))
                    throw new UserAccountDisabledException($"The account of '{username}' is disabled.");

                _logManager.Info($"Local user '{username}' signed in.");
                return localCredentials;
            }

            // Reached only when the local check fails, so a name valid in both kinds of account
            // signs in as the local user.
            var windowsCredentials = _windowsCredentialValidationService.GetCredentials(username, password);
            if (_windowsCredentialValidationService.ValidateCredentials(windowsCredentials))
            {
                _logManager.Info($"Windows user '{username}' signed in.");
                return windowsCredentials;
            }

            // Failure returns null rather than throwing, so callers must check the result.
            _logManager.Info($"Sign-in of '{username}' failed.");
            return null;
        }

        public ICredentials Authenticate(Stream contents)
        {
            ParseLoginRequest(contents, out var username, out var password);
            return Authenticate(username, password);
        }

        /// <summary>
        /// Disposing the reader also closes the given stream, and a body that is not a JSON object
        /// makes JObject.Parse throw.
        /// </summary>
        public void ParseLoginRequest(Stream contents, out string username, out SecureString password)
        {
            using (var reader = new StreamReader(contents))
            {
                // Read asynchronously: a web request body refuses synchronous reads.
                var request = JObject.Parse(reader.ReadToEndAsync().GetAwaiter().GetResult());
                username = request.Value<string>("username");
                // A missing password becomes an empty secure string, while a missing username
                // stays null.
                password = (request.Value<string>("password") ?? "").ToSecureString();
            }
        }
    }
}
