/*
 * Serves the HTTP API for user accounts: the caller's own profile, picture, settings and password,
 * plus admin-only listing, creation, update, enabling, disabling and deletion of users. Most
 * actions run their work in a try block and return a WebMessage whose Tag carries the payload,
 * with exceptions turned into error messages. The caller's own record is found with an anchored,
 * escaped, case-insensitive regex on the stored name, built from the lowered session user name.
 * Profile pictures move from Active Directory into a local cache keyed by the SHA-1 of the lowered
 * user name. Reads try that cache first, and uploads write to both Active Directory and the cache.
 * The only state the actions share is the injected managers held in readonly fields.
 */
namespace ProfileUnity.AspNet.Controllers.Api.Server
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Text.Json.Nodes;
    using System.Text.RegularExpressions;
    using Exceptions;
    using Extensions;
    using GARRETEC.Public.Extensions;
    using Localization.Properties;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Mvc;
    using Model;
    using Model.Server.User;
    using MongoDB.Bson;
    using MongoDB.Driver;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Properties;
    using Public.Entities;
    using Public.Entities.Web;
    using Public.Interfaces.Database;
    using Public.Interfaces.Directory;
    using Public.Interfaces.Directory.ActiveDirectory;
    using Public.Interfaces.Entity.Managers;
    using Public.Interfaces.Logger;
    using Public.Interfaces.Security.Credentials;
    using Public.Interfaces.Security.Impersonation;
    using Public.Interfaces.Web;
    using AspNetCustomization.Controllers;
    using Public.Enums;
    using Public.Extensions;
    using Public.Utility;

    /// <summary>
    /// The [controller] token resolves to the class name without its Controller suffix, so every
    /// route here sits under api/server/user; ApiController turns on attribute routing rules and
    /// binding-source inference for the parameters.
    /// </summary>
    [Route("api/server/[controller]")]
    [ApiController]
    public class UserController : ApiControllerBase
    {
        /// <summary>
        /// Collaborators injected by the container. _logManager, _roleManager and _sessionManager,
        /// used below, come from the base class, which receives them through the constructor.
        /// </summary>
        private readonly IActiveDirectoryManager _activeDirectoryManager;
        private readonly IGroupManager _groupManager;
        /// <summary>
        /// Local picture store keyed by the SHA-1 of the lowered user name. PostImage writes it,
        /// GetImage and GetImage_OrEmpty read it, and DeleteImage clears it.
        /// </summary>
        private readonly IImageCacheFactory _imageCacheFactory;
        private readonly IImpersonationFactory _impersonationFactory;
        private readonly IUserManager _userManager;
        /// <summary>
        /// Supplies WebRootPath, where GetDefaultImage looks for the fallback picture.
        /// </summary>
        private readonly IWebHostEnvironment _webHostEnvironment;

        /// <summary>
        /// Only stores dependencies. Four of them go straight to ApiControllerBase: the log, role
        /// and session managers and the message factory.
        /// </summary>
        public UserController(
            IActiveDirectoryManager activeDirectoryManager,
            IGroupManager groupManager,
            IImageCacheFactory imageCacheFactory,
            IImpersonationFactory impersonationFactory,
            ILogManager logManager,
            IUserManager userManager,
            IRoleManager roleManager,
            ISessionManager sessionManager,
            IWebHostEnvironment webHostEnvironment,
            IWebMessageFactory webMessageFactory) : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _activeDirectoryManager = activeDirectoryManager;
            _groupManager = groupManager;
            _imageCacheFactory = imageCacheFactory;
            _impersonationFactory = impersonationFactory;
            _userManager = userManager;
            _webHostEnvironment = webHostEnvironment;
        }

        [HttpDelete("image")]
        public WebMessage DeleteImage()
        {
            // Starts as a success message and is replaced only if something throws.
            var wm = CreateSuccessMessage();

            try
            {
                var credentials = GetCurrentCredentials();
                // Lowering before hashing makes "Alice" and "alice" share one cache entry. The key
                // must be built the same way in GetImage, GetImage_OrEmpty and PostImage, or
                // entries are orphaned.
                var cacheImageId = CurrentUser().UserName.ToLower().ToSha1Sum();

                // Only Windows credentials reach Active Directory. The call passes an empty
                // string, null bytes and true, where PostImage passes the picture bytes and false.
                if (credentials is IWindowsCredentials windowsCredentials)
                {
                    _activeDirectoryManager.UploadUserImage(credentials.Username, "", null, true, windowsCredentials);
                }

                // Runs after the Active Directory call. If that call throws, the catch skips this
                // line and the cached picture remains. For non-Windows users this is the only
                // effect.
                _imageCacheFactory.RemoveCachedImage(cacheImageId);
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpDelete("{id}")]
        public WebMessage DeleteUser([FromRoute] string id)
        {
            // This check sits before the try, so if it throws, the exception leaves the action
            // instead of becoming an error WebMessage.
            RequiresClaims("admin");

            var wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                // The target is loaded first so that its stored name can be checked against the
                // protected accounts below.
                var user = _userManager.GetById(CurrentUserId(), id);

                // The account named admin can't be deleted; the refusal comes before any write.
                if (user.Name.EqualsIc("admin"))
                {
                    throw new InvalidWebServiceCallException(Res.WmCannotDeleteOrDisableAdmin);
                }



                // The session name is lowered, but the comparison below ignores case anyway, so a
                // stored "Bob" still matches a session name "bob".
                var currentUser = CurrentUser().UserName.ToLower();
                if (string.Equals(user.Name, currentUser, StringComparison.CurrentCultureIgnoreCase))
                {
                    throw new InvalidWebServiceCallException(Res.WmCannontDeleteOrDisableYourself);
                }



                // Deletes by the Id of the loaded record rather than by the raw route value.
                _userManager.Delete(CurrentUserId(), user.Id);
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpGet("current")]
        public WebMessage GetCurrent()
        {
            // Builds the caller's profile for the client. It loads the stored user, adds Active
            // Directory attributes when the account is LDAP-linked and the request carries Windows
            // credentials, then attaches permissions and a password hint.
            var wm = CreateSuccessMessage();
            try
            {
                // Stays null for users who aren't LDAP-linked or who don't have Windows
                // credentials, which selects the plain UserProxy below.
                IUser adUser = null;
                var username = CurrentUser().UserName.ToLower();

                // Case-insensitive lookup using regex with escaped username and case-insensitive option
                var filterDef = Builders<User>.Filter.Regex(
                    u => u.Name, 
                    new BsonRegularExpression($"^{Regex.Escape(username)}$", "i")
                );
                
                // The ^ and $ anchors make the pattern match whole names only: "bob" matches a
                // stored "Bob" but not "bobby".
                var user = _userManager.GetByField(CurrentUserId(), filterDef);
                var credentials = GetCurrentCredentials();

                // The credentials come from the session; only their user name is logged, at debug
                // level.
                _logManager.Debug("Current credentials: " + credentials.Username);

                UserProxy userProxy;
                
                if (user.LinkToLdap)
                {
                    if (credentials is IWindowsCredentials windowsCredentials)
                    {
                        try
                        {
                            var name = CurrentUser().UserName.ToLower();

                            _logManager.Debug("Searching AD user: " + name);
                            // Session Windows credentials are tried first and passed as both
                            // arguments to GetUser. Any failure there is swallowed so that the
                            // name-based lookup below can still run.
                            var impersonationCredentials = GetSessionWindowsCredentials();
                            
                            if (impersonationCredentials != null)
                            {
                                try
                                {
                                    adUser = _activeDirectoryManager.GetUser(impersonationCredentials, impersonationCredentials);
                                }
                                catch (Exception)
                                {
                                    _logManager.Debug("Could not retrieve AD user via session credentials, falling back to service account.");
                                }
                            }

                            // Fall back to a lookup by domain and user name
                            if (adUser == null)
                            {
                                // Splits the lowered session name into account and domain parts
                                // for a lookup made with the request's Windows credentials.
                                LdapUtility.ParseDomainAndUser(name, out var accountName, out var domain);
                                adUser = _activeDirectoryManager.GetUserByUsername(accountName, domain, false, windowsCredentials);
                            }
                            
                        }
                        catch (Exception ex)
                        {
                            // Reached when the fallback lookup also throws. A placeholder built
                            // from the stored name, with "Unknown" in every other field, keeps the
                            // response in the AdUserProxy shape instead of failing the request.
                            _logManager.Warn("User could not be retrieved from Active Directory with credentials: " + windowsCredentials.Username);
                            _logManager.Warn(ex);
                        adUser = new ActiveDirectoryUser
                        {
                            AccountName = user.Name,
                            CommonName = "Unknown",
                            Email = "Unknown",
                            GivenName = "Unknown",
                            ObjectGuid = "Unknown",
                            Name = user.Name,
                            Path = "Unknown",
                            SurName = "Unknown"
                            };
                        }
                    }
                }

                // A real or placeholder AD user gives an AdUserProxy that copies the directory
                // fields. Without one, the response carries only the stored user data.
                if (adUser != null)
                {
                    userProxy = new AdUserProxy(user)
                    {
                        AdAccountName = adUser.AccountName,
                        AdCommonName = adUser.CommonName,
                        AdEmail = adUser.Email,
                        AdGivenName = adUser.GivenName,
                        AdId = adUser.ObjectGuid,
                        AdName = adUser.Name,
                        AdPath = adUser.Path,
                        AdSurName = adUser.SurName
                    };
                }
                else
                {
                    userProxy = new UserProxy(user);
                }

                // Takes the entry keyed "*" from the configuration-permission lookup for this user
                // id.
                var permissions = _roleManager.GetConfigurationPermissions(user.Id)["*"];
                userProxy.Permissions = permissions;

                // Recommend a password change for non-SAML users without a password
                if (credentials is not ISamlCredentials { Username: not null and not "" })
                {
                    // Also reached for SAML credentials whose Username is null or empty, because
                    // the pattern above excludes only SAML with a non-empty name. A SAML user with
                    // a name leaves this flag at the proxy's default.
                    userProxy.PasswordChangeRecommended = credentials.Password.IsEmpty();
                }

                wm.Tag = userProxy;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        internal static Stream GetDefaultImage(string webRootPath)
        {
            // Resolves to images/user256.png under the web root. The stream is opened read-only
            // and handed to a FileStreamResult, which disposes it after writing the response.
            var path = Path.Combine(webRootPath, "images", "user256.png");
            if (!System.IO.File.Exists(path))
            {
                // Carries the full path as its message, so GetImage's catch logs where the file
                // was expected.
                throw new FileNotFoundException(path);
            }

            var file = System.IO.File.OpenRead(path);

            return file;
        }

        /// <summary>
        /// True only for "lastlogon" in any casing; null or blank input gives false. For example,
        /// "LastLogon" gives true and "Name" gives false.
        /// </summary>
        private static bool RequiresClientSideSorting(string? sortField)
        {
            if (string.IsNullOrWhiteSpace(sortField))
            {
                return false;
            }

            var normalized = sortField.ToLowerInvariant();
            return normalized.Equals("lastlogon", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sorts in memory for fields the store doesn't sort. A blank field or order returns the
        /// input unchanged. The order "asc" in any casing sorts ascending, and any other value
        /// sorts descending.
        /// </summary>
        private static IEnumerable<UserProxy> ApplyClientSideSorting(IEnumerable<UserProxy> users, string? sortField, string? sortOrder)
        {
            if (string.IsNullOrWhiteSpace(sortField) || string.IsNullOrWhiteSpace(sortOrder))
            {
                return users;
            }

            var asc = sortOrder.Equals("asc", StringComparison.OrdinalIgnoreCase);

            // A null LastLogon sorts as DateTime.MinValue, so users who never logged on come first
            // in ascending order and last in descending order. Unmatched fields go to the
            // string-based OrderBy extension as, for example, "Name desc". All branches are
            // deferred until enumerated.
            return sortField.ToLowerInvariant() switch
            {
                "lastlogon" => asc
                    ? users.OrderBy(u => u.LastLogon ?? DateTime.MinValue)
                    : users.OrderByDescending(u => u.LastLogon ?? DateTime.MinValue),
                "typename" => asc
                    ? users.OrderBy(u => u.TypeName)
                    : users.OrderByDescending(u => u.TypeName),
                _ => users.OrderBy($"{sortField} {sortOrder}")
            };
        }

        /// <summary>
        /// find user image
        /// </summary>
        /// <returns>user image</returns>
        [HttpGet("imageang")]
        public object GetImage_OrEmpty()
        {
            // Same flow as GetImage, except that when no cached or Active Directory picture exists
            // it answers with an empty application/json body instead of the default picture. On
            // any exception it logs the error and returns null.
            try
            {

                // Case-insensitive lookup using regex with escaped username and case-insensitive option
                var username = CurrentUser().UserName.ToLower();
                var filterDef = Builders<User>.Filter.Regex(
                    u => u.Name, 
                    new BsonRegularExpression($"^{Regex.Escape(username)}$", "i")
                );
                
                // The record is needed only for its LinkToLdap flag, which decides whether Active
                // Directory is asked for a picture.
                var user = _userManager.GetByField(CurrentUserId(), filterDef);
                var credentials = GetCurrentCredentials();

                var cacheImageId = CurrentUser().UserName.ToLower().ToSha1Sum();

                // if we have cached the image, return it
                var image = _imageCacheFactory.GetCachedImage(cacheImageId);
                if (image is not null)
                {
                    // Cached bytes are always labelled image/jpeg, whatever format was stored.
                    return File(new MemoryStream(image), "image/jpeg");
                }

                if (credentials is IWindowsCredentials windowsCredentials)
                {
                    if (user.LinkToLdap)
                    {
                        byte[] blob = null;
                        var name = CurrentUser().UserName.ToLower();
                        // Looks up the picture by the lowered session name, with an empty string
                        // as the second argument.
                        blob = _activeDirectoryManager.GetUserImage(name, "", windowsCredentials);


                        if(blob == null)
                        {
                            // An empty JSON body tells the client there is no picture, and nothing
                            // is cached.
                            return Content("", "application/json");
                        }

                        // Cache the profile picture locally
                        _imageCacheFactory.CacheToLocalImage(cacheImageId, blob);
                        // The bytes are read back from the cache rather than served from blob, so
                        // the response matches what the cache holds.
                        image = _imageCacheFactory.GetCachedImage(cacheImageId);

                        return File(new MemoryStream(image), "image/jpeg");
                    }
                }
                // Reached by non-Windows credentials and by users who aren't LDAP-linked when the
                // cache has no entry.
                return Content("", "application/json");
            }
            catch (Exception ex)
            {
                _logManager.Error(ex, "Get img empt");
            }

            return null;
        }

        /// <summary>
        /// find user image
        /// </summary>
        /// <returns>user image</returns>
        [HttpGet("image")]
        public FileStreamResult GetImage()
        {
            // Returns the caller's picture. It checks the cache first, then asks Active Directory
            // for LDAP-linked Windows users and caches the result, and otherwise returns the
            // default image from the web root. On any exception, including a missing default file,
            // it logs the error and returns null.
            try
            {

                // Case-insensitive lookup using regex with escaped username and case-insensitive option
                var username = CurrentUser().UserName.ToLower();
                var filterDef = Builders<User>.Filter.Regex(
                    u => u.Name, 
                    new BsonRegularExpression($"^{Regex.Escape(username)}$", "i")
                );
                
                var user = _userManager.GetByField(CurrentUserId(), filterDef);
                var credentials = GetCurrentCredentials();

                // Same cache key as PostImage and DeleteImage, so an upload or removal shows up
                // here on the next request.
                var cacheImageId = CurrentUser().UserName.ToLower().ToSha1Sum();

                // if we have cached the image, return it
                var image = _imageCacheFactory.GetCachedImage(cacheImageId);
                if (image is not null)
                {
                    return File(new MemoryStream(image), "image/jpeg");
                }

                if (credentials is IWindowsCredentials windowsCredentials)
                {
                    if (user.LinkToLdap)
                    {
                        byte[] blob = null;
                        var name = CurrentUser().UserName.ToLower();
                        blob = _activeDirectoryManager.GetUserImage(name, "", windowsCredentials);


                        if (blob == null)
                        {
                            // When Active Directory has no photo, the default picture is streamed
                            // and nothing is cached, so Active Directory is asked again on the
                            // next request.
                            return File(GetDefaultImage(_webHostEnvironment.WebRootPath), "image/jpeg");
                        }

                        // Cache the profile picture locally
                        _imageCacheFactory.CacheToLocalImage(cacheImageId, blob);
                        image = _imageCacheFactory.GetCachedImage(cacheImageId);

                        return File(new MemoryStream(image), "image/jpeg");
                    }
                }
                // Covers non-Windows credentials and users who aren't LDAP-linked.
                return File(GetDefaultImage(_webHostEnvironment.WebRootPath), "image/jpeg");
            }
            catch (Exception ex)
            {
                _logManager.Error(ex, "Get img");
            }

            return null;
        }

        [HttpGet("settings")]
        public object GetSettings([FromQuery] bool? download)
        {
            // The return type is object because the download path returns a file result instead of
            // a WebMessage.
            var wm = CreateSuccessMessage();
            try
            {
                // Case-insensitive lookup using regex with escaped username and case-insensitive option
                var username = CurrentUser().UserName.ToLower();
                var filterDef = Builders<User>.Filter.Regex(
                    u => u.Name, 
                    new BsonRegularExpression($"^{Regex.Escape(username)}$", "i")
                );
                
                var user = _userManager.GetByField(CurrentUserId(), filterDef);

                // The built-in default applies when the user has no settings object or its JSON
                // text is empty.
                var settings = Resources.DefaultUserSettings;

                if (user.UserSettings != null && user.UserSettings.SettingsInJson.IsNotEmpty())
                {
                    settings = user.UserSettings.SettingsInJson;
                }

                // A missing download parameter counts as false, which gives the WebMessage
                // response.
                if ((download ?? false) == true)
                {
                    // Fills the pattern with the stored user name and a timestamp from
                    // DateTime.Now, giving one file name per download.
                    var filename = "ProU-Settings-{0}-{1}.json".F(user.Name, DateTime.Now.ToFilename());
                    // The settings are encoded as UTF-8, and the octet-stream type with a file
                    // name makes the browser save them rather than display them.
                    return File(new MemoryStream(Encoding.UTF8.GetBytes(settings)), "application/octet-stream",
                        filename);
                }

                wm.Tag = settings;

            }
            catch (Exception ex)
            {
                // Unlike most actions here, a failure becomes an alert that carries only the
                // exception message.
                wm = CreateAlertMessage(ex.Message);
            }

            return wm;
        }

        [HttpGet("{id}")]
        public WebMessage GetUser([FromRoute] string? id)
        {
            var wm = CreateSuccessMessage();
            try
            {
                // Inside the try, so a failed claim check comes back as an error message.
                RequiresClaims("admin");
                var user = _userManager.GetById(CurrentUserId(), id);
                // Loads the group record from GroupId before wrapping, so the proxy is built from
                // a user with its Group filled in.
                user.Group = _groupManager.GetById(CurrentUserId(), user.GroupId);

                wm.Tag = new UserProxy(user);

            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }


        [HttpGet("{id}/disable")]
        public WebMessage GetUserDisable([FromRoute] string id)
        {
            // Runs before the try, so whatever it throws leaves the action directly.
            RequiresClaims("admin");

            var wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                // A GET that changes state: the target is disabled after the same admin and self
                // checks as DeleteUser.
                var user = _userManager.GetById(CurrentUserId(), id);


                if (user.Name.EqualsIc("admin"))
                {
                    throw new InvalidWebServiceCallException(Res.WmCannotDeleteOrDisableAdmin);
                }

                var currentUser = CurrentUser().UserName.ToLower();

                // Compares the stored name with the lowered session name while ignoring case, so
                // admins can't disable their own account.
                if (string.Equals(user.Name, currentUser, StringComparison.CurrentCultureIgnoreCase))
                {
                    throw new InvalidWebServiceCallException(Res.WmCannontDeleteOrDisableYourself);
                }

                // The write and the log line happen only on a real change, so repeating the
                // request does nothing.
                if (!user.Disabled)
                {
                    _logManager.Info("Disabling User '{0}'", user.Name);
                    user.Disabled = true;
                    _userManager.Update(CurrentUserId(), user);
                }

            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpGet("{id}/enable")]
        public WebMessage GetUserEnable([FromRoute] string? id)
        {
            RequiresClaims("admin");
            var wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                // Enabling happens only when the account is disabled; an enabled target returns
                // success without a write.
                var user = _userManager.GetById(CurrentUserId(), id);

                if (user.Disabled)
                {
                    // Unlike the disable path, this self check uses the credential user name
                    // instead of the session user name.
                    var currentUser = GetCurrentCredentials().Username;

                    if (string.Equals(user.Name, currentUser, StringComparison.CurrentCultureIgnoreCase))
                    {
                        throw new InvalidWebServiceCallException(Res.WmCannontDeleteOrDisableYourself);
                    }

                    _logManager.Info("Enabling User '{0}'", user.Name);
                    user.Disabled = false;
                    _userManager.Update(CurrentUserId(), user);
                }

            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpGet]
        public WebMessage GetUsers([FromQuery] string? searchTerm,
            [FromQuery] int? rows, [FromQuery] int? page,
            [FromQuery] string? sidx, [FromQuery] string? sord)
        {
            // Admin grid listing. It builds a query filter, fetches one page or a search result,
            // moves users whose tags point at Active Directory administrators into the
            // administrators group, then sorts and pages.
            var wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                QueryFilter queryFilter;
                // When sidx is the calculated lastlogon field, PaginationHelper builds the filter
                // instead of passing the field to the store.
                if (!PaginationHelper.IsCalculatedField(sidx, "lastlogon"))
                {
                    // Missing page or rows become 0. The grid column "TypeName" (exact case) maps
                    // to the stored field "Type".
                    queryFilter = new QueryFilter
                    {
                        CurrentPage = page ?? 0,
                        ItemsPerPage = rows ?? 0,
                        SortBy = sidx == "TypeName" ? "Type" : sidx,
                        SortOrder = sord,
                        SearchTerm = searchTerm
                    };
                }
                else
                {
                    queryFilter = PaginationHelper.CreateQueryFilterForCalculatedField(page, rows, sidx, sord,
                        searchTerm);
                }

                IList<User> users;
                // The count declared by out var in the first branch is also the variable assigned
                // by Search, so it holds the total from whichever call runs.
                users = string.IsNullOrWhiteSpace(queryFilter.SearchTerm)
                    ? _userManager.GetAll(CurrentUserId(), queryFilter, out var count)
                    : _userManager.Search(CurrentUserId(), queryFilter, out count);

                // The Select is deferred, so the proxies are built at the end, after the loop
                // below has changed Group and GroupId on these same User objects. That is how
                // promotions reach the response.
                var entities = users.Select(x => new UserProxy(x));

                // First throws InvalidOperationException when no group is named "administrators"
                // in any casing, and the catch turns that into an error message.
                var prouAdministratorGroup =
                    _groupManager.GetAll(CurrentUserId()).First(x => x.Name.Equals("administrators", StringComparison.OrdinalIgnoreCase));

                // Active Directory users in the administrators group. The list is fetched once
                // here, and the Where is re-run for each Any call below.
                var prouAdministrators = _userManager
                    .GetAll(CurrentUserId())
                    .Where(x => x.Type == UserCategoryType.ActiveDirectoryUser && x.GroupId == prouAdministratorGroup.Id);

                // Covers only the users on the current page or in the current search result, not
                // all users.
                var nonProuAdministrators =
                    users.Where(x =>
                        x.GroupId != prouAdministratorGroup.Id);


                foreach (var nonProuAdministrator in nonProuAdministrators)
                {
                    _logManager.Info("Checking non-administrative user " + nonProuAdministrator.Name +
                              " for administrative rights");
                    _logManager.Info("Checking non-administrative user group " + (nonProuAdministrator.Group?.Name ?? "null") +
                              " for administrative rights");
                    // Each tag value is parsed as JSON. If it has a GroupSids object whose
                    // property names match an Active Directory administrator's name (ignoring
                    // case), the user is moved into the administrators group in memory only; this
                    // action never saves that change.
                    foreach (var keyValue in nonProuAdministrator.Tags)
                    {
                        _logManager.Info("Enabling Role '{0}'", String.Join(",", keyValue.Key + " " + keyValue.Value));
                        try
                        {

                            // Parsed as dynamic, so a missing member or bad JSON surfaces as an
                            // exception that the filtered catch below absorbs.
                            dynamic groupObject = keyValue.Value.ParseJson<object>();
                            _logManager.Info("Enabling Role groupObject '{0}'", groupObject ?? "");
                            _logManager.Info("Enabling Role GroupSids '{0}'", groupObject?.GroupSids ?? "");

                            if (groupObject == null || groupObject.GroupSids == null)
                            {
                                _logManager.Debug("Skipping Role group object with null or invalid data.");
                                continue;
                            }
                            // GroupSids is serialized and parsed again. The cast to JObject throws
                            // InvalidCastException when it is not an object, for example an array,
                            // and the catch filter covers that.
                            var groupSids = ((JObject)JsonConvert
                                .DeserializeObject<object>(groupObject.GroupSids.ToString()))
                                .OfType<JProperty>();

                            foreach (var groupSid in groupSids)
                            {
                                if (prouAdministrators.Any(x => x.Name.Equals(groupSid.Name,
                                        StringComparison.OrdinalIgnoreCase)))
                                {
                                    nonProuAdministrator.Group = prouAdministratorGroup;
                                    nonProuAdministrator.GroupId = nonProuAdministrator.Group.Id;
                                    // Stops at the first matching name. Later tags are still
                                    // checked, but they can only set the same group again.
                                    break;
                                }
                            }
                        }
                        catch (Exception ex) when (ex is JsonReaderException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
                        {
                            // not a json document we care about - carry on down the rabbit hole
                        }
                    }
                }

                // The lastlogon path sorts the full set of proxies in memory, then pages them with
                // the total count. Otherwise the store has already sorted and paged, and the list
                // is only wrapped for the grid.
                if (RequiresClientSideSorting(sidx))
                {
                    entities = ApplyClientSideSorting(entities, sidx, sord);
                    wm.Tag = PaginationHelper.ApplyPaginationToSortedResults(entities.ToArray(), rows, page, count);
                }
                else
                {
                    wm.Tag = WrapGridResults(entities.ToList(), rows, page, count);
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        private IEnumerable<User> GetAllUsersNoFilter(string currentUserId, IQueryFilter queryFilter, out long count)
        {
            // Zeroes paging on the caller's own filter object, so the change is still there after
            // the call returns.
            queryFilter.CurrentPage = 0;
            queryFilter.ItemsPerPage = 0;
            return _userManager.GetAll(currentUserId, queryFilter, out count);
        }

        [HttpPost("image")]
        public WebMessage PostImage(IFormFile? file)
        {
            var wm = CreateSuccessMessage();
            try
            {
                // A null file makes this action behave exactly as DeleteImage and return its
                // message.
                var credentials = GetCurrentCredentials();
                var cacheImageId = CurrentUser().UserName.ToLower().ToSha1Sum();

                if (file != null)
                {
                    var windowsCredentials = credentials as IWindowsCredentials;

                    using (var ms = new MemoryStream())
                    {
                        // The whole upload is buffered in memory, and each ToArray call below
                        // makes its own copy of the bytes.
                        file.OpenReadStream().CopyTo(ms);
                        if (windowsCredentials != null)
                        {

                            // A failed Active Directory upload is only logged, and the picture is
                            // still cached locally, so the caller sees it even though the
                            // directory kept the old one.
                            try
                            {

                                _activeDirectoryManager.UploadUserImage(credentials.Username, "", ms.ToArray(), false, windowsCredentials);

                            }
                            catch (Exception e)
                            {
                                _logManager.Warn(e, "Post Image");
                            }
                            _imageCacheFactory.CacheToLocalImage(cacheImageId, ms.ToArray());

                        }
                        else
                        {
                            // Callers without Windows credentials only get the local cache entry.
                            _imageCacheFactory.CacheToLocalImage(cacheImageId, ms.ToArray());
                        }
                    }
                }
                else
                {
                    return DeleteImage();
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpPost("password")]
        public WebMessage PostPassword([FromBody] ChangePasswordProxy? changePasswordProxy)
        {
            WebMessage wm;
            try
            {
                // Complexity is checked before any lookup, so a weak password is refused with no
                // database access.
                if (!HashUtility.CheckComplexity(changePasswordProxy.NewPassword))
                {
                    throw new PasswordDoesNotMeetComplexityRulesException(Res.WmDoesNotMeetPasswordComplexityRules);
                }

                // Case-insensitive lookup using regex with escaped username and case-insensitive option
                var username = CurrentUser().UserName.ToLower();
                var filterDef = Builders<User>.Filter.Regex(
                    u => u.Name, 
                    new BsonRegularExpression($"^{Regex.Escape(username)}$", "i")
                );
                
                var user = _userManager.GetByField(CurrentUserId(), filterDef);

                // A missing caller record is reported with the Active Directory message, the same
                // refusal used for LDAP-linked accounts.
                if (user == null)
                {
                    throw new CannontChangeActiveDirectoryUserPasswordException(
                        "You cannot change the password of an Active Directory user.");
                }

                // A different UserId means an admin is changing someone else's password. A
                // matching UserId means callers are changing their own.
                if (changePasswordProxy.UserId != user.Id)
                {
                    RequiresClaims("admin");
                    // Besides the admin claim, the caller's own group must be named
                    // administrators; otherwise an alert is returned and nothing changes.
                    if (!user.Group.Name.EqualsIc("administrators"))
                    {
                        wm = CreateAlertMessage(Res.WmUserLacksAdministrativeRights);
                    }
                    else
                    {
                        var user2 = _userManager.GetById(CurrentUserId(), changePasswordProxy.UserId);

                        if (user2 != null)
                        {
                            if (user2.LinkToLdap)
                            {
                                throw new CannontChangeActiveDirectoryUserPasswordException(
                                    "You cannot change the password of an Active Directory user.");
                            }

                            // Only the hash is stored. The target's old password isn't needed on
                            // the admin path.
                            user2.Password = HashUtility.CreateHash(changePasswordProxy.NewPassword);
                            _userManager.Update(CurrentUserId(), user2);
                            wm = CreateSuccessMessage(Res.WmPasswordHasBeenUpdated);
                        }
                        else
                        {
                            wm = CreateAlertMessage(Res.WmUserNotFoundById, changePasswordProxy.UserId);
                        }
                    }
                }
                else
                {
                    if (user.LinkToLdap)
                    {
                        throw new CannontChangeActiveDirectoryUserPasswordException(
                            "You cannot change the password of an Active Directory user.");
                    }

                    var sessionId = SessionId();
                    // First-time set: no stored password and no old password supplied means the
                    // new hash is accepted without validation.
                    if (user.Password.IsEmpty() && changePasswordProxy.OldPassword.IsEmpty())
                    {
                        user.Password = HashUtility.CreateHash(changePasswordProxy.NewPassword);
                        // The session keeps the new hash as a SecureString, so later checks
                        // against the session see the current value.
                        if (sessionId != null) _sessionManager.UpdatePassword(sessionId, user.Password.ToSecureString());
                        _userManager.Update(CurrentUserId(), user);

                        wm = CreateSuccessMessage(Res.WmPasswordHasBeenUpdated);
                    }
                    else
                    {
                        // A null old password is validated as "". If the stored password is empty
                        // but an old one was supplied, the first condition fails and the result is
                        // the validation alert.
                        if ((user.Password != "" && HashUtility.ValidatePassword(changePasswordProxy.OldPassword ?? "", user.Password)))
                        {
                            user.Password = HashUtility.CreateHash(changePasswordProxy.NewPassword);
                            if (sessionId != null)
                                _sessionManager.UpdatePassword(sessionId, user.Password.ToSecureString());
                            _userManager.Update(CurrentUserId(), user);
                            wm = CreateSuccessMessage(Res.WmPasswordHasBeenUpdated);
                        }
                        else
                        {
                            wm = CreateAlertMessage(Res.WmOldPasswordFailedToValidate);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpPost("settings")]
        public WebMessage PostSettings([FromBody] JsonNode userConfig)
        {
            // Captured first, so the body is stored exactly as sent unless the password below
            // needs encrypting.
            var networkJsonString = userConfig.ToString();


            try
            {
                // A missing key gives null and skips the block. A non-string JSON value throws on
                // this cast and reaches the outer catch.
                string? netUserPass = (string)userConfig["netUserPass"];
                if (!string.IsNullOrWhiteSpace(netUserPass))
                {
                    try
                    {
                        // If decryption succeeds, the value is taken as already encrypted and left
                        // alone. Only a throw triggers encryption, so an encrypted value isn't
                        // encrypted a second time.
                        netUserPass.AesDecrypt();
                    }
                    catch
                    {
                        var updatedPass = netUserPass.AesEncrypt();
                        userConfig["netUserPass"] = updatedPass;
                        // The JSON is serialized again so that the stored text holds the encrypted
                        // value.
                        networkJsonString = userConfig.ToString();
                    }
                }

                // Case-insensitive lookup using regex with escaped username and case-insensitive option
                var username = CurrentUser().UserName.ToLower();
                var filterDef = Builders<User>.Filter.Regex(
                    u => u.Name, 
                    new BsonRegularExpression($"^{Regex.Escape(username)}$", "i")
                );
                
                var user = _userManager.GetByField(CurrentUserId(), filterDef);
                // A user without a settings object gets a new one; otherwise only its JSON text is
                // replaced.
                if (user.UserSettings == null)
                {
                    user.UserSettings = new UserSettings
                    {
                        SettingsInJson = networkJsonString
                    };
                }
                else
                {
                    user.UserSettings.SettingsInJson = networkJsonString;
                }

                _userManager.Update(CurrentUserId(), user);
            }
            catch (Exception e)
            {
                // Failures are logged and returned to the caller as an error message.
                _logManager.Warn(e, "Post USettings");
                return CreateErrorMessage(e);
            }

            return CreateSuccessMessage("Settings updated.");
        }

        [HttpPost]
        public WebMessage PostUser([FromBody] User? user)
        {
            // Runs before the try, so whatever it throws isn't turned into an error message.
            RequiresClaims("admin");
            WebMessage wm;
            try
            {
                // The reserved name is matched exactly, while admin is matched through EqualsIc.
                if (user.Name == "ProfileUnity-Internal")
                {
                    throw new InvalidWebServiceCallException("User name is reserved.");
                }
                if (user.Name.EqualsIc("admin"))
                {
                    throw new InvalidWebServiceCallException(Res.WmCannotModifyAdminAccount);
                }

                // Trimming comes after the reserved-name checks, so they see the untrimmed value.
                user.Name = user.Name.Trim();

                var name = user.Name;
                var credentials = GetCurrentCredentials();


                // A blank name falls back to the caller's name for the lookup only. user.Name
                // stays empty, so when nothing is found the final branch reports that the user
                // could not be located.
                if (name.IsEmpty())
                {
                    name = credentials.Username;
                }

                // Case-insensitive lookup using regex with escaped username and case-insensitive option
                var lowerName = name.ToLower();
                // The filter also requires the same Type, so the same name under a different Type
                // counts as another user.
                var filterDef = Builders<User>.Filter.And(
                    Builders<User>.Filter.Regex(u => u.Name, new BsonRegularExpression($"^{Regex.Escape(lowerName)}$", "i")),
                    Builders<User>.Filter.Eq(u => u.Type, user.Type)
                );

                // A valid ObjectId means an edit by id. Anything else is looked up by name and
                // type.
                var user2 = user.Id.IsValidObjectId()
                    ? _userManager.GetById(CurrentUserId(), user.Id)
                    : _userManager.GetByField(CurrentUserId(), filterDef);

                if (user2 != null)
                {
                    // For example, a new record with no id whose name matches an existing user
                    // finds that user, and their ids differ, so this is a duplicate.
                    if (user2.Id != user.Id)
                    {
                        throw new InvalidWebServiceCallException(Res.WmUserAlreadyExists);
                    }
                    if (user2.Name.EqualsIc("admin"))
                    {
                        throw new InvalidWebServiceCallException(Res.WmCannotModifyAdminAccount);
                    }

                    // When the record is the caller's own, the group, disabled and LDAP flags are
                    // kept, so callers can't change their own access through this call.
                    bool isCurrentUser = string.Equals(user2.Name, credentials.Username, StringComparison.CurrentCultureIgnoreCase);

                    if (!isCurrentUser)
                    {
                        user2.GroupId = user.GroupId;
                        user2.Disabled = user.Disabled;
                        user2.LinkToLdap = user.LinkToLdap;
                    }

                    // Settings are always copied, including a null value. No other field from the
                    // body reaches an existing record.
                    user2.UserSettings = user.UserSettings;


                    user2 = _userManager.Update(CurrentUserId(), user2);
                    wm = CreateSuccessMessage(Res.WmUserHasBeenUpdated, user.Name);
                    wm.Tag = new UserProxy(user2);
                }
                else if (user.Name.IsNotEmpty())
                {
                    // Only local accounts that aren't LDAP-linked have their password checked and
                    // hashed; other accounts skip both steps.
                    if (!user.LinkToLdap && user.Type == UserCategoryType.Local)
                    {
                        if (!HashUtility.CheckComplexity(user.Password))
                        {
                            throw new PasswordDoesNotMeetComplexityRulesException(Res.WmDoesNotMeetPasswordComplexityRules);
                        }
                        user.Password = HashUtility.CreateHash(user.Password);
                    }

                    // Update also creates the new record, and the saved result is returned in the
                    // proxy.
                    user2 = _userManager.Update(CurrentUserId(), user);
                    wm = CreateSuccessMessage(Res.WmUserHasBeenCreated, user.Name);
                    wm.Tag = new UserProxy(user2);
                }
                else
                {
                    // Reached only when nothing was found and the submitted name is empty.
                    wm = CreateErrorMessage(Res.WmCouldNotLocateUser);
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }
    }
}
