/*
 * Serves the server/roles API for listing, reading, creating or updating and deleting role
 * permissions, and for attaching directory users to a role. Every action builds a success
 * WebMessage and replaces it with an error, invalid-form or alert message depending on the
 * outcome. Writes that reach RoleManager.Update run under Windows impersonation. They use the
 * caller's Windows credentials when present and RoleManager.ServiceAccount otherwise. To add
 * users, user ids go through UserManager to a directory lookup by name, and each user that is
 * found has its SID stored on the role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Authentication;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility.Roles;
using ProfileUnity.Web.Entities;
using ProfileUnity.Web.Exceptions;
using Res = ProfileUnity.Localization.Properties.Res;

namespace ProfileUnity.Web.Modules.Main.Api.Server
{
	public class RolesModule : AuthenticatedApiModule
	{
		#region Class Properties

		/// <summary>
		/// Used through GetAdUser to find a user's directory SID.
		/// </summary>
		private IActiveDirectoryManager ActiveDirectoryManager { get; }
		private IImpersonationFactory ImpersonationFactory { get; }
		private IUserManager UserManager { get; }

		#endregion

		// Initialization
		#region


		public RolesModule(
			ILogManager logManager,
			IWebMessageFactory webMessageFactory,
			IWebServiceManager webServiceManager,
			ISessionManager sessionManager,
			IProuDatabaseManager prouDatabaseManager,
			IProuMongoDbHelpers prouMongoDbHelpers,
			IImpersonationFactory impersonationFactory,
			IRoleManager roleManager,
			IUserManager userManager,
			IActiveDirectoryManager activeDirectoryManager,
			ILicenseManager licenseManager
		)

			: base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "server/roles")
		{
			ImpersonationFactory = impersonationFactory;
			UserManager = userManager;
			ActiveDirectoryManager = activeDirectoryManager;
			Delete["{id}"] = o => RerouteOrRun(() => DeleteRole(o));
			Get[""] = o => RerouteOrRun(() => GetRoles());
			Get["{id}"] = o => RerouteOrRun(() => GetRole(o));
			Get["types"] = o => RerouteOrRun(() => GetRoleTypes());
			Post[""] = o => RerouteOrRun(() => PostRole());
			Post["{id}/users"] = o => RerouteOrRun(() => PostRoleUsers(o));
		}
		#endregion

		// Delete Actions
		#region 

		private object DeleteRole(dynamic o)
		{
			// RequiresClaims runs outside the try, so anything it raises is not turned into a
			// WebMessage by the catch below.
			this.RequiresClaims(new[] { "admin" });
			WebMessage webMessage = CreateSuccessMessage();

			try
			{
				ThrowErrorIfNotAuthorized();
				string id = o.id;
				RoleManager.Delete(CurrentUserId, id);
			}
			catch (Exception exc)
			{
				webMessage = CreateErrorMessage(exc);
			}
			return webMessage;
		}
		#endregion

		// Get Actions
		#region 

		private IUser GetAdUser(string name)
		{
			IUser adUser = null;
			// Any name containing '@' is treated as an email address; that lookup is not wrapped,
			// so its exceptions reach the caller's catch.
			if (name.Contains("@"))
			{
				adUser = ActiveDirectoryManager.GetUserByEmail(name, true);
			}
			else
			{
				// A failed username lookup is logged at debug level and yields null, which
				// PostRoleUsers reports as a warning instead of failing the request.
				try
				{
					adUser = ActiveDirectoryManager.GetUserByUsername(name, "", true);
				}
				catch (Exception e)
				{
					//If the user doesn't exist in the domain, this will fail
					LogManager.Debug(e, "Get AD user");
				}
			}
			return adUser;
		}

		/// <summary> Gets a role and returns the serialized entity</summary>
		private object GetRole(dynamic o)
		{
			WebMessage webMessage = CreateSuccessMessage();
			try
			{
				ThrowErrorIfNotAuthorized();
				string id = o.id;
				var role = RoleManager.GetById(CurrentUserId, id);
				webMessage.Tag = role;
			}
			catch (Exception exc)
			{
				webMessage = CreateErrorMessage(exc);
			}

			return webMessage;
		}

		/// <summary> Returns all roles as an IList of RolePermissions</summary>
		private object GetRoles()
		{
			WebMessage webMessage = CreateSuccessMessage();
			long totalCount;

			try
			{
				ThrowErrorIfNotAuthorized();
				var settings = new QueryFilter
				{
					CurrentPage = Page,
					ItemsPerPage = Rows,
					SortBy = SortBy,
					SortOrder = SortOrder,
					SearchTerm = SearchTerm
				};
				if (settings.SearchTerm.IsEmpty())
				{
					var roles = RoleManager.GetAll(CurrentUserId, settings, null, null, out totalCount);
					webMessage.Tag = WrapGridResults(roles, Page, Rows, totalCount);
				}
				else
				{
					// Role names are matched case-insensitively by upper-casing both sides: the
					// term "adm" matches "Admin" because "ADMIN" contains "ADM". The lambda reads
					// the module's SearchTerm, so clearing settings.SearchTerm next leaves the
					// filter intact and leaves the search to the expression alone.
					Expression<Func<RolePermission, bool>> searchExpression = item => item.Name.ToUpper().Contains(SearchTerm.ToUpper());
					settings.SearchTerm = null;
					var roles = RoleManager.GetAll(CurrentUserId, settings, searchExpression, null, out totalCount);
					webMessage.Tag = WrapGridResults(roles, Page, Rows, totalCount);

				}
			}
			catch (Exception exc)
			{
				webMessage = CreateErrorMessage(exc);
			}
			return webMessage;
		}

		/// <summary> Gets all the possible role types</summary>
		private object GetRoleTypes()
		{
			WebMessage webMessage = CreateSuccessMessage();
			try
			{
				// The name is fully qualified because inside a Nancy module the bare name Get
				// resolves to the module's GET route builder, not to the Roles utility class.
				webMessage.Tag = global::ProfileUnity.Public.Utility.Roles.Get.AllRoles;
			}
			catch (Exception exc)
			{
				webMessage = CreateErrorMessage(exc);
			}

			return webMessage;
		}
		#endregion

		// Post Actions
		#region 

		/// <summary> Create or update a RolePermission</summary>
		private object PostRole()
		{
			this.RequiresClaims(new[] { "admin" });
			WebMessage webMessage = CreateSuccessMessage();
			try
			{
				ThrowErrorIfNotAuthorized();
				var role = Bind<RolePermission>();
				// Falls back to the service account when the session holds no Windows credentials;
				// null credentials get past this check only when GovMode is on.
				var credentials = GetCurrentCredentials() as IWindowsCredentials ?? RoleManager.ServiceAccount;
				if (credentials == null && !WebServiceManager.Settings.GovMode)
					throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);

				// The impersonator and its active scope are both disposed when the block ends,
				// including when Update throws.
				using (var impersonator = ImpersonationFactory.Create(credentials))
				using (impersonator.Impersonate())
				{
					RoleManager.Update(CurrentUserId, role);
				}
			}
			catch (EntityValidationException vex)
			{
				// Validation failures become an invalid-form message whose Tag carries the
				// individual validation exceptions; this catch must come before the general one.
				webMessage = CreateInvalidFormMessage(vex.Message);
				webMessage.Tag = vex.Exceptions;
			}
			catch (Exception exc)
			{
				webMessage = CreateErrorMessage(exc);
			}

			return webMessage;
		}

		/// <summary> Adds directory-linked users to a RolePermission</summary>
		private object PostRoleUsers(dynamic o)
		{
			this.RequiresClaims(new[] { "admin" });
			var webMessage = CreateSuccessMessage();
			try
			{
				ThrowErrorIfNotAuthorized();
				List<string> warningmsgs = new List<string>();
				string roleId = o.id;
				var userIds = Bind<List<string>>();
				var credentials = GetCurrentCredentials() as IWindowsCredentials ?? RoleManager.ServiceAccount;
				// Unlike PostRole, there is no GovMode exception here: missing credentials always
				// end the request with an error.
				if (credentials == null)
				{
					throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);
				}
				var role = RoleManager.GetById(CurrentUserId, roleId);
				// The role is checked before impersonation begins, so an unknown id fails before
				// any directory lookup.
				if (role == null)
				{
					throw new RolePermissionsException("Role not found by ID: " + roleId);
				}
				using (var impersonator = ImpersonationFactory.Create(credentials))
				using (impersonator.Impersonate())
				{
					var actSidsToAdd = new List<ActiveDirectorySid>();
					foreach (string userId in userIds)
					{
						var proUser = UserManager.GetById(CurrentUserId, userId);
						// A user id is skipped with a warning when the user is not LDAP-linked, is
						// not found in the directory, or already has its SID on the role; the
						// others are queued.
						if (!proUser.LinkToLdap)
						{
							warningmsgs.Add("User " + proUser.Name + " is not linked to LDAP.");
							continue;
						}

						var adUser = GetAdUser(proUser.Name);
						if (adUser == null)
						{
							warningmsgs.Add("User " + proUser.Name + " is not found in LDAP.");
							continue;
						}
						// This looks only at SIDs already saved on the role, not at those queued
						// earlier in this request.
						var actSid = role.ActiveDirectorySids.FirstOrDefault(s => s.Sid == adUser.Sid);

						if (actSid != null)
						{
							warningmsgs.Add("User " + proUser.Name + " already has this role.");
							continue;
						}
						actSidsToAdd.Add(new ActiveDirectorySid
						{
							Sid = adUser.Sid,
							Name = adUser.Name + " [user]"
						});
					}
					// Update runs only when at least one SID was queued, so a request in which
					// every user was skipped writes nothing.
					if (actSidsToAdd.Count > 0)
					{
						role.ActiveDirectorySids.AddRange(actSidsToAdd);
						RoleManager.Update(CurrentUserId, role);
					}

				}
				if (warningmsgs.Count > 0)
				{
					// Warnings replace the success message with an alert that has one line per
					// skipped user; queued users have already been saved.
					webMessage = CreateAlertMessage("Users were processed, but there were some alerts:\r\n\r\n" + string.Join("\r\n", warningmsgs));
				}
			}
			catch (EntityValidationException vex)
			{
				webMessage = CreateInvalidFormMessage(vex.Message);
				webMessage.Tag = vex.Exceptions;
			}
			catch (Exception exc)
			{
				webMessage = CreateErrorMessage(exc);
			}

			return webMessage;
		}
		#endregion

	}
}
