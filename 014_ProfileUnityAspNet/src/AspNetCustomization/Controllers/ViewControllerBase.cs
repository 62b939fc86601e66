/*
 * Gives view-serving API controllers the license, database, MongoDB helper and web service
 * managers on top of the base controller's dependencies, and builds the RenderSettings the client
 * is rendered with. GetRenderSettings first fills in the web service settings, the miscellaneous
 * display flags, an environment switch and the SAML mode, which apply to every caller. For
 * authenticated users it then adds session, role, language, claim, permission and license details
 * and flags an old MongoDB version. A missing license entry returns early, which skips the MongoDB
 * check.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.Model.Login;
using ProfileUnity.Localization;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Enums;
using AppLogger = ProfileUnity.Sdk.AppLogger;

namespace ProfileUnity.AspNet.AspNetCustomization.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public abstract class ViewControllerBase : ApiControllerBase
    {
        /// <summary>
        /// Assigned once in the constructor and protected so derived controllers can use the same
        /// instances.
        /// </summary>
        protected readonly ILicenseManager _licenseManager;
        protected readonly IProuDatabaseManager _prouDatabaseManager;
        protected readonly IProuMongoDbHelpers _prouMongoDbHelpers;
        protected readonly IWebServiceManager _webServiceManager;

        protected ViewControllerBase(ILicenseManager licenseManager, ILogManager logManager,
            IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, ISessionManager sessionManager,
            IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _licenseManager = licenseManager;
            _prouDatabaseManager = prouDatabaseManager;
            _prouMongoDbHelpers = prouMongoDbHelpers;
            _webServiceManager = webServiceManager;
        }
        
        
        protected RenderSettings GetRenderSettings()
        {
            // Base settings are mapped from the service settings, then five display flags are
            // copied over from the miscellaneous settings.
            var renderSettings = _webServiceManager.Settings.MapTo<RenderSettings>();
            renderSettings.HideFlexDiskManagement = _webServiceManager.MiscellaneousSettings.HideFlexDiskManagement;
            renderSettings.HideExternalWebLinks = _webServiceManager.MiscellaneousSettings.HideExternalWebLinks;
            renderSettings.EnableSecureBannerText = _webServiceManager.MiscellaneousSettings.EnableSecureBannerText;
            renderSettings.GovModeBanner = _webServiceManager.MiscellaneousSettings.GovModeBanner;
            renderSettings.GovModeLoginBanner = _webServiceManager.MiscellaneousSettings.GovModeLoginBanner;
            
            var enableFullStoryEnv = System.Environment.GetEnvironmentVariable("PROU_ENABLE_FULLSTORY");
            // FullStory is enabled only when the variable is set and its ToBool() gives true; an
            // unset variable leaves it false.
            renderSettings.EnableFullStory = enableFullStoryEnv != null && enableFullStoryEnv.ToBool() == true;

            // The parse's success flag is ignored, so an unrecognised mode string leaves
            // authenticationMode at its default; case is not significant.
            Enum.TryParse(_webServiceManager.Settings.AuthenticationMode, true, out AuthenticationModeFlag authenticationMode);
            if (authenticationMode.HasFlag(AuthenticationModeFlag.Saml))
            {
                renderSettings.Saml = true;
                // The identity provider enum name is lowercased for the client.
                renderSettings.SamlIdProvider = _webServiceManager.Settings.SamlIdentityProvider.ToString().ToLower();
            }

            // Determine whether JWT is generated for login conditions, such as not logged in OR no authentication
            // Don't go any further if this isn't a valid login
            // Everything below depends on the signed-in user, so unauthenticated requests stop
            // here.
            if (User == null || User.Identity?.IsAuthenticated == false)
            {
                return renderSettings;
            }
            
            // Hide the security policy agree text until the user agrees to the policy
            renderSettings.SecurityPolicyAgreed = _sessionManager.TagExists(SessionId() ?? "", "secure-policy-agreed")
                                                  || renderSettings.EnableSecureBannerText == false;
            
            // Disable admin role manipulation if service account isn't set
            renderSettings.RolesEnabled = _roleManager.ServiceAccount != null;
            
            // Set the language userstate
            var lang = Request.Headers["Accept-Language"].FirstOrDefault(l => l?.Length == 2) ?? "";
            // An unsupported or missing two-letter language leaves the language as mapped from the
            // service settings; an empty string is only the fallback for the lookup.
            if (Supported.Languages.Contains(lang.ToLower()))
            {
                // Only a header value exactly two characters long is considered, so
                // "en-US,en;q=0.9" sent as one value is skipped. The match ignores case, but the
                // header's own casing is what gets stored.
                renderSettings.Language = lang;
            }


            //// JWT
            
            foreach (var claim in User.Claims)
            {
                // Only claim values are copied; claim types are dropped.
                renderSettings.Claims.Add(claim.Value);
            }

            // Only the last entry is used; with none, LastOrDefault yields a default pair whose
            // Key is null, so no permissions are added.
            var permissions = _roleManager.GetConfigurationPermissions(CurrentUserId()).LastOrDefault();
            if (permissions.Key != null)
            {
                renderSettings.Permissions.AddRange(permissions.Value);
            }

            // Only the first license info entry is read.
            var license = _licenseManager.GetInfo().FirstOrDefault();
            if (license == null)
            {
                AppLogger.Warn("MainModule::GetRenderSettings -> Call to GetInfo() was null.");
                // Returning here skips the MongoDB version check below.
                return renderSettings;
            }

            // If a NullReferenceException occurs partway, flags assigned before it keep their new
            // values and the rest keep their prior ones. The method still goes on to the MongoDB
            // check.
            try
            {
                renderSettings.IsTrial = license.IsTrial;
                renderSettings.IsTrialExpired = license.IsTrialExpired;
                renderSettings.IsProUOnly = license.IsProUOnly;
                renderSettings.IsFlexOnly = license.IsFlexOnly;
                renderSettings.IsLegacyLicense = license.IsLegacyLicense;
                renderSettings.LegacyLicenseBanner = license.LegacyLicenseBanner;
                renderSettings.LicenseExpiringBanner = license.LicenseExpiringBanner;
                renderSettings.IsLicenseExpiring = license.IsLicenseExpiring;

                renderSettings.IsEphemeralExpired = license.IsEphemeralExpired;
            }
            catch (NullReferenceException nre)
            {
                AppLogger.Error("MainModule::GetRenderSettings -> Call to GetInfo() was null.");
                AppLogger.Error(nre);
            }

            // Any version below 7.0 counts as legacy; for example 6.0.x is legacy, while 7.0 and
            // 7.0.x are not.
            var legacyVersion = _prouMongoDbHelpers.DatabaseVersion < new Version(7, 0);
            
            renderSettings.IsMongoLegacyVersion = legacyVersion;
            if (legacyVersion)
            {
                // With external links hidden the URL appears as plain text, otherwise it is
                // wrapped in an anchor; the banner contains HTML either way.
                renderSettings.MongoVersionBanner = renderSettings.HideExternalWebLinks
                    ? "WARNING - End-of-life MongoDB version detected!  Some functionality will be unavailable until MongoDB is upgraded to a recent 7.0.x version!  See this URL for more info: <br />https://www.renvetor.com/upgrade-mongodb"
                    : "WARNING - End-of-life MongoDB version detected!  Some functionality will be unavailable until MongoDB is upgraded to a recent 7.0.x version!  See this URL for more info: <br /><a href='https://www.renvetor.com/upgrade-mongodb'>https://www.renvetor.com/upgrade-mongodb</a>";
            }
            
            return renderSettings;
        }
    }
}
