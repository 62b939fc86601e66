/*
 * Serves the admin endpoints under api/server/roles: reading one role, paging and searching roles,
 * listing role types, deleting, creating or editing a role, and attaching directory users to a
 * role. Each action starts from a success WebMessage and replaces it with an error, invalid-form
 * or alert message, so failures inside the try blocks come back as a WebMessage. Role writes run
 * inside an impersonation scope built from the caller's Windows credentials or the role manager's
 * service account. Adding users first resolves each local user to a directory SID through
 * GetAdUser, then appends all new SIDs to the role and saves the role once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Model;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Web;
using static ProfileUnity.Public.Utility.Roles;

namespace ProfileUnity.AspNet.Controllers.Api.Server
{
    [Route("api/server/[controller]")]
    [ApiController]
    public class RolesController : ApiControllerBase
    {
        /// <summary>
        /// Resolves local user names to directory accounts carrying SIDs, used only by GetAdUser.
        /// </summary>
        private readonly IActiveDirectoryManager _activeDirectoryManager;
        private readonly IImpersonationFactory _impersonationFactory;
        private readonly IUserManager _userManager;
        /// <summary>
        /// Read only in PostRole, for the GovMode setting that lets a missing credential through.
        /// </summary>
        private readonly IWebServiceManager _webServiceManager;

        /// <summary>
        /// Only the four services this controller uses directly are stored here; the rest are
        /// handed to the base constructor.
        /// </summary>
        public RolesController(IActiveDirectoryManager activeDirectoryManager, IImpersonationFactory impersonationFactory, ILogManager logManager, IRoleManager roleManager, ISessionManager sessionManager, IUserManager userManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager) : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _activeDirectoryManager = activeDirectoryManager;
            _impersonationFactory = impersonationFactory;
            _userManager = userManager;
            _webServiceManager = webServiceManager;
        }

        // DELETE: api/server/roles/5
        [HttpDelete("{id}")]
        public WebMessage DeleteRole(
            [FromRoute] string id
        )
        {
            // This check sits before the try block, so a failure here is not turned into an error
            // message by the catch below.
            RequiresClaims(new[] { "admin" });
            var message = CreateSuccessMessage();

            try
            {
                RequiresClaims(new[] { "admin" });
                _roleManager.Delete(CurrentUserId(), id);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        /// <summary>
        /// Looks up by email when the name contains '@', otherwise by username with a search
        /// fallback. Every lookup failure is logged at debug level and swallowed, so a null result
        /// means either not found or failed.
        /// </summary>
        private IUser GetAdUser(string name)
        {
            IUser adUser = null;

            if (name.Contains("@"))
            {
                // Email lookup
                try { adUser = _activeDirectoryManager.GetUserByEmail(name, true, ""); }
                catch (Exception ex) { _logger.Debug(ex, $"GetAdUser: email lookup failed for '{name}'"); }
            }
            else
            {
                // Username path: try direct lookup first
                try { adUser = _activeDirectoryManager.GetUserByUsername(name, "", true, null); }
                catch (Exception ex) { _logger.Debug(ex, $"GetAdUser: Username lookup failed for '{name}'"); }

                // Fallback: if direct lookup returned nothing or a user with no SID, try AD search
                if (adUser == null || string.IsNullOrEmpty(adUser.Sid))
                {
                    // A user found without a SID is replaced only if the fallback finds exactly
                    // one match; otherwise that SID-less user is still returned.
                    if (adUser != null)
                        _logger.Debug($"GetAdUser: Username lookup returned user without SID for '{name}', trying search fallback");

                    try
                    {
                        var searchResults = _activeDirectoryManager.SearchAdObjects(name, "", null);
                        // Take(2) is enough to tell one match from several. Only a single
                        // SID-bearing IUser is accepted, so a name matching two accounts gives no
                        // fallback rather than a guess.
                        var candidates = searchResults?.OfType<IUser>().Where(u => !string.IsNullOrEmpty(u.Sid)).Take(2).ToList();
                        var fallbackUser = candidates != null && candidates.Count == 1 ? candidates[0] : null;
                        if (fallbackUser != null)
                        {
                            adUser = fallbackUser;
                            _logger.Debug($"GetAdUser: Found user via search fallback for '{name}' (SID: {fallbackUser.Sid})");
                        }
                    }
                    catch (Exception ex) { _logger.Debug(ex, $"GetAdUser: AD search fallback failed for '{name}'"); }
                }
            }

            return adUser;
        }

        // GET: api/server/roles/5
        [HttpGet("{id}")]
        public WebMessage GetRole(
            [FromRoute] string id
        )
        {
            var message = CreateSuccessMessage();

            try
            {
                RequiresClaims(new[] { "admin" });
                // The role object itself is returned in Tag.
                var role = _roleManager.GetById(CurrentUserId(), id);
                message.Tag = role;
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        // GET: api/server/roles
        [HttpGet("")]
        public WebMessage GetRoles(
            [FromQuery] string searchTerm,
            [FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord
        )
        {
            var message = CreateSuccessMessage();
            try
            {
                RequiresClaims(new[] { "admin" });
                long overallCount;
                // Missing paging values become 0 and are passed on as is; how GetAll treats 0 is
                // up to GetAll.
                var queryFilter = new QueryFilter
                {
                    CurrentPage = page ?? 0,
                    ItemsPerPage = rows ?? 0,
                    SortBy = sidx,
                    SortOrder = sord,
                    SearchTerm = searchTerm
                };
                IList<RolePermission> roleList;

                if (queryFilter.SearchTerm.IsEmpty())
                {
                    roleList = _roleManager.GetAll(CurrentUserId(), queryFilter, null, null, out overallCount);
                }
                else
                {
                    // A non-empty term becomes a case-insensitive name match: 'adm' matches
                    // 'Admins' because both sides are upper-cased. SearchTerm is cleared so the
                    // filter carries no term alongside the predicate.
                    var predicate =
                        (System.Linq.Expressions.Expression<Func<RolePermission, bool>>)(item => item.Name.ToUpper().Contains(searchTerm.ToUpper()));
                    queryFilter.SearchTerm = null;
                    roleList = _roleManager.GetAll(CurrentUserId(), queryFilter, predicate, null, out overallCount);
                }

                // overallCount, filled by GetAll, is passed with the requested rows and page to
                // build the grid response.
                message.Tag = WrapGridResults(roleList, rows, page, overallCount);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        // GET: api/server/roles/types
        [HttpGet("types")]
        public WebMessage GetRoleTypes()
        {
            var message = CreateSuccessMessage();
            try
            {
                // Get.AllRoles comes from the statically imported Roles utility.
                message.Tag = Get.AllRoles;
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        // POST: api/server/roles
        [HttpPost("")]
        public WebMessage PostRole(
            [FromBody] RolePermission rolePermission
        )
        {
            RequiresClaims(new[] { "admin" });

            WebMessage message;
            // A non-empty Id marks an edit, otherwise a new role. This only picks the success
            // text; the same Update call serves both cases.
            var isEdit = !string.IsNullOrEmpty(rolePermission?.Id);
            _logger.Debug($"RolePermission: isEdit={isEdit}");

            try
            {
                // The caller's Windows credentials come first, then the role manager's service
                // account. A null result is allowed through only when GovMode is on.
                var credentials = GetCurrentCredentials() as IWindowsCredentials ?? _roleManager.ServiceAccount;
                if (credentials == null && !_webServiceManager.Settings.GovMode)
                    throw new System.Security.Authentication.InvalidCredentialException(Localization.Properties.Res.WmInvalidWindowsCredentials);
                using (var impersonator = _impersonationFactory.Create(credentials))
                {
                    // Update runs inside the impersonation callback so it executes under those
                    // credentials; the using block disposes the impersonator afterwards.
                    impersonator.Impersonate(token =>
                    {
                        _roleManager.Update(CurrentUserId(), rolePermission);
                    });
                }
                message = isEdit ? CreateSuccessMessageWithKey("WmRoleEdited", "Role has been updated.") : CreateSuccessMessageWithKey("WmNewRoleAdded", "New role has been added.");
            }
            catch (EntityValidationException ex)
            {
                // Validation failures return an invalid-form message, with the individual
                // exceptions placed in Tag for the client.
                message = CreateInvalidFormMessage(ex.Message);
                message.Tag = ex.Exceptions;
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        // POST: api/server/roles/{id}/users
        [HttpPost("{id}/users")]
        public WebMessage PostRoleUsers(
            [FromRoute] string id,
            [FromBody] List<string> userIds
        )
        {
            RequiresClaims(new[] { "admin" });
            var message = CreateSuccessMessage();
            try
            {
                RequiresClaims(new[] { "admin" });
                // Per-user problems are collected here instead of thrown, so one bad user does not
                // stop the others from being processed.
                var alerts = new List<string>();
                // Unlike PostRole, a null credential is rejected here whatever the GovMode
                // setting.
                var credentials = GetCurrentCredentials() as IWindowsCredentials ?? _roleManager.ServiceAccount;
                if (credentials == null)
                    throw new System.Security.Authentication.InvalidCredentialException(Localization.Properties.Res.WmInvalidWindowsCredentials);
                var role = _roleManager.GetById(CurrentUserId(), id);
                // The role is loaded before impersonation so an unknown id fails early with
                // RolePermissionsException, reported as an error message.
                if (role == null) throw new RolePermissionsException("Role not found by ID: " + id);
                using (var impersonator = _impersonationFactory.Create(credentials))
                {
                    impersonator.Impersonate(token =>
                    {
                        var sids = new List<ActiveDirectorySid>();
                        // Each user is checked in turn. A user that is not LDAP-linked, not found
                        // in the directory, or whose SID the role already holds adds an alert and
                        // is skipped.
                        foreach (var userId in userIds)
                        {
                            var user = _userManager.GetById(CurrentUserId(), userId);
                            if (!user.LinkToLdap)
                            {
                                alerts.Add("User " + user.Name + " is not linked to LDAP.");
                                continue;
                            }

                            // The local user's Name is the lookup key, so it is treated as an
                            // email if it contains '@' and as a username otherwise.
                            var adUser = GetAdUser(user.Name);
                            if (adUser == null)
                            {
                                alerts.Add("User " + user.Name + " is not found in LDAP.");
                                continue;
                            }

                            // check to see if sid already exists
                            var exists = role.ActiveDirectorySids.FirstOrDefault(s => s.Sid == adUser.Sid);
                            if (exists != null)
                            {
                                alerts.Add("User " + user.Name + " already has this role.");
                                continue;
                            }
                            // The stored display name gets a ' [user]' suffix, for example Sales1
                            // becomes 'Sales1 [user]'.
                            sids.Add(new ActiveDirectorySid { Sid = adUser.Sid, Name = adUser.Name + " [user]" });
                        }

                        // add role back
                        if (sids.Count > 0)
                        {
                            // SIDs are appended and the role saved once, and only when at least
                            // one user qualified; if none did, nothing is written.
                            role.ActiveDirectorySids.AddRange(sids);
                            _roleManager.Update(CurrentUserId(), role);
                        }
                    });
                }

                if (alerts.Count > 0)
                {
                    // Any alert turns the whole result into an alert message, one alert per line,
                    // even when other users were added.
                    message = CreateAlertMessage("Users were processed, but there were some alerts:\r\n\r\n" + string.Join("\r\n", alerts));
                }
                else
                {
                    message = CreateSuccessMessage("User(s) were processed for this role.");
                }
            }
            catch (EntityValidationException ex)
            {
                message = CreateInvalidFormMessage(ex.Message);
                message.Tag = ex.Exceptions;
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }
    }
}
