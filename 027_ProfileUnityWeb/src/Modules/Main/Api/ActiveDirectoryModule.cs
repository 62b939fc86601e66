/*
 * Exposes Active Directory lookups and creation of groups and OUs as web API handlers on an
 * authenticated module. Each handler starts with a success message, resolves Windows credentials
 * from the current session, and hands the query-string values to the AD manager. The result goes
 * into the message Tag. Any exception replaces the whole message with an error message, so callers
 * always get a message object back. Most handlers reject missing Windows credentials unless
 * GovMode is on. The tree handler falls back to the role manager's service account, and the
 * domains handler uses an authorization check instead of credentials.
 */
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Web.Modules.Main.Api
{
    /// <summary>
    /// Registers its GET and POST routes in the constructor; the base is built with the "ad" key
    /// alongside the shared managers it exposes (LogManager, RoleManager, WebServiceManager).
    /// </summary>
    public class ActiveDirectoryModule : AuthenticatedApiModule
    {
        /// <summary>
        /// Every handler below delegates its directory work to this manager; the module itself only
        /// parses the request and shapes the response.
        /// </summary>
        private readonly IActiveDirectoryManager _activeDirectoryManager;
        private readonly IImpersonationFactory _impersonationFactory;

        public ActiveDirectoryModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager,
            ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, Public.Interfaces.Entity.Managers.IRoleManager roleManager,
            IImpersonationFactory impersonationFactory, IActiveDirectoryManager activeDirectoryManager, IProuMongoDbHelpers prouMongoDbHelpers, ILicenseManager licenseManager)
            : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "ad")
        {
            _impersonationFactory = impersonationFactory;
            _activeDirectoryManager = activeDirectoryManager;

            // Each handler is passed to RerouteOrRun rather than called directly, so the base
            // decides whether the handler runs for a given request.
            Get[""] = _ => RerouteOrRun(GetAdHierarchy);
            Get["computer"] = _ => RerouteOrRun(GetComputers);
            Get["domains"] = _ => RerouteOrRun(GetDomains);
            Get["domaincontroller"] = _ => RerouteOrRun(GetDomainControllers);
            Get["group"] = _ => RerouteOrRun(GetGroups);
            Get["ou"] = _ => RerouteOrRun(GetOrganizationUnits);
            Get["user"] = _ => RerouteOrRun(GetUsers);

            // Both POST routes read their inputs from the query string, not from the request body.
            Post["ou"] = _ => RerouteOrRun(PostOrganizationUnits);
            Post["group"] = _ => RerouteOrRun(PostGroup);
        }

        /// <summary>
        /// GET /ad
        /// Gets the AD tree, or searches AD objects when a search term is given.
        /// </summary>
        /// <returns>status message</returns>
        private Object GetAdHierarchy()
        {
            var message = CreateSuccessMessage();
            try
            {
                string domain = Request.Query.domain;
                // If the session's credentials are absent or not Windows credentials, the role
                // manager's service account is used; the request fails only when both are null,
                // and GovMode plays no part here.
                var credentials = GetCurrentCredentials() as IWindowsCredentials ?? RoleManager.ServiceAccount;
                if (credentials == null)
                {
                    throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);
                }

                // An empty search term returns the full tree for the domain; any non-empty term,
                // e.g. "sales", switches to a search of AD objects instead.
                if (SearchTerm.IsEmpty())
                {
                    LogManager.Debug("Retrieving AD tree.");
                    message.Tag = _activeDirectoryManager.GetAdTree(domain, credentials);
                }
                else
                {
                    LogManager.Debug("Searching AD tree : " + SearchTerm);
                    message.Tag = _activeDirectoryManager.SearchAdObjects(SearchTerm, domain, credentials);
                }
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        private Object GetComputers()
        {
            var message = CreateSuccessMessage();
            try
            {
                LogManager.Debug("Retrieving all computers.");
                string domain = Request.Query.domain;
                var credentials = GetCurrentCredentials() as IWindowsCredentials;
                // In GovMode a null credentials value is allowed through and passed to the manager
                // as is.
                if (credentials == null && !WebServiceManager.Settings.GovMode)
                    throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);

                // A null result is replaced by an empty list, so the client receives an empty
                // collection rather than a null Tag.
                message.Tag = _activeDirectoryManager.GetComputers(SearchTerm, domain, credentials) ?? new List<IComputer>();
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        private Object GetDomainControllers()
        {
            var message = CreateSuccessMessage();
            try
            {
                var adList = new List<IDomainController>();
                // No credential check here: null credentials are passed straight to the manager.
                var credentials = GetCurrentCredentials() as IWindowsCredentials;

                // Any failure from the directory query is caught locally and logged as a warning.
                // The response then holds a single controller built from environment values with
                // DateTime.MinValue, so this route still succeeds.
                try
                {
                    adList.AddRange(_activeDirectoryManager.GetDomainControllers(credentials));
                }
                catch (Exception ex)
                {
                    //incase we cannot access AD, use the environment variables
                    LogManager.Warn(ex,"Get DC");
                    adList.Add(new Web.ActiveDirectory.Proxies.DomainControllerProxy(DateTime.MinValue,
                    EnvironmentUtility.DomainName, EnvironmentUtility.DomainControllerIpAddress));
                }

                message.Tag = adList;
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        private Object GetDomains()
        {
            var message = CreateSuccessMessage();
            IList<IDomain> results = null;
            try
            {
                // Authorization is checked explicitly because this handler does not resolve
                // session credentials.
                ThrowErrorIfNotAuthorized();
                bool getForestChildren = false;
                // A missing key becomes "", which fails TryParse and leaves the default false.
                // bool.TryParse ignores case, so "True" or "true" enables forest children, while
                // values like "1" or "yes" fall back to false.
                if (!bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["GetForestChildren"] ?? "", out getForestChildren))
                    getForestChildren = false; //default
                results = _activeDirectoryManager.GetDomains(getForestChildren);
            }
            catch (Exception ex)
            {
                // The error message is built from the exception text with a prefix, rather than
                // from the exception object as the other handlers do.
                message = CreateErrorMessage("Failed to retrieve domains: " + ex.Message);
            }

            // Tag is assigned after the catch, so on failure the error message carries a null Tag.
            message.Tag = results;
            return message;
        }

        private Object GetGroups()
        {
            var message = CreateSuccessMessage();
            try
            {
                var credentials = GetCurrentCredentials() as IWindowsCredentials;
                if (credentials == null && !WebServiceManager.Settings.GovMode) throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);
                string domain = Request.Query.domain;
                string group = Request.Query.group;
                bool includeNetbios = Request.Query.IncludeNetbios;
                // Without a group parameter all groups matching the search term are listed; with
                // one, only that group is fetched, with "" passed as the domain rather than the
                // query's domain.
                if (((string)group).IsEmpty())
                {
                    LogManager.Debug("Retrieving AD groups.");
                    var groups = _activeDirectoryManager.GetAllGroups(SearchTerm, includeNetbios, domain, true, credentials) ?? new List<IGroup>();
                    message.Tag = groups;
                    // The count is logged after the null result has been replaced, so an empty
                    // lookup logs 0 instead of throwing.
                    LogManager.Debug($"Retrieving AD groups; results: {groups.Count}");
                }
                else
                {
                    LogManager.Debug("Retrieving AD group '{0}'.", group);
                    message.Tag = _activeDirectoryManager.GetGroup(group, "", credentials);
                }
            }
            catch (Exception ex)
            {
                // The failure text is logged at debug level before the error message replaces the
                // success message.
                LogManager.Debug("Retrieving results failure: " + ex.Message);
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        private Object GetOrganizationUnits()
        {
            var message = CreateSuccessMessage();
            try
            {
                var credentials = GetCurrentCredentials() as IWindowsCredentials;
                if (credentials == null && !WebServiceManager.Settings.GovMode) 
                    throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);

                string domain = Request.Query.domain;
                string ou = Request.Query.ou;
                // The nullable cast makes a missing byDistinguishedName parameter read as false,
                // so lookups default to matching by name.
                var byDistinguishedName = (bool?)Request.Query.byDistinguishedName ?? false;

                if (((string) ou).IsEmpty())
                {
                    LogManager.Debug("Retrieving all OUs.");
                    message.Tag = _activeDirectoryManager.GetOrganizationalUnits(SearchTerm, domain, credentials) ?? new List<IOu>();
                }
                else
                {
                    LogManager.Debug("Retrieving OU '{0}'.", ou);
                    // The cast to object gives both branches of the conditional a common type,
                    // since the two lookups can return different types.
                    message.Tag = byDistinguishedName
                        ? (object)_activeDirectoryManager.GetOrganizationalUnitByDistinguishedName(ou, "", credentials)
                        : _activeDirectoryManager.GetOrganizationalUnitByName(ou, "", credentials);
                }
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        private Object GetUsers()
        {
            var message = CreateSuccessMessage();
            try
            {
                var credentials = GetCurrentCredentials() as IWindowsCredentials;
                if (credentials == null && !WebServiceManager.Settings.GovMode) 
                    throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);

                string domain = Request.Query.domain;
                // As with byDistinguishedName, an absent countOnly parameter reads as false and
                // the full user list is returned.
                var countOnly = (bool?)Request.Query.countOnly ?? false;
                var group = (string)Request.Query.group;
                LogManager.Debug("Retrieving users.");

                // An empty group parameter searches users by the search term in the domain;
                // otherwise the members of the named group are returned.
                var allUsers = ((string) group).IsEmpty()
                    ? _activeDirectoryManager.GetUsers(SearchTerm, domain, credentials)
                    : _activeDirectoryManager.GetUsersFromGroup(group, false, domain, credentials);
                // With countOnly the Tag holds just the number, e.g. 42 found users give Tag = 42
                // instead of the 42 user objects.
                if (countOnly)
                {
                    message.Tag = allUsers.Count;
                }
                else
                {
                    message.Tag = allUsers;
                }
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// POST /group
        /// Create a group object on AD store.
        /// </summary>
        /// <returns>status message</returns>
        private Object PostGroup()
        {
            // On success the Tag is left unset; the message only signals that creation raised no
            // exception.
            var message = CreateSuccessMessage();
            try
            {
                var credentials = GetCurrentCredentials() as IWindowsCredentials;
                if (credentials == null && !WebServiceManager.Settings.GovMode)
                    throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);

                string domain = Request.Query.domain;
                string group = Request.Query.group;
                string ou = Request.Query.ou;
                // Group name, OU and domain all come from the query string and are passed to the
                // manager unvalidated.
                LogManager.Debug("Creating AD group '" + group + "' on OU " + ou + " on Domain " + domain + ".");
                _activeDirectoryManager.CreateGroup(group, ou, domain, credentials);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;

        }

        /// <summary>
        /// POST /ou
        /// Create an Orginization Unit object on AD store.
        /// </summary>
        /// <returns>status message</returns>
        private Object PostOrganizationUnits()
        {
            var message = CreateSuccessMessage();
            try
            {
                var credentials = GetCurrentCredentials() as IWindowsCredentials;
                if (credentials == null && !WebServiceManager.Settings.GovMode) 
                    throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);

                string ou = Request.Query.ou;
                string domain = Request.Query.domain;
                LogManager.Debug("Creating AD OU " + ou + " on Domain " + domain + ".");
                // Checks whether the OU exists by distinguished name before creating it. If found,
                // it only logs and still returns success, so repeated posts are harmless. Only the
                // not-found exception leads to creation; any other lookup failure reaches the
                // outer catch and becomes an error.
                try
                {
                    _activeDirectoryManager.GetOrganizationalUnitByDistinguishedName(ou, domain, credentials);
                    LogManager.Info("OU already exists: '{0}'.",ou);
                }
                catch (ActiveDirectoryOrginazationalUnitNotFoundException)
                {
                    LogManager.Info("Creating OU '{0}'.", ou);
                    _activeDirectoryManager.CreateOrganizationalUnitByDistinguishedName(ou, domain, credentials);
                }
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

    }
}
