/*
 * Authenticates a request by its client certificate before the rest of the pipeline runs, and on
 * success issues a login cookie and redirects. InvokeAsync passes the settings, the current user,
 * the certificate and the service account to ClientCertificatePreAuthPolicy.Evaluate. Depending on
 * the result, it passes the request on, denies it, or validates the certificate. Validation
 * resolves a principal, looks it up in Active Directory, creates a session, maps the session to a
 * user and writes a JWT cookie. Every denial and every caught exception goes through DenyAsync,
 * which redirects browsers to the error page and answers other callers with a plain-text 403.
 */
using System;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.Public.Entities.Credentials;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.AspNet.AspNetCustomization.MiddleWare
{
    public class ClientCertificatePreAuthMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IActiveDirectoryManager _activeDirectoryManager;
        private readonly ICertificateManager _certificateManager;
        private readonly ILogManager _logManager;
        private readonly IProfileUnityUserMapper _profileUnityUserMapper;
        private readonly IRoleManager _roleManager;
        private readonly ISessionManager _sessionManager;
        private readonly IWebServiceManager _webServiceManager;

        public ClientCertificatePreAuthMiddleware(
            RequestDelegate next,
            IActiveDirectoryManager activeDirectoryManager,
            ICertificateManager certificateManager,
            ILogManager logManager,
            IProfileUnityUserMapper profileUnityUserMapper,
            IRoleManager roleManager,
            ISessionManager sessionManager,
            IWebServiceManager webServiceManager)
        {
            _next = next;
            _activeDirectoryManager = activeDirectoryManager;
            _certificateManager = certificateManager;
            _logManager = logManager;
            _profileUnityUserMapper = profileUnityUserMapper;
            _roleManager = roleManager;
            _sessionManager = sessionManager;
            _webServiceManager = webServiceManager;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Requests under /Error always pass through, because DenyAsync redirects browsers
            // there, and checking the error page again could send the browser round in a loop.
            // StartsWithSegments matches "/Error" and "/error/Error" but not "/Errors".
            if (context.Request.Path.StartsWithSegments("/Error", StringComparison.OrdinalIgnoreCase))
            {
                await _next(context);
                return;
            }

            var serviceAccount = _roleManager.ServiceAccount;
            var settings = _webServiceManager.Settings;
            var clientCertificate = context.Connection.ClientCertificate;

            var decision = ClientCertificatePreAuthPolicy.Evaluate(
                enforceClientCertificate: settings.EnforceClientCertificate,
                isAuthenticated: context.User?.Identity?.IsAuthenticated == true,
                isGovMode: settings.GovMode,
                hasClientCertificate: clientCertificate != null,
                hasServiceAccount: serviceAccount != null);

            // Only non-Skip decisions are logged, so ordinary passed-through requests add no debug
            // output.
            if (decision != ClientCertificatePreAuthDecision.Skip)
            {
                _logManager.Debug(
                    "CAC pre-auth decision {0}. enforce:{1}, gov:{2}, authenticated:{3}, cert:{4}, serviceAccount:{5}, path:{6}",
                    decision,
                    settings.EnforceClientCertificate,
                    settings.GovMode,
                    context.User?.Identity?.IsAuthenticated == true,
                    clientCertificate != null,
                    serviceAccount != null,
                    context.Request.Path);
            }

            // Skip and the two deny values end the method here; any other decision value falls
            // through to certificate validation below.
            switch (decision)
            {
                case ClientCertificatePreAuthDecision.Skip:
                    await _next(context);
                    return;
                case ClientCertificatePreAuthDecision.DenyMissingCertificate:
                    await DenyAsync(context, "A valid client certificate is required for authorization.");
                    return;
                case ClientCertificatePreAuthDecision.DenyMissingServiceAccount:
                    await DenyAsync(context, "Service account not provided to log user in.");
                    return;
            }

            try
            {
                // With no service account, gov mode on and the process running as Local System,
                // the request is denied before any certificate work, with a message telling the
                // operator to change the service's account.
                if (serviceAccount is null && settings.GovMode && IsRunningUnderLocalSystem())
                {
                    await DenyAsync(context, "The ProfileUnity service/console is in CAC mode but does not have sufficient permissions under the account it is running. Verify that the windows service named 'ProfileUnity' is running under an account with proper rights, and not the Local System service account.");
                    return;
                }

                _logManager.Info("CAC pre-auth validating presented client certificate.");
                // The returned principal is the name used for the directory lookup, the fallback
                // credentials and the log lines below.
                var principal = _certificateManager.ValidateClientCertificate(clientCertificate);
                _logManager.Info("CAC pre-auth certificate validated for principal {0}.", principal);

                var profileUnityUser = _activeDirectoryManager.GetUserByUsername(principal, "", true, serviceAccount);
                // A configured service account becomes the session's credentials; otherwise the
                // principal is paired with a random secret, so the session carries a name but no
                // known password.
                IWindowsCredentials credentials = serviceAccount ?? new WindowsCredentials(principal, GenerateUnusableSecret(), "");
                var session = _sessionManager.Create(
                    context.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
                    context.Request.Headers.UserAgent,
                    credentials,
                    profileUnityUser,
                    null);

                // The user is resolved from the new session's id; a null result is turned into
                // UserAccessDeniedException so the first catch block reports it as a denial.
                var user = _profileUnityUserMapper.GetUserFromIdentifier(session.Id);
                if (user == null)
                {
                    throw new UserAccessDeniedException("Could not build authenticated claims for certificate login.");
                }

                var sessionTimeoutInMinutes = (int)settings.WebSessionTimeoutInMinutes;
                var token = ApiControllerBase.GenerateJwtToken(user, sessionTimeoutInMinutes);
                // When ApiControllerBase has no cookie options yet, HttpOnly, Secure, Lax defaults
                // are built. In either case the instance is stored back in the static property, so
                // later logins share it.
                var cookieOptions = ApiControllerBase.AuthCookieOptions ?? new CookieOptions
                {
                    HttpOnly = true,
                    Secure = true,
                    SameSite = SameSiteMode.Lax
                };

                // Expiry matches the token lifetime: with a 20-minute timeout both the JWT and the
                // cookie end 20 minutes after this login.
                cookieOptions.Expires = DateTime.UtcNow.AddMinutes(sessionTimeoutInMinutes);
                ApiControllerBase.AuthCookieOptions = cookieOptions;

                context.Response.Cookies.Append(ApiControllerBase.AuthCookieName, token, cookieOptions);
                _logManager.Info("CAC pre-auth succeeded; session {0} created for {1}.", session.Id, principal);
                // The cookie is set on this redirect response and _next is not called, so the
                // browser returns to "/" carrying the new cookie.
                context.Response.Redirect("/");
            }
            catch (UserAccessDeniedException userAccessDenied)
            {
                // Denials from validation, lookup or the null-user check land here; the general
                // catch below takes every other exception, and in both cases the exception message
                // becomes the reason shown to the client.
                _logManager.Warn(userAccessDenied, "CAC pre-auth denied.");
                await DenyAsync(context, userAccessDenied.Message);
            }
            catch (Exception ex)
            {
                _logManager.Warn(ex, "CAC pre-auth failed.");
                await DenyAsync(context, ex.Message);
            }
        }

        /// <summary>
        /// Logs the reason, then picks a response by request type. For browsers the reason is
        /// URL-encoded into the error page's query string, so "Access denied" arrives as
        /// "Access+denied"; other callers get status 403 with the reason as a plain-text body.
        /// </summary>
        private async Task DenyAsync(HttpContext context, string reason)
        {
            _logManager.Warn("CAC pre-auth rejected request on {0}: {1}", context.Request.Path, reason);

            if (IsBrowserHtmlRequest(context))
            {
                var redirectUrl = "/Error/Error?code=403&name=" + System.Net.WebUtility.UrlEncode("Client Certificate Required") + "&reason=" + System.Net.WebUtility.UrlEncode(reason);
                // A redirect carries a redirect status rather than 403, so browser clients see the
                // 403 code only through the query string.
                context.Response.Redirect(redirectUrl);
                return;
            }

            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(reason);
        }

        /// <summary>
        /// Counts as a browser request only for GET with an Accept header containing text/html in
        /// any case; "text/html,application/xhtml+xml" qualifies, while a POST or a request without
        /// Accept gets the plain-text 403.
        /// </summary>
        private static bool IsBrowserHtmlRequest(HttpContext context)
        {
            if (!HttpMethods.IsGet(context.Request.Method))
            {
                return false;
            }

            var acceptHeader = context.Request.Headers.Accept.ToString();
            if (string.IsNullOrWhiteSpace(acceptHeader))
            {
                return false;
            }

            return acceptHeader.Contains("text/html", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRunningUnderLocalSystem()
        {
            var user = WindowsIdentity.GetCurrent();
            // Compares the process's Windows identity SID with S-1-5-18, the well-known Local
            // System SID; a null identity or SID compares unequal and yields false.
            return user?.User?.ToString() == "S-1-5-18";
        }

        /// <summary>
        /// Builds a throwaway password: 32 random bytes become a 44-character base64 string copied
        /// into a read-only SecureString. InvokeAsync calls it only for the fallback credentials
        /// when no service account exists.
        /// </summary>
        private static System.Security.SecureString GenerateUnusableSecret()
        {
            var bytes = RandomNumberGenerator.GetBytes(32);
            var base64 = Convert.ToBase64String(bytes);
            var secureString = new System.Security.SecureString();

            foreach (var character in base64)
            {
                secureString.AppendChar(character);
            }

            secureString.MakeReadOnly();
            return secureString;
        }
    }
}
