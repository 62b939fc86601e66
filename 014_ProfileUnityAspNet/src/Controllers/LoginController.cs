/*
 * Serves the console's login page, license information, session status, sign-in and sign-out
 * endpoints. Sign-in parses credentials from the request body, authenticates them, creates a
 * server-side session, and sends back a JWT in an HTTP-only auth cookie whose lifetime matches the
 * web session timeout. Sign-out reverses this: it expires the session, deletes the cookie and,
 * when SAML is configured, starts single logout. License information comes first from the license
 * servers reached through a shared helper, then from the local license manager if no server result
 * was recorded. Most endpoints return a WebMessage whose Tag carries the payload, and they turn
 * exceptions into error messages instead of letting them escape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using ComponentSpace.Saml2;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Model.Login;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Authentication;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Utility.Web;
using ProfileUnity.AspNet.Exceptions;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using Newtonsoft.Json;
using ProfileUnity.Public.Enums;
using ProfileUnity.Mongo.Db;

namespace ProfileUnity.AspNet.Controllers
{
    [ApiController, Route("")]
    public class LoginController : ViewControllerBase
    {
        /// <summary>
        /// Validates login credentials and parses the posted request body into a username and
        /// password.
        /// </summary>
        private readonly IAuthenticationManager _authenticationManager;
        /// <summary>
        /// Database-held settings, used only to locate the license servers to query.
        /// </summary>
        private readonly IDatabaseProuSettings _databaseProuSettings;
        /// <summary>
        /// Resolves the principal for a newly created session, which then becomes the JWT's
        /// subject.
        /// </summary>
        private readonly IProfileUnityUserMapper _userMapper;
        /// <summary>
        /// Used only at logout to start SAML single logout.
        /// </summary>
        private readonly ISamlServiceProvider _samlServiceProvider;
        /// <summary>
        /// Decides whether logout tries SAML single logout or goes straight to the redirect.
        /// </summary>
        private readonly ISamlConfigurationManager _samlConfigManager;

		/// <summary>
		/// Keeps the five services this controller uses itself and passes the shared ones to the
		/// base controller, which exposes them as the protected fields used below.
		/// </summary>
		public LoginController(IAuthenticationManager authenticationManager,
            IDatabaseProuSettings databaseProuSettings,
			ILicenseManager licenseManager,
            ILogManager logManager,
            IProfileUnityUserMapper userMapper,
            IProuDatabaseManager prouDatabaseManager,
            IProuMongoDbHelpers prouMongoDbHelpers,
            IRoleManager roleManager,
            ISessionManager sessionManager,
            IWebServiceManager webServiceManager,
            ISamlServiceProvider samlServiceProvider,
            ISamlConfigurationManager samlConfigManager,
            IWebMessageFactory webMessageFactory) : base( licenseManager, logManager, prouDatabaseManager, prouMongoDbHelpers, roleManager, sessionManager, webMessageFactory, webServiceManager)
        {
            _authenticationManager = authenticationManager;
            _databaseProuSettings = databaseProuSettings;
            _userMapper = userMapper;
            _samlServiceProvider = samlServiceProvider;
            _samlConfigManager = samlConfigManager;
        }

        [AllowAnonymous, HttpGet(""), ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> GetIndex()
        {
            var currentUser = User;
            _logger.Debug($"currentUser : {currentUser}");
            _logger.Debug($"currentUser.Identity.IsAuthenticated : {currentUser.Identity.IsAuthenticated}");
            try
            {
                // Any ArgumentException raised while building render settings is caught below and
                // treated as an expired session.
                RenderSettings data = GetRenderSettings();
                string viewName = "~/Views/index.cshtml";
                
                // Unauthenticated callers get the login view with the same render settings, so the
                // root URL serves both pages.
                if (currentUser == null || !currentUser.Identity.IsAuthenticated)
                {
                    viewName = "~/Views/login.cshtml";
                }
                return View(viewName, data);
            }
            catch (ArgumentException ex)
            {
                _logger.Info($"Login Controller ArgumentException. SignOutAsync due to expired session: {ex.Message}");
                // Reuses the logout action so the session is expired and the auth cookie cleared
                // before the user lands back on the root.
                var result = await GetLogoutAsync(); 
                return result;
            }
        }

        [AllowAnonymous, HttpGet("licenseinfo")]
        public WebMessage GetLicenseInfo()
        {
            WebMessage wm = CreateSuccessMessage();
            // Tag doubles as a flag: it stays null unless a license-server call finished, and null
            // triggers the local fallback below.
            wm.Tag = null; // initialize this to null incase we run into a exception.
            try
            {
                // Builds proxies from one license server's response. It always sets Tag, to an
                // empty list if the response is null, so once it finishes the local fallback is
                // skipped.
                Func<WebClientWrapper, bool> trySingleLicenseServer = webClient =>
                {
                    var responseData = webClient.GetObjectSync<List<LicenseServerHelpers.GetLicenseInfoResponseItem>>("api/getlicenseinfo");
                    var info = new List<LicenseInfoProxy>();
                    if (responseData != null)
                    {
                        foreach (var license in responseData)
                        {
                            LicenseInfoProxy infoProxy = new LicenseInfoProxy
                            {
                                RegisteredTo = license?.Organization,
                                LicenseMode = license.Mode.ToString(),
                                LicenseProduct = ConvertProductTypeToString(license?.ProductType ?? LicenseProductType.NotAvailable),
                                SupportEnds = license?.ValidUntil,
                                TotalLicenses = license.MaxUsers.ToString() ?? "",
                                UsedLicenses = license.UsedLicenses.ToString(),
                                Evaluation = (license?.Evaluation == true) ? "Yes" : "No",
                                ConsoleVersion = EnvironmentUtility.ProductVersion,
                                IsTrialExpired = (license?.IsTrialExpired == true) ? "true" : "false",
                                IsTrial = (license?.IsTrial == true) ? "true" : "false",
                                IsProUOnly = license?.ProductType == LicenseProductType.ProfileUnity ? "true" : "false",
                                IsFlexOnly = license?.ProductType == LicenseProductType.FlexApp ? "true" : "false"
                            };
                            info.Add(infoProxy);
                        }
                    }

                    wm.Tag = info;

                    return true;
                };

                // The helper decides which servers are tried and in what order, based on the
                // database settings.
                LicenseServerHelpers.TryOnLicenseServers(_prouDatabaseManager, _databaseProuSettings, _logger, trySingleLicenseServer);

                // Reached when no server callback finished, for example when every call threw
                // before assigning Tag.
                if (wm.Tag == null)
                {
                    var licenseInfo = _licenseManager.GetInfo();
                    var version = EnvironmentUtility.ProductVersion;
                    var info = new List<LicenseInfoProxy>();
                    foreach (var license in licenseInfo)
                    {
                        LicenseInfoProxy infoProxy = new LicenseInfoProxy
                        {
                            RegisteredTo = license.RegisteredTo,
                            LicenseMode = license.LicenseMode,
                            LicenseProduct = license.LicenseProduct,
                            SupportEnds = license.SupportEnds,
                            TotalLicenses = license.TotalLicenses,
                            UsedLicenses = license.UsedLicenses,
                            Evaluation = license.Evaluation,
                            ConsoleVersion = version,
                            IsTrialExpired = (license.IsTrialExpired == true) ? "true" : "false",
                            IsTrial = (license.IsTrial == true) ? "true" : "false",
                            IsProUOnly = license.IsProUOnly ? "true" : "false",
                            IsFlexOnly = license.IsFlexOnly ? "true" : "false"
                        };
                        info.Add(infoProxy);
                    }

                    wm.Tag = info;
                }
            }
            catch (Exception ex)
            {
                // Replaces the whole message, so any partial Tag from the server path is dropped.
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        /// <summary>
        /// Maps the product type to display text; for example Both becomes "ProU+FlexApp". Values
        /// without a case fall back to the enum member's name.
        /// </summary>
        private string ConvertProductTypeToString(LicenseProductType productType)
        {
            switch (productType)
            {
                case LicenseProductType.NotAvailable:
                    return "Not Available";
                case LicenseProductType.ProfileUnity:
                    return "ProfileUnity Only";
                case LicenseProductType.FlexApp:
                    return "FlexApp Only";
                case LicenseProductType.Both:
                    return "ProU+FlexApp";
                default:
                    return productType.ToString();
            }
        }

        /// <summary>
        /// The login form lives at the root route, so this only redirects there.
        /// </summary>
        [AllowAnonymous, HttpGet("login"), ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult GetLogin()
        {
            // Redirect to home.
            return Redirect("/");
        }

        [HttpGet("logout"), ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> GetLogoutAsync()
        {
            IActionResult returnValue;
            // A missing session id skips expiry but still clears the cookie, so logout works for
            // half-signed-in clients.
            string sessionId = SessionId();
            if (sessionId != null)
            {
                _sessionManager.Expire(new Guid(sessionId));
            }

            // Deleting the cookie before SAML logout means the local sign-out stands even if
            // single logout fails.
            Response.Cookies.Delete(AuthCookieName);

            if (_samlConfigManager.IsSamlConfigured())
            {
                try
                {
                    // Passes the service base URI as the third argument and no partner or reason.
                    // On success it returns an empty result rather than a redirect.
                    await _samlServiceProvider.InitiateSloAsync(
                       null,
                       null,
                       _webServiceManager.BaseUri.ToString()
                       );
                   returnValue = new EmptyResult();
                   return returnValue;
                }
                catch (Exception)
                {
                    // Do nothing.  Therefore return the default.
                }
            }
            
            // Reached when SAML is not configured or single logout threw.
            returnValue = Redirect("~/");

            return returnValue;
        }

        [AllowAnonymous, HttpGet("authenticated")]
        public WebMessage GetAuthenticated()
        {
            // Starts as an info message with an empty text, and Tag carries the authenticated flag
            // as a bool.
            WebMessage wm = CreateInfoMessage("");
            try
            {
                // CurrentUserId and CurrentUser come from the base controller. An access-denied
                // exception from them means not authenticated, not an error.
                if (CurrentUserId() != null)
                {
                    wm.Message = Localization.Properties.Res.WmAuthenticatedAs.F(CurrentUser().UserName);
                    wm.Tag = true;
                }
                else
                {
                    wm.Message = Localization.Properties.Res.WmNotAuthenticated;
                    wm.Tag = false;
                }
            }
            catch (UserAccessDeniedException)
            {
                wm.Message = Localization.Properties.Res.WmNotAuthenticated;
                wm.Tag = false;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }
           

            return wm;
        }
        
        /// <summary>
        /// Handles the form post and passes true for the reroute flag. Antiforgery validation is
        /// not turned off here, unlike the plain authenticate route.
        /// </summary>
        [HttpPost("form/authenticate"), AllowAnonymous]
        public object LoginForm()
        {
            string username;
            SecureString password;
            _authenticationManager.ParseLoginRequest(Request.Body, out username, out password);
            return Authenticate(username, password, true);
        }

        /// <summary>
        /// Same parsing and authentication as the form route, but with antiforgery validation
        /// ignored and the flag set to false.
        /// </summary>
        [HttpPost("authenticate"), AllowAnonymous, IgnoreAntiforgeryToken]
        public object Login()
        {
            string username;
            SecureString password;
            _authenticationManager.ParseLoginRequest(Request.Body,  out username, out password);
            return Authenticate(username, password, false);
        }

        private object Authenticate(string username, SecureString password, bool rerouteToIndex)
        {
            WebMessage wm;
            // Kept unless an access-denied exception supplies a specific reason. A null credential
            // also falls through to this message.
            var defaultErrorMessage = Localization.Properties.Res.InvalidUsernameOrPassword;
            try
            {
                ICredentials cred = _authenticationManager.Authenticate(username, password);
                if (cred != null)
                {
                    // The session records the client IP and user agent alongside the credentials.
                    // Its id is what the JWT principal is built from.
                    var session =  _sessionManager.Create(HttpContext.Connection.RemoteIpAddress.ToString(), Request.Headers.UserAgent, cred);
                    
                    // Add the secure-policy-agreed tag to the created session
                     _sessionManager.AddTag(session.Id.ToString(), "secure-policy-agreed");

                    // An empty stored password still signs the user in, but returns an alert
                    // telling them to update the password instead of a plain success.
                    if (cred.Password.IsEmpty())
                        wm = CreateAlertMessage(Localization.Properties.Res.WmUpdatePassword);
                    else
                        wm = CreateSuccessMessage();
            
                    var principal = _userMapper.GetUserFromIdentifier(session.Id);
                    // The timeout minutes are cast to int for the token, while the cookie expiry
                    // below uses the same setting, so both lapse together.
                    var token = GenerateJwtToken(principal, (int)_webServiceManager.Settings.WebSessionTimeoutInMinutes);

                    // HttpOnly keeps scripts from reading the token, Secure limits it to HTTPS,
                    // and Lax sends it on top-level navigations. The options are kept on the base
                    // property, presumably for reuse elsewhere.
                    AuthCookieOptions = new CookieOptions
                    {
                        HttpOnly = true,
                        Secure = true,
                        SameSite = SameSiteMode.Lax,
                        Expires = DateTime.UtcNow.AddMinutes(_webServiceManager.Settings.WebSessionTimeoutInMinutes)
                    };
                    
                    Response.Cookies.Append(AuthCookieName, token, AuthCookieOptions);
                    return wm;
                }
            }
            catch (UserAccessDeniedException ex)
            {
                _logger.Warn($"Authentication denied for user: {username}. Reason: {ex.Message}");
                // Exposes the innermost exception's message to the client, so the denial reason
                // from authentication reaches the user.
                defaultErrorMessage = ex.InnerMostException().Message;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Unexpected error during authentication for user: {username}");
                // Unexpected failures are logged in full but shown as the generic
                // invalid-credentials text.
                defaultErrorMessage = Localization.Properties.Res.InvalidUsernameOrPassword;
            }

            return CreateErrorMessage(defaultErrorMessage);
        }
    }

    /// <summary>
    /// A plain username and password pair, both as strings.
    /// </summary>
    public class LoginRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
