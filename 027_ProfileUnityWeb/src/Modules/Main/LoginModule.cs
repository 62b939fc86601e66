/*
 * Serves the console's root page, the login and logout endpoints and the license-info endpoint.
 * Login posts pass the request body to the authentication manager, open a server-side session and
 * return a JSON message with the forms-auth cookie re-wrapped as a SameSiteCookie. Logout expires
 * that session, clears the forms-auth cookie and, when the SAML service provider can do single
 * logout, starts it and blanks the SAML_SessionId cookie. License info is first requested from a
 * primary license server and read from the local license manager only when no reply filled the
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.SessionState;
using ComponentSpace.SAML2;
using ComponentSpace.SAML2.Exceptions;
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Cookies;
using Nancy.Cryptography;
using Nancy.Extensions;
using Nancy.Helpers;
using Nancy.Json;
using Nancy.Responses;
using Nancy.Security;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Authentication;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Utility.Web;
using ProfileUnity.Web.Proxies;
using ProfileUnity.Localization.Properties;

namespace ProfileUnity.Web.Modules.Main
{
    /// <summary>
    /// Module rooted at the empty base path, so its routes are served directly under the site root.
    /// </summary>
    public class LoginModule : MainModule
    {
        #region Constructor

        /// <summary>
        /// Turns a raw login request body into credentials, or null when the login is rejected.
        /// </summary>
        private readonly IAuthenticationManager _authenticationManager;
        /// <summary>
        /// Passed with the database manager and logger to LicenseServerHelpers when picking a
        /// license server to query.
        /// </summary>
        private readonly IDatabaseProuSettings _databaseProuSettings;

        /// <summary>
        /// Local license source, used when no license server answered.
        /// </summary>
        private readonly ILicenseManager _licenseManager;

        /// <summary>
        /// Each route is wrapped in RerouteOrRun from the base module. The "ang" variants return
        /// JSON and set cookies without redirecting.
        /// </summary>
        public LoginModule(ILogManager logManager,
            IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager,
            ISessionManager sessionManager,
            IProuDatabaseManager prouDatabaseManager,
            IRoleManager roleManager,
            IAuthenticationManager authenticationManager,
            IDatabaseProuSettings databaseProuSettings,
            ILicenseManager licenseManager,
            IProuMongoDbHelpers prouMongoDbHelpers) : base(
            logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager,
            licenseManager, prouMongoDbHelpers, "")
        {
            _authenticationManager = authenticationManager;
            _databaseProuSettings = databaseProuSettings;
            _licenseManager = licenseManager;

            Get[""] = o => RerouteOrRun(GetIndex);
            Get["licenseinfo"] = o => RerouteOrRun(GetLicenseInfo);

            Get["login"] = o => RerouteOrRun(GetLogin);
            Get["logout"] = o => RerouteOrRun(GetLogout);

            Get["authenticated"] = o => RerouteOrRun(GetAuthenticated);

            Post["authenticate"] = o => RerouteOrRun(PostAuthenticate);
            Post["form/authenticate"] = o => RerouteOrRun(PostFormAuthenticate);
            Post["authang"] = o => RerouteOrRun(PostAuthenticateWithoutRedirect);
            Get["logoutang"] = o => RerouteOrRun(GetLogoutWithoutRedirect);
        }

        #endregion

        #region Get

        /// <summary>
        /// Tag carries the boolean state (true when a user is bound to the request) for clients
        /// that check it rather than parse the message text.
        /// </summary>
        private object GetAuthenticated()
        {
            var wm = CreateInfoMessage();

            try
            {
                if (Context.CurrentUser != null)
                {
                    wm.Message = Res.WmAuthenticatedAs.F(Context.CurrentUser.UserName);
                    wm.Tag = true;
                }
                else
                {
                    wm.Message = Res.WmNotAuthenticated;

                    wm.Tag = false;
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        private object GetIndex()
        {
            // Issues a fresh CSRF token on every render, so the login form can post to
            // form/authenticate and pass ValidateCsrfToken.
            Nancy.Security.Csrf.CreateNewCsrfToken(this, null);

            return View[Context.CurrentUser == null ? "login" : "index", GetRenderSettings()];
        }


        private object GetLicenseInfo()
        {
            var wm = CreateSuccessMessage();
            // Tag doubles as a flag: it stays null only if no license server reply was written
            // into it, and the local fallback below keys on that.
            wm.Tag = null;

            try
            {
                // If on secondary, send request to primary
                LicenseServerHelpers.TryOnLicenseServers(
                   ProuDatabaseManager, _databaseProuSettings, LogManager,
                    webClient => { GetLicenseInfoFromPrimary(webClient, wm); return true; });

                // Only reached with a null Tag when the callback never ran. A primary that
                // answered with nothing still leaves an empty list, so the local data is skipped.
                if (wm.Tag == null)
                {
                    var licenses = _licenseManager.GetInfo();
                    var consoleVersion = EnvironmentUtility.ProductVersion;
                    var outputList = new List<LicenseInfoProxy>();
                    foreach (var l in licenses)
                    {
                        // Boolean flags are sent as the strings "true"/"false" to match the shape
                        // built from a primary's reply.
                        var outPut = new LicenseInfoProxy
                        {
                            RegisteredTo = l.RegisteredTo,
                            LicenseMode = l.LicenseMode,
                            LicenseProduct = l.LicenseProduct,
                            SupportEnds = l.SupportEnds,
                            TotalLicenses = l.TotalLicenses,
                            UsedLicenses = l.UsedLicenses,
                            Evaluation = l.Evaluation,
                            ConsoleVersion = consoleVersion,
                            IsTrialExpired = l.IsTrialExpired ? "true" : "false",
                            IsTrial = l.IsTrial ? "true" : "false",
                            IsProUOnly = l.IsProUOnly ? "true" : "false",
                            IsFlexOnly = l.IsFlexOnly ? "true" : "false"
                        };

                        outputList.Add(outPut);
                    }

                    wm.Tag = outputList;
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        /// <summary>
        /// Shape of one item in the JSON list returned by a primary's api/getlicenseinfo,
        /// deserialized before being mapped to LicenseInfoProxy.
        /// </summary>
        public class GetLicenseInfoResponseItem
        {
            public string Organization { get; set; }
            public string ContactName { get; set; }
            public string ContactEmail { get; set; }
            public string ContactNumber { get; set; }
            public string ValidUntil { get; set; }
            public string LicenseType { get; set; }
            public int MaxUsers { get; set; }
            public int UsedLicenses { get; set; }

            public LicenseProductType ProductType { get; set; }

            public bool Evaluation { get; set; }
            public bool IsMachine { get; set; }
            public bool IsConcurrent { get; set; }
            public bool IsTrial { get; set; }
            public bool IsTrialExpired { get; set; }
            public string ActivationCode { get; set; }
            public string Expires { get; set; }

            public string Signature { get; set; }
            public string RawLicense { get; set; }
            public LicenseModeType Mode { get; set; }
        }

        /// <summary>
        /// Maps product types to display labels, e.g. ProfileUnityFlexApp gives "ProU+FlexApp".
        /// Values outside the four listed cases fall back to the enum member name.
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
                case LicenseProductType.ProfileUnityFlexApp:
                    return "ProU+FlexApp";
                default:
                    return productType.ToString();
            }
        }
        
        /// <summary>
        /// Sends a synchronous GET to api/getlicenseinfo and writes the mapped list into wm.Tag.
        /// The list is written even when the response is null, which tells GetLicenseInfo to skip
        /// its local fallback.
        /// </summary>
        private void GetLicenseInfoFromPrimary(WebClientWrapper webClient, WebMessage wm)
        {
            var response =
                    webClient.GetObjectSync<List<GetLicenseInfoResponseItem>>("api/getlicenseinfo");
            var outputList = new List<LicenseInfoProxy>();

            if (response != null)
            {
                foreach (var item in response)
                {
                    // Evaluation becomes "Yes"/"No" here, while IsProUOnly and IsFlexOnly are true
                    // only for an exact single-product type, so a combined ProU+FlexApp license
                    // sets both to "false".
                    var outPut = new LicenseInfoProxy
                    {
                        RegisteredTo = item?.Organization,
                        LicenseMode = item.Mode.ToString(),
                        LicenseProduct = ConvertProductTypeToString(item?.ProductType ?? 0),
                        SupportEnds = item?.ValidUntil,
                        TotalLicenses = item != null ? item.MaxUsers.ToString() : "",
                        UsedLicenses = item != null ? item.UsedLicenses.ToString() : null,
                        Evaluation = item?.Evaluation == true ? "Yes" : "No",
                        ConsoleVersion = EnvironmentUtility.ProductVersion,
                        IsTrialExpired = item?.IsTrialExpired == true ? "true" : "false",
                        IsTrial = item?.IsTrial == true ? "true" : "false",
                        IsProUOnly = item?.ProductType == LicenseProductType.ProfileUnity ? "true" : "false",
                        IsFlexOnly = item?.ProductType == LicenseProductType.FlexApp ? "true" : "false"
                    };

                    outputList.Add(outPut);
                }
            }

            wm.Tag = outputList;
        }

        /// <summary>
        /// The login page itself is rendered by GetIndex, so a direct GET here just goes back to
        /// the root.
        /// </summary>
        private object GetLogin()
        {
            return Response.AsRedirect("/");
        }

        private object GetLogout()
        {
            // The server-side session is expired first, so the session id stops working even if a
            // cookie survives. SessionId must be Guid text for new Guid to parse it.
            var sessionId = SessionId;
            if (sessionId != null) SessionManager.Expire(new Guid(sessionId));

            // Nancy forms auth builds a redirect to the app root carrying an expired auth cookie.
            var response = this.Logout("~/");

            // check if SAML SLO is available
            using (Saml)
            {
                var sloExternal = SAMLServiceProvider.CanSLO();
                if (sloExternal)
                {
                    SAMLServiceProvider.InitiateSLO(
                        Saml.Context.Response, "Service Provider User Initiated",
                        $"{WebServiceManager.BaseUri}");

                    // Blanks the SAML session cookie as an HttpOnly cookie so the next login
                    // cannot reuse the old SAML session.
                    response.Cookies.Add(new NancyCookie("SAML_SessionId", "", true));
                }
            }

            return response;
        }

        private object GetLogoutWithoutRedirect()
        {
            var sessionId = SessionId;
            if (sessionId != null) SessionManager.Expire(new Guid(sessionId));

            // Same flow as GetLogout, but the response only carries the expired auth cookie and
            // does no redirect, for script clients.
            var response = this.LogoutWithoutRedirect();

            // check if SAML SLO is available
            using (Saml)
            {
                var sloExternal = SAMLServiceProvider.CanSLO();
                if (sloExternal)
                {
                    SAMLServiceProvider.InitiateSLO(
                        Saml.Context.Response, "Service Provider User Initiated",
                        $"{WebServiceManager.BaseUri}");

                    response.Cookies.Add(new NancyCookie("SAML_SessionId", "", true));
                }
            }

            // Index 0 holds the cookie from LogoutWithoutRedirect, because the SAML cookie is
            // always appended after it. It is swapped for its SameSiteCookie wrapper.
            var c = new SameSiteCookie(response.Cookies[0]);
            response.Cookies.RemoveAt(0);

            return response.WithCookie(c);
        }
        #endregion

        #region Post

        private object PostAuthenticateWithoutRedirect()
        {
            // An already signed-in script client gets a success message here, where Authenticate
            // would answer with a redirect.
            if (Context.CurrentUser == null) return PostAuthenticate();

            return CreateSuccessMessage();
        }

        private object PostAuthenticate()
        {
            return Authenticate(false);
        }

        private object PostFormAuthenticate()
        {
            return Authenticate(true);
        }

        /// <summary>
        /// Shared login path. validateCsrfToken is true only for the form route, whose page carries
        /// the token from GetIndex.
        /// </summary>
        private object Authenticate(bool validateCsrfToken)
        {
            // Already authenticated users are sent to the root without re-checking credentials.
            if (Context.CurrentUser != null) return Response.AsRedirect("/");

            Response r;

            // Default failure text, kept when Authenticate returns null credentials without
            // throwing.
            var message = Res.InvalidUsernameOrPassword;
            try
            {
                try
                {
                    if (validateCsrfToken) this.ValidateCsrfToken();
                }
                catch (CsrfValidationException ex)
                {
                    LogManager.Error(ex, "PostAuthenticate CsrfValidationException");
                    message = "Invalid token; refresh browser";
                    // The error is serialized with OK and its status then changed to 403, so
                    // clients receive a JSON body alongside the Forbidden code.
                    r = Response.AsJson(CreateErrorMessage(message), HttpStatusCode.OK);
                    r.ReasonPhrase = message;
                    r.StatusCode = HttpStatusCode.Forbidden;
                    return r;
                }

                var data = Request.Body;
                var credentials = _authenticationManager.Authenticate(data);
                if (credentials != null)
                {
                    var session = SessionManager.Create(Request.UserHostAddress, Request.Headers.UserAgent, credentials,
                        null, null);

                    // Tags the new session as "secure-policy-agreed" right after it is created.
                    SessionManager.AddTag(session.Id.ToString(), "secure-policy-agreed");

                    // Cookie expiry uses local time plus the configured timeout, e.g. a 30-minute
                    // setting at 10:00 gives 10:30.
                    DateTime? expires =
                        DateTime.Now.AddMinutes(WebServiceManager.Settings.WebSessionTimeoutInMinutes);

                    // Either helper is called only to produce the forms-auth cookie. The response
                    // actually returned is the JSON message r below.
                    var response = Request.IsAjaxRequest()
                        ? this.LoginWithoutRedirect(session.Id, expires)
                        : this.LoginAndRedirect(session.Id, expires);


                    // Credentials with an empty password get an alert asking the user to update it
                    // instead of a plain success.
                    r = Response.AsJson(
                        credentials.Password.IsEmpty()
                            ? CreateAlertMessage(Res.WmUpdatePassword)
                            : CreateSuccessMessage(), HttpStatusCode.OK);

                    // Assumes the login helper put the auth cookie first; it is copied onto the
                    // JSON response as a SameSiteCookie.
                    var c = new SameSiteCookie(response.Cookies[0]);

                    return r.WithCookie(c);
                }
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Post aut");
                // Reports the innermost exception's message, e.g. a database error wrapped by the
                // authentication manager, in place of the generic text.
                message = ex.InnerMostException().Message;
            }

            // Shared failure exit for null credentials and for caught exceptions: JSON error body,
            // reason phrase and status 403.
            r = Response.AsJson(CreateErrorMessage(message), HttpStatusCode.OK);
            r.ReasonPhrase = message;
            r.StatusCode = HttpStatusCode.Forbidden;
            return r;
        }

        #endregion
    }
}
