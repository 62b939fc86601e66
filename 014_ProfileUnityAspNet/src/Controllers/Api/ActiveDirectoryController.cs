/*
 * Serves the api/ad endpoints, which read Active Directory data (tree, computers, domain
 * controllers, domains, groups, OUs, users) and create groups and OUs through the injected
 * directory manager. Each action starts with a success WebMessage, puts its result in Tag, and
 * swaps in an error message built from any caught exception, so failures come back as a returned
 * message rather than an unhandled error. Most reads go through ExecuteWithCredentialFallback,
 * which runs the directory call with the caller's current Windows credentials and, if that call
 * throws, retries once with different session credentials. The two create actions call the manager
 * directly and need credentials unless the web service settings are in gov mode. RefreshDomains
 * writes the enumerated domain names into the host settings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Security.Authentication;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Model;
using ProfileUnity.AspNet.Model.ActiveDirectory;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities.Directory;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Utility;
using Microsoft.AspNetCore.Mvc;

namespace ProfileUnity.AspNet.Controllers.Api
{
    [Route("api/ad")]
    [ApiController]
    public class ActiveDirectoryController : ApiControllerBase
    {
        /// <summary>
        /// Performs every directory query and creation in this controller; each call receives the
        /// credentials chosen by the action.
        /// </summary>
        private readonly IActiveDirectoryManager _activeDirectoryManager;
        private readonly IImpersonationFactory _impersonationFactory;
        /// <summary>
        /// Read here only for Settings.GovMode, which decides whether missing credentials are
        /// allowed.
        /// </summary>
        private readonly IWebServiceManager _webServiceManager;
        /// <summary>
        /// Receives the searchable domain names in RefreshDomains.
        /// </summary>
        private readonly IHostProuSettings _hostProuSettings;
        /// <summary>
        /// Logger and _roleManager, used below, come from the base class, which gets the log, role,
        /// session and message dependencies.
        /// </summary>
        public ActiveDirectoryController(
            IActiveDirectoryManager activeDirectoryManager,
            IImpersonationFactory impersonationFactory,
            ILogManager logManager,
            IRoleManager roleManager,
            ISessionManager sessionManager,
            IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager,
            IHostProuSettings hostProuSettings)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _activeDirectoryManager = activeDirectoryManager;
            _impersonationFactory = impersonationFactory;
            _webServiceManager = webServiceManager;
            _hostProuSettings = hostProuSettings;
        }

        /// <summary>
        /// Executes an AD operation with primary credentials, falling back to session
        /// credentials if the primary credentials fail. This handles cases where
        /// role-stored or fallback credentials are stale or incorrect.
        /// </summary>
        private T ExecuteWithCredentialFallback<T>(IWindowsCredentials primaryCredentials, Func<IWindowsCredentials, T> adOperation, string operationDescription)
        {
            // If no primary credentials, try session credentials directly
            if (primaryCredentials == null)
            {
                // With no primary credentials, only gov mode continues; the operation is then
                // called once with null, and session credentials are not tried.
                if (!_webServiceManager.Settings.GovMode)
                {
                    throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);
                }
                // No try/catch on this path, so any exception from the operation goes straight to
                // the calling action.
                return adOperation(null);
            }

            try
            {
                // On success, session credentials are never read.
                return adOperation(primaryCredentials);
            }
            catch (Exception primaryEx)
            {
                // Looked up only after the primary attempt has failed.
                IWindowsCredentials sessionCredentials = GetSessionWindowsCredentials();

                // Only retry with session credentials if they're different from primary
                if (sessionCredentials != null && !string.Equals(sessionCredentials.Username, primaryCredentials.Username, StringComparison.OrdinalIgnoreCase))
                {
                    // The user names are compared case-insensitively, so primary "svc" and session
                    // "SVC" count as the same account and the original exception is rethrown
                    // without a retry.
                    Logger.Debug($"AD operation '{operationDescription}' failed with primary credentials, retrying with session credentials.");
                    try
                    {
                        return adOperation(sessionCredentials);
                    }
                    catch (Exception sessionEx)
                    {
                        Logger.Warn($"AD operation '{operationDescription}' failed with both primary and session credentials.");
                        // Both exceptions are kept, and the calling action's CreateErrorMessage
                        // receives this aggregate instead of either original error.
                        throw new AggregateException($"AD operation '{operationDescription}' failed with both credential sets.", primaryEx, sessionEx);
                    }
                }

                // No different session credentials to try, rethrow original
                throw;
            }
        }

        /// <summary>
        /// The empty template maps this action to GET api/ad itself.
        /// </summary>
        [HttpGet()]
        public WebMessage GetAdHierarchy([FromQuery] string domain, [FromQuery] string searchTerm)
        {
            WebMessage returnResult = CreateSuccessMessage();

            try
            {
                // Rejects the request before any credential or config work when domain fails
                // validation; the short code names the calling action.
                ValidateParameters("GAH", (domain, "domain"));

                // Unlike the other reads, this one falls back to the role manager's service
                // account when the caller has no Windows credentials, so the fallback helper's
                // null branch does not apply here.
                IWindowsCredentials credentials = GetCurrentCredentials() as IWindowsCredentials ?? _roleManager.ServiceAccount;
                if (credentials == null)
                {
                    throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);
                }

                // Check if AD queries should be run in an out-of-process proxy host
                string useProxyConfig = ConfigurationManager.AppSettings["RunGroupADQueriesOutOfProcess"];
                // bool.Parse accepts only "true" or "false" (case-insensitive); any other
                // non-empty value throws, and the outer catch returns it as an error message.
                bool useProxy = !string.IsNullOrEmpty(useProxyConfig) && bool.Parse(useProxyConfig);

                int adOoPMaxTries;
                // A missing key becomes "", which TryParse rejects, so the default applies; for
                // example, an absent or non-numeric ADOoPMaxTries gives 5 tries.
                if (!int.TryParse(ConfigurationManager.AppSettings["ADOoPMaxTries"] ?? "", out adOoPMaxTries))
                    adOoPMaxTries = 5;
                
                int adOoPTryTimeoutMs;
                if (!int.TryParse(ConfigurationManager.AppSettings["ADOoPTryTimeoutMs"] ?? "", out adOoPTryTimeoutMs))
                    adOoPTryTimeoutMs = 10000;
                
                int adOoPWaitBetweenTriesMs;
                if (!int.TryParse(ConfigurationManager.AppSettings["ADOoPWaitBetweenTriesMs"] ?? "", out adOoPWaitBetweenTriesMs))
                    adOoPWaitBetweenTriesMs = 500;

                // An empty search term returns the whole tree for the domain, otherwise only
                // matching objects.
                if (searchTerm.IsEmpty())
                {
                    Logger.Debug($"Retrieving AD tree.");
                    returnResult.Tag = ExecuteWithCredentialFallback(credentials, creds =>
                        _activeDirectoryManager.GetAdTree(domain, creds), "GetAdTree");
                }
                else
                {
                    Logger.Debug($"Searching AD tree : {searchTerm}");
                    returnResult.Tag = ExecuteWithCredentialFallback<IList<IDirectoryObject>>(credentials, creds =>
                        _activeDirectoryManager.SearchAdObjects(searchTerm, domain, creds), "SearchAdObjects");
                }
            }
            catch (Exception ex)
            {
                returnResult = CreateErrorMessage(ex);
            }

            return returnResult;
        }

        [HttpGet("computer")]
        public WebMessage GetComputers([FromQuery] string domain, [FromQuery] string searchTerm)
        {
            WebMessage returnResult = CreateSuccessMessage();

            try
            {
                ValidateParameters("GC", (domain, "domain"));

                Logger.Debug($"Retrieving all computers.");
                // There is no service-account fallback here, so a caller without Windows
                // credentials is rejected unless gov mode is on.
                IWindowsCredentials credentials = GetCurrentCredentials() as IWindowsCredentials;
                returnResult.Tag = ExecuteWithCredentialFallback(credentials, creds =>
                {
                    var result = _activeDirectoryManager.GetComputers(searchTerm, domain, creds);
                    // A null from the manager becomes an empty list, so a successful response
                    // always carries a list.
                    return result ?? (IList<IComputer>)new List<IComputer>();
                }, "GetComputers");
            }
            catch (Exception ex)
            {
                returnResult = CreateErrorMessage(ex);
            }

            return returnResult;
        }

        [HttpGet("domaincontroller")]
        public WebMessage GetDomainControllers()
        {
            WebMessage returnResult = CreateSuccessMessage();

            try
            {
                var results = new List<IDomainController>();
                IWindowsCredentials credentials = GetCurrentCredentials() as IWindowsCredentials;
                // Failures of the enumeration are handled here and not by the outer catch, so this
                // endpoint still reports success.
                try
                {
                    results.AddRange(_activeDirectoryManager
                        .GetDomainControllers(credentials));
                }
                catch (Exception getExEx)
                {
                    Logger.Warn(getExEx, "Get DC");
                    results.Add(new DomainControllerProxy(DateTime.MinValue, EnvironmentUtility.DomainName,
                        EnvironmentUtility.DomainControllerIpAddress, null, null));
                }
                returnResult.Tag = results;
            }
            catch (Exception ex)
            {
                returnResult = CreateErrorMessage(ex);
            }

            return returnResult;
        }

        [HttpGet("domains")]
        public WebMessage GetDomains()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            WebMessage returnResult = CreateSuccessMessage();

            DomainEnumerationResult result = null;

            try
            {
                // Without the admin claim this throws, and the catch turns it into an error
                // message.
                RequiresClaims("admin");

                result = _activeDirectoryManager
                    .GetDomains(AppConfigUtility.Get<bool>("GetForestChildren", false));
            }
            catch (Exception ex)
            {
                // Only the exception message is passed on, not the exception itself.
                returnResult = CreateErrorMessage($"Failed to retrieve domains: {ex.Message}");
            }

            // Set after the try/catch, so on failure the error message's Tag becomes null because
            // result is still null.
            returnResult.Tag = result?.Domains;

            stopwatch.Stop();
            // The domain count reads 0 when enumeration failed or returned no list.
            Logger.Debug($"[PERF] ActiveDirectoryController.GetDomains - Total: {stopwatch.ElapsedMilliseconds}ms | DomainsFound: {result?.Domains?.Count ?? 0}");

            return returnResult;
        }

        [HttpPost("domains/refresh")]
        public WebMessage RefreshDomains()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            WebMessage returnResult = CreateSuccessMessage();

            try
            {
                // Refreshing is limited to admins, as listing is.
                RequiresClaims("admin");

                DomainEnumerationResult result = _activeDirectoryManager
                    .GetDomains(AppConfigUtility.Get<bool>("GetForestChildren", false));

                // Safety guard: if domain enumeration returns nothing, abort rather
                // than wipe the searchable domains list. A transient LDAP/DC issue
                // must never be able to blank out every searchable domain.
                if (result == null || result.Domains == null || result.Domains.Count == 0)
                {
                    returnResult = CreateErrorMessage("Domain enumeration returned no domains; the searchable domains list was left unchanged.");
                }
                else
                {
                    // Select is lazy, so the names are produced only when SyncSearchableDomains
                    // enumerates them.
                    IEnumerable<string> names = result.Domains.Select(d => d.Name);
                    // The Complete flag is passed with the names so that the sync can tell a
                    // partial enumeration from a full one.
                    _hostProuSettings.SyncSearchableDomains(names, result.Complete);

                    if (!result.Complete)
                    {
                        // A partial enumeration still counts as success; only the message text
                        // tells the caller that some domains were unreachable.
                        returnResult = CreateSuccessMessage("Some trusted domains could not be reached (a domain controller may be offline); the reachable domains were updated and none were removed.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Refresh Domains");
                returnResult = CreateErrorMessage($"Failed to refresh domains: {ex.Message}");
            }

            stopwatch.Stop();
            Logger.Debug($"[PERF] ActiveDirectoryController.RefreshDomains - Total: {stopwatch.ElapsedMilliseconds}ms");

            return returnResult;
        }

        [HttpGet("group")]
        public WebMessage GetGroups([FromQuery] string domain, [FromQuery] string group, [FromQuery] string searchTerm, [FromQuery] bool includeNetbios = true)
        {
            WebMessage returnResult = CreateSuccessMessage();

            try
            {
                // Domain is validated even on the single-group path, which does not pass it to the
                // manager.
                ValidateParameters("GG", (domain, "domain"));

                IWindowsCredentials credentials = GetCurrentCredentials() as IWindowsCredentials;

                if (group.IsEmpty())
                {
                    Logger.Debug($"Retrieving AD groups.");
                    IList<IGroup> results = ExecuteWithCredentialFallback(credentials, creds =>
                    {
                        // A null from the manager becomes an empty list, so the Count in the log
                        // line below cannot fail on null.
                        var searchResults = _activeDirectoryManager.GetAllGroups(searchTerm, includeNetbios, domain, true, creds);
                        return searchResults ?? (IList<IGroup>)new List<IGroup>();
                    }, "GetGroups");

                    returnResult.Tag = results;
                    Logger.Debug($"Retrieving AD groups; results: {results.Count}");
                }
                else
                {
                    Logger.Debug("Retrieving AD group '{0}'.", group);
                    // A named group is looked up with an empty string in place of the domain.
                    returnResult.Tag = ExecuteWithCredentialFallback(credentials, creds =>
                        _activeDirectoryManager.GetGroup(group, "", creds), "GetGroup");
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Retrieving results failure: " + ex.Message);

                returnResult = CreateErrorMessage(ex);
            }

            return returnResult;
        }

        [HttpGet("ou")]
        public WebMessage GetOrganizationUnits([FromQuery] string domain, [FromQuery] string ou, [FromQuery] bool? byDistinguishedName, [FromQuery] string searchTerm)
        {
            WebMessage returnResult = CreateSuccessMessage();

            try
            {
                IWindowsCredentials credentials = GetCurrentCredentials() as IWindowsCredentials;

                // An omitted flag means the OU is looked up by name.
                if (byDistinguishedName == null)
                    byDistinguishedName = false;

                if (ou.IsEmpty())
                {
                    Logger.Debug($"Retrieving all OUs.");

                    // The domain is required only when listing; single-OU lookups pass an empty
                    // string as the domain.
                    ValidateParameters("GOU", (domain, "domain"));
                    returnResult.Tag = ExecuteWithCredentialFallback(credentials, creds =>
                    {
                        var result = _activeDirectoryManager.GetOrganizationalUnits(searchTerm, domain, creds);
                        return result ?? (IList<IOu>)new List<IOu>();
                    }, "GetOrganizationalUnits");
                }
                else
                {
                    Logger.Debug("Retrieving OU '{0}'.", ou);
                    // A single lambda picks the lookup, so the credential fallback covers both the
                    // by-DN and the by-name lookup.
                    returnResult.Tag = ExecuteWithCredentialFallback(credentials, creds =>
                        byDistinguishedName.Value
                        ? _activeDirectoryManager.GetOrganizationalUnitByDistinguishedName(ou, "", creds)
                        : _activeDirectoryManager.GetOrganizationalUnitByName(ou, "", creds), "GetOrganizationalUnit");
                }
            }
            catch (Exception ex)
            {
                returnResult = CreateErrorMessage(ex);
            }

            return returnResult;
        }

        [HttpGet("user")]
        public WebMessage GetUsers([FromQuery] string domain, [FromQuery] string group, [FromQuery] bool? countOnly, [FromQuery] string searchTerm)
        {
            WebMessage returnResult = CreateSuccessMessage();

            try
            {
                ValidateParameters("GU", (domain, "domain"));
                IList<IUser> results;

                IWindowsCredentials credentials = GetCurrentCredentials() as IWindowsCredentials;

                // An omitted countOnly returns the full user list.
                if (countOnly == null)
                    countOnly = false;

                Logger.Debug($"Retrieving users.");
                // A non-empty group returns that group's members; otherwise users matching
                // searchTerm in the domain.
                results = ExecuteWithCredentialFallback(credentials, creds =>
                    group.IsEmpty()
                        ? _activeDirectoryManager.GetUsers(searchTerm, domain, creds)
                        : _activeDirectoryManager.GetUsersFromGroup(group, false, domain, creds), "GetUsers");

                if (countOnly.Value)
                {
                    // Tag then holds just the integer count, not the users.
                    returnResult.Tag = results.Count;
                }
                else
                {
                    returnResult.Tag = results;
                }
            }
            catch (Exception ex)
            {
                returnResult = CreateErrorMessage(ex);
            }

            return returnResult;
        }

        [HttpPost("group")]
        public WebMessage PostGroup([FromQuery] string domain, [FromQuery] string group, [FromQuery] string ou)
        {
            WebMessage returnResult = CreateSuccessMessage();

            try
            {
                // All three values are validated before credentials are checked, so a bad
                // parameter fails first.
                ValidateParameters("PG", (domain, "domain"), (group, "group"), (ou, "ou"));

                IWindowsCredentials credentials = GetCurrentCredentials() as IWindowsCredentials;
                // Uses the same credential rule as the fallback helper, but there is no retry with
                // session credentials.
                if (credentials == null && !_webServiceManager.Settings.GovMode)
                {
                    throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);
                }

                Logger.Debug($"Creating AD group '{group}' on OU {ou} " +
                                           $"on Domain {domain}.");
                _activeDirectoryManager.CreateGroup(group, ou, domain, credentials);
            }
            catch (Exception ex)
            {
                returnResult = CreateErrorMessage(ex);
            }

            return returnResult;
        }

        [HttpPost("ou")]
        public WebMessage PostOrganizationUnits([FromQuery] string domain, [FromQuery] string ou)
        {
            WebMessage returnResult = CreateSuccessMessage();

            try
            {
                ValidateParameters("POU", (domain, "domain"), (ou, "ou"));

                IWindowsCredentials credentials = GetCurrentCredentials() as IWindowsCredentials;
                if (credentials == null && !_webServiceManager.Settings.GovMode)
                {
                    throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);
                }

                Logger.Debug($"Creating AD OU {ou} on Domain {domain}.");
                // Creation happens only when the lookup throws the not-found exception; any other
                // lookup failure reaches the outer catch and returns an error, and an existing OU
                // is left as is and reported as success.
                try
                {
                    _activeDirectoryManager.GetOrganizationalUnitByDistinguishedName(ou, domain, credentials);
                    Logger.Info("OU already exists: '{0}'.", ou);
                }
                catch (ActiveDirectoryOrginazationalUnitNotFoundException)
                {
                    Logger.Info("Creating OU '{0}'.", ou);
                    _activeDirectoryManager.CreateOrganizationalUnitByDistinguishedName(ou, domain, credentials);
                }
            }
            catch (Exception ex)
            {
                returnResult = CreateErrorMessage(ex);
            }

            return returnResult;
        }
    }
}
