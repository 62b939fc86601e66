using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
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
using ProfileUnity.Public.Utility;
using ProfileUnity.Web.Exceptions;
using ProfileUnity.Web.Http.Authentication;
using ProfileUnity.Web.Http.Authentication.Credentials;
using ProfileUnity.Web.Properties;
using ProfileUnity.Web.Server.Proxies;
using ProfileUnity.WindowsManagement.Security.Credentials;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ActiveDirectoryUser = ProfileUnity.WindowsManagement.ActiveDirectory.User;

namespace ProfileUnity.Web.Modules.Main.Api.Server
{
	public class UserModule : AuthenticatedApiModule
	{
		private readonly IActiveDirectoryManager _activeDirectoryManager;
		private readonly IGroupManager _groupManager;
		private readonly IImageCacheFactory _imageCacheFactory;
		private readonly IImpersonationFactory _impersonationFactory;
		private readonly IUserManager _userManager;
		private readonly IRoleManager _roleManager;

		public UserModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, IUserManager userManager, IGroupManager groupManager, IImageCacheFactory imageCacheFactory, IImpersonationFactory impersonationFactory, IActiveDirectoryManager activeDirectoryManager, ILicenseManager licenseManager) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "server/user")
		{
			_userManager = userManager;
			_groupManager = groupManager;
			_imageCacheFactory = imageCacheFactory;
			_impersonationFactory = impersonationFactory;
			_activeDirectoryManager = activeDirectoryManager;

			// Delete
			Delete["{id}"] = o => RerouteOrRun(() => DeleteUser(o));
			Delete["image"] = o => RerouteOrRun(DeleteImage);

			// Get
			Get[""] = o => RerouteOrRun(GetUsers);
			Get["{id}"] = o => RerouteOrRun(() => GetUser(o));
			Get["{id}/disable"] = o => RerouteOrRun(() => GetUserDisable(o));
			Get["{id}/enable"] = o => RerouteOrRun(() => GetUserEnable(o));
			Get["settings"] = o => RerouteOrRun(GetSettings);
			Get["image"] = o => RerouteOrRun(GetImage);
			Get["current"] = o => RerouteOrRun(GetCurrent);

			// Post
			Post[""] = o => RerouteOrRun(PostUser);
			Post["image"] = o => RerouteOrRun(PostImage);
			Post["password"] = o => RerouteOrRun(PostPassword);
			Post["settings"] = o => RerouteOrRun(PostSettings);
			Get["imageang"] = o => RerouteOrRun(GetImage_OrEmpty);
		}

		private object DeleteImage()
		{
			var result = CreateSuccessMessage();

			try
			{
				// We need our current credentials for AD impersonation...
				var credentials = GetCurrentCredentials();
				var hash = Context.CurrentUser.UserName.ToLower().ToSha1Sum();

				if (credentials is IWindowsCredentials)
				{
					_activeDirectoryManager.UploadUserImage(credentials.Username, "", null, true,
						(IWindowsCredentials) credentials);
				}

				// Remove our cached image
				_imageCacheFactory.RemoveCachedImage(hash);
			}
			catch (Exception ex)
			{
				result = CreateErrorMessage(ex);
			}

			return result;
		}

		private object DeleteUser(dynamic o)
		{
			this.RequiresClaims(new[] { "admin" });

			var result = CreateSuccessMessage();

			try
			{
				ThrowErrorIfNotAuthorized();

				// Get the user in question
				string userId = o.id;
				User user = _userManager.GetById(CurrentUserId, userId);

				if (user.Name.EqualsIc("admin"))
				{
					throw new InvalidWebServiceCallException(Res.WmCannotDeleteOrDisableAdmin);
				}

				// Can't delete yourself
				var currentUsername = Context.CurrentUser.UserName.ToLower();
				if (user.Name.Equals(currentUsername, StringComparison.CurrentCultureIgnoreCase))
				{
					throw new InvalidWebServiceCallException(Res.WmCannontDeleteOrDisableYourself);
				}

				// Delete the user
				_userManager.Delete(CurrentUserId, user.Id);
			}
			catch (Exception ex)
			{
				result = CreateErrorMessage(ex);
			}

			return result;
		}

		private object GetCurrent()
		{
			var result = CreateSuccessMessage();

			try
			{
				IUser adUser = null;
				var find = Context.CurrentUser.UserName.ToLower();
				User user = _userManager.GetByField(CurrentUserId, s => s.Name.ToLower() == find);
				var credentials = GetCurrentCredentials();
				LogManager.Debug("Current credentials: " + credentials.Username);

				// Get the user from AD using the current users credentials to impersonate
				if (user.LinkToLdap && credentials is IWindowsCredentials)
				{
					// Get the user's image from active directory using his or her credentials...
					try
					{
						var findUsername = Context.CurrentUser.UserName.ToLower();
						LogManager.Debug("Searching AD user: " + findUsername);

						var adCredentials = new WindowsCredentials(Context.CurrentUser.UserName.ToLower(),
							((IWindowsCredentials) credentials).Password, "");
						adUser = _activeDirectoryManager.GetUser(adCredentials, (IWindowsCredentials) credentials);
					}
					catch (Exception ex)
					{
						LogManager.Warn("User could not be retrieved from Active Directory with credentials: " +
										((IWindowsCredentials) credentials).Username);
						LogManager.Warn(ex);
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

				// Create the proper user proxy here..
				UserProxy userProxy;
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

				// Get our permission list
				var permissions = RoleManager.GetConfigurationPermissions(user.Id)["*"];
				userProxy.Permissions = permissions;


				// Recommend a password change when the password is empty, unless signed in through SAML
				if (!(credentials is ISamlCredentials) ||
					string.IsNullOrEmpty(((ISamlCredentials) credentials).Username))
					userProxy.PasswordChangeRecommended = credentials.Password.IsEmpty();

				result.Tag = userProxy;
			}
			catch (Exception ex)
			{
				result = CreateErrorMessage(ex);
			}

			return result;
		}

		private Stream GetDefaultImage()
		{
			return Assembly.GetExecutingAssembly().GetManifestResourceStream("ProfileUnity.Web.Http.Html.images.user256.png");
		}

		private object GetImage_OrEmpty()
		{
			try
			{
				var find = Context.CurrentUser.UserName.ToLower();
				User user = _userManager.GetByField(CurrentUserId, s => s.Name.ToLower() == find);

				var credentials = GetCurrentCredentials();
				var hash = Context.CurrentUser.UserName.ToLower().ToSha1Sum();

				// First, try and get the image from our cache...
				var cacheDecision = _imageCacheFactory.GetCachedImage(hash);
				if (cacheDecision != null)
				{
					return
						Response.AsStream(new MemoryStream(cacheDecision), contentType: "application/octet-stream")
							.WithContentType("image");
				}

				// If we didn't find it in the cache then look it up in AD using the
				// users credentials...
				if (!(credentials is IWindowsCredentials) || !user.LinkToLdap)
				{
					return Response.AsJson("", HttpStatusCode.OK).WithContentType("json");
				}

				// Get the user's image from active directory using his or her credentials...
				var findUsername = Context.CurrentUser.UserName.ToLower();
				var image = _activeDirectoryManager.GetUserImage(findUsername, "", (IWindowsCredentials) credentials);

				if (image == null)
				{
					return Response.AsJson("", HttpStatusCode.OK).WithContentType("json");
				}
				// Save the image to our cache
				_imageCacheFactory.CacheToLocalImage(hash, image);

				// Try and get the cached image again...
				cacheDecision = _imageCacheFactory.GetCachedImage(hash);
				return
					Response.AsStream(new MemoryStream(cacheDecision), contentType: "application/octet-stream")
						.WithContentType("image");
			}
			catch (Exception ex)
			{
				LogManager.Error(ex, "Get img empt");
			}

			// Uh oh!
			return null;
		}



		private object GetImage()
		{
			try
			{
				var find = Context.CurrentUser.UserName.ToLower();
				User user = _userManager.GetByField(CurrentUserId, s => s.Name.ToLower() == find);

				var credentials = GetCurrentCredentials();
				var hash = Context.CurrentUser.UserName.ToLower().ToSha1Sum();

				// First, try and get the image from our cache...
				var cacheDecision = _imageCacheFactory.GetCachedImage(hash);
				if (cacheDecision != null)
				{
					return
						Response.AsStream(new MemoryStream(cacheDecision), contentType: "application/octet-stream")
							.WithContentType("image");
				}

				// If we didn't find it in the cache then look it up in AD using the
				// users credentials...
				if (!(credentials is IWindowsCredentials) || !user.LinkToLdap)
				{
					return Response.AsStream(GetDefaultImage, contentType: "application/octet-stream").WithContentType("image");
				}

				// Get the user's image from active directory using his or her credentials...
				var findUsername = Context.CurrentUser.UserName.ToLower();
				var image = _activeDirectoryManager.GetUserImage(findUsername, "", (IWindowsCredentials) credentials);
				if (image == null)
				{
					return Response.AsStream(GetDefaultImage, contentType: "application/octet-stream").WithContentType("image");
				}

				// Save the image to our cache
				_imageCacheFactory.CacheToLocalImage(hash, image);

				// Try and get the cached image again...
				cacheDecision = _imageCacheFactory.GetCachedImage(hash);
				return
					Response.AsStream(new MemoryStream(cacheDecision), contentType: "application/octet-stream")
						.WithContentType("image");
			}
			catch (Exception ex)
			{
				LogManager.Error(ex, "Get img");
			}

			// Uh oh!
			return null;
		}

		private object GetSettings()
		{
			var result = CreateSuccessMessage();

			try
			{
				var find = Context.CurrentUser.UserName.ToLower();
				User user = _userManager.GetByField(CurrentUserId, s => s.Name.ToLower() == find);

				// First build a default set of settings
				var settings = Resources.DefaultUserSettings;

				// Then check if the user has an actual settings present
				// (Save it in the json format...)
				if (user.UserSettings != null && user.UserSettings.SettingsInJson.IsNotEmpty())
				{
					settings = user.UserSettings.SettingsInJson;
				}

				// Return the settings en json format
				bool download = ((bool?) Request.Query.download).GetValueOrDefault();
				if (download)
				{
					var filename = "ProU-Settings-{0}-{1}.json".F(user.Name, DateTime.Now.ToFilename());
					return Response.AsStream(new MemoryStream(Encoding.UTF8.GetBytes(settings)),
											contentType: "application/octet-stream").AsDownload(filename);
				}

				result.Tag = settings;

			}
			catch (Exception ex)
			{
				result = CreateAlertMessage(ex.Message);
			}

			return result;
		}

		private object GetUser(dynamic o)
		{
			var result = CreateSuccessMessage();

			try
			{
				ThrowErrorIfNotAuthorized();

				string userId = o.id;

				// Get the user
				User user = _userManager.GetById(CurrentUserId, userId);

				// Get the group
				user.Group = _groupManager.GetById(CurrentUserId, user.GroupId);

				result.Tag = new UserProxy(user);
			}
			catch (Exception ex)
			{
				result = CreateErrorMessage(ex);
			}

			return result;
		}

		private object GetUserDisable(dynamic o)
		{
			this.RequiresClaims(new[] { "admin" });

			var result = CreateSuccessMessage();

			try
			{
				ThrowErrorIfNotAuthorized();

				// Get the user in question
				string userId = o.id;
				User user = _userManager.GetById(CurrentUserId, userId);

				if (user.Name.EqualsIc("admin"))
				{
					throw new InvalidWebServiceCallException(Res.WmCannotDeleteOrDisableAdmin);
				}

				// Can't disable yourself
				var currentUsername = Context.CurrentUser.UserName.ToLower();
				if (user.Name.Equals(currentUsername, StringComparison.CurrentCultureIgnoreCase))
				{
					throw new InvalidWebServiceCallException(Res.WmCannontDeleteOrDisableYourself);
				}

				if (!user.Disabled)
				{
					LogManager.Info("Disabling User '{0}'", user.Name);
					user.Disabled = true;
					_userManager.Update(CurrentUserId, user);
				}
			}
			catch (Exception ex)
			{
				result = CreateErrorMessage(ex);
			}

			return result;
		}

		private object GetUserEnable(dynamic o)
		{
			this.RequiresClaims(new[] { "admin" });

			var result = CreateSuccessMessage();

			try
			{
				ThrowErrorIfNotAuthorized();

				// Get the user in question
				string userId = o.id;
				User user = _userManager.GetById(CurrentUserId, userId);

				if (user.Disabled)
				{
					var currentUsername = GetCurrentCredentials().Username;
					if (user.Name.Equals(currentUsername, StringComparison.CurrentCultureIgnoreCase))
					{
						throw new InvalidWebServiceCallException(Res.WmCannontDeleteOrDisableYourself);
					}

					LogManager.Info("Enabling User '{0}'", user.Name);
					user.Disabled = false;
					_userManager.Update(CurrentUserId, user);
				}
			}
			catch (Exception ex)
			{
				result = CreateErrorMessage(ex);
			}

			return result;
		}

		private object GetUsers()
		{
			var result = CreateSuccessMessage();

			try
			{
				ThrowErrorIfNotAuthorized();

				long totalRowCount;
				var resetPaging = SortBy.ToLower() == "lastlogon";

				var queryFilter = new QueryFilter
				{
					CurrentPage = resetPaging ? 1 : Page,
					ItemsPerPage = resetPaging ? 99999 : Rows,
					SortBy = SortBy,
					SortOrder = SortOrder,
					SearchTerm = SearchTerm
				};

				var prouUserList = queryFilter.SearchTerm.IsEmpty()
					? _userManager.GetAll(CurrentUserId, queryFilter, out totalRowCount)
					: _userManager.Search(CurrentUserId, queryFilter, out totalRowCount);

				var userList = prouUserList.Select(x => new UserProxy(x));

				//Assign Administrator Role to all users who belongs to Administrator Group
				var prouAdministratorGroup = _groupManager.GetAll(CurrentUserId)
					.First(x => x.Name.Equals("administrators", StringComparison.OrdinalIgnoreCase));
				var prouUserNamesList = _userManager.GetAll(CurrentUserId)
					.Where(x => x.Type == UserCategoryType.Group && x.GroupId == prouAdministratorGroup.Id);
				foreach (var prouUser in prouUserList.Where(x => x.GroupId != prouAdministratorGroup.Id))
				{
					LogManager.Info("Checking non-administrative user " + prouUser.Name + " for administrative rights");


					LogManager.Info("Checking non-administrative user group " + (prouUser.Group?.Name ?? "null") +
									" for administrative rights");
					foreach (var keyValuePair in prouUser.Tags)
					{
						LogManager.Info("Enabling Role '{0}'",
							keyValuePair.Key + " " + keyValuePair.Value);
						try
						{
							dynamic groupObject = keyValuePair.Value.ParseJson<dynamic>(false);
							LogManager.Info("Enabling Role groupObject '{0}'", groupObject ?? "");
							LogManager.Info("Enabling Role GroupSids '{0}'", groupObject?.GroupSids ?? "");
							if (groupObject == null || groupObject.GroupSids == null)
							{
								LogManager.Debug("Skipping Role group object with null or invalid data.");
								continue;
							}

							dynamic groupSids =
								JsonConvert.DeserializeObject<dynamic>(groupObject.GroupSids.ToString());
							foreach (var groupSid in ((JObject) groupSids).OfType<JProperty>())
							{
								if (!prouUserNamesList.Any(x =>
									x.Name.Equals(groupSid.Name.ToString(), StringComparison.OrdinalIgnoreCase))) continue;
								prouUser.Group = prouAdministratorGroup;
								prouUser.GroupId = prouUser.Group.Id;
								break;
							}
						}
						catch (Exception ex) when (ex is JsonReaderException || ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException || ex is InvalidCastException)
						{
							//Gives an error as it is not a local user hence no need to worry
						}
					}
				}

				// Do the SortBy for LogOnDate
				if (resetPaging)
				{
					userList = userList.OrderBy(SortBy + " " + GetSortDirection(SortOrder)).Skip((Page - 1) * Rows).Take(Rows);
				}

				result.Tag = WrapGridResults(userList.ToList(), Page, Rows, totalRowCount);
			}
			catch (Exception ex)
			{
				result = CreateErrorMessage(ex);
			}

			return result;
		}

		private static string GetSortDirection(string sortOrder)
		{
			var order = (sortOrder ?? "").Trim();
			return order.Equals("desc", StringComparison.OrdinalIgnoreCase) ||
				   order.Equals("descending", StringComparison.OrdinalIgnoreCase)
				? "desc"
				: "asc";
		}

		private object PostImage()
		{
			var result = CreateSuccessMessage();

			try
			{
				var credentials = GetCurrentCredentials();
				var hash = Context.CurrentUser.UserName.ToLower().ToSha1Sum();

				// Get the UploadFile from Request.Files using LINQ
				var uploadFile = Request.Files.FirstOrDefault();

				if (uploadFile != null)
				{
					var activeDirectoryCredentials = credentials as IWindowsCredentials;
					// Create a memory stream to load the image
					using (var memoryStream = new MemoryStream())
					{
						// Load the image from the UploadFile to the memory stream
						uploadFile.Value.CopyTo(memoryStream);

						if (activeDirectoryCredentials != null)
						{
							// Try uploading the image to active directory!
							try
							{
								_activeDirectoryManager.UploadUserImage(credentials.Username, "", memoryStream.ToArray(), false, activeDirectoryCredentials);
							}
							catch (Exception ex)
							{
								LogManager.Warn(ex, "Post Image");
							}
						}

						// Add our image to our cache atop the uploaded image...
						_imageCacheFactory.CacheToLocalImage(hash, memoryStream.ToArray());
					}
				}
				else
				{
					return DeleteImage();
				}
			}
			catch (Exception ex)
			{
				result = CreateErrorMessage(ex);
			}

			return result;
		}

		private object PostPassword()
		{
			WebMessage result;

			try
			{
				var user = this.Bind<ChangePasswordProxy>();
				if (!HashUtility.CheckComplexity(user.NewPassword))
				{
					throw new PasswordDoesNotMeetComplexityRulesException(Res.WmDoesNotMeetPasswordComplexityRules);
				}

				var find = Context.CurrentUser.UserName.ToLower();
				User prouUser = _userManager.GetByField(CurrentUserId, u => u.Name.ToLower() == find);
				if (prouUser == null)
				{
					throw new CannontChangeActiveDirectoryUserPasswordException(
						"You cannot change the password of an Active Directory user.");
				}

				if (user.UserId != prouUser.Id)
				{
					ThrowErrorIfNotAuthorized();

					// Is our current user an Administrator? If not, nope!
					if (prouUser.Group.Name.EqualsIc("administrators"))
					{
						// We are updating a user other than ourselves...
						var userToUpdate = _userManager.GetById(CurrentUserId, user.UserId);
						if (userToUpdate != null)
						{
							// No one can update an AD user using the web client.
							if (userToUpdate.LinkToLdap)
							{
								throw new CannontChangeActiveDirectoryUserPasswordException(
									"You cannot change the password of an Active Directory user.");
							}

							userToUpdate.Password = HashUtility.CreateHash(user.NewPassword);
							_userManager.Update(CurrentUserId, userToUpdate);
							result = CreateSuccessMessage(Res.WmPasswordHasBeenUpdated);
						}
						else
						{
							result = CreateAlertMessage(Res.WmUserNotFoundById, user.UserId);
						}
					}
					else
					{
						result = CreateAlertMessage(Res.WmUserLacksAdministrativeRights);
					}
				}
				else
				{
					// An LDAP user cannot update his or her password through the web client...
					if (prouUser.LinkToLdap)
					{
						throw new CannontChangeActiveDirectoryUserPasswordException(
							"You cannot change the password of an Active Directory user.");
					}

					var sessionId = SessionId;

					// Are we a new user?
					if (prouUser.Password.IsEmpty() && user.OldPassword.IsEmpty())
					{
						// No validation against old password required here...
						prouUser.Password = HashUtility.CreateHash(user.NewPassword);
						if (sessionId != null)
							SessionManager.UpdatePassword(sessionId, prouUser.Password.ToSecureString());
						_userManager.Update(CurrentUserId, prouUser);
						result = CreateSuccessMessage(Res.WmPasswordHasBeenUpdated);
					}
					// Are we validating our old password first?
					else if (
						prouUser.Password != "" &&
						HashUtility.ValidatePassword(user.OldPassword ?? "", prouUser.Password))
					{
						prouUser.Password = HashUtility.CreateHash(user.NewPassword);
						if (sessionId != null)
							SessionManager.UpdatePassword(sessionId, prouUser.Password.ToSecureString());
						_userManager.Update(CurrentUserId, prouUser);
						result = CreateSuccessMessage(Res.WmPasswordHasBeenUpdated);
					}
					else
					{
						result = CreateAlertMessage(Res.WmOldPasswordFailedToValidate);
					}
				}
			}
			catch (Exception ex)
			{
				result = CreateErrorMessage(ex);
			}

			return result;
		}

		private object PostSettings()
		{
			// Get the uploaded file from request files OR if it's not there the HTTP request body...
			var uploadFile = Request.Files.FirstOrDefault();
			var json = uploadFile != null
				? uploadFile.Value.ReadToString()
				: Request.Body.ReadToString();

			// Save the settings to our current user
			try
			{
				//AES the password if it isn't already encrypted.
				var settings = JObject.Parse(json);
				var netUserPass = (string)settings["netUserPass"];
				if (!string.IsNullOrWhiteSpace(netUserPass))
				{
					try
					{
						GARRETEC.Public.Extensions.StringExtensions.AesDecrypt(netUserPass);
					}
					catch
					{
						var encrypted = GARRETEC.Public.Extensions.StringExtensions.AesEncrypt(netUserPass);
						settings["netUserPass"] = encrypted;
						json = settings.ToString();
					}
				}

				var find = Context.CurrentUser.UserName.ToLower();
				User user = _userManager.GetByField(CurrentUserId, ug => ug.Name.ToLower() == find);
				if (user.UserSettings == null)
				{
					user.UserSettings = new UserSettings
					{
						SettingsInJson = json
					};
				}
				else
				{
					user.UserSettings.SettingsInJson = json;
				}
				_userManager.Update(CurrentUserId, user);
			}
			catch (Exception ex)
			{
				LogManager.Warn(ex, "Post USettings");
				return CreateErrorMessage(ex);
			}

			return CreateSuccessMessage("Settings updated.");
		}

		private object PostUser()
		{
			this.RequiresClaims(new[] { "admin" });

			WebMessage result;

			try
			{
				ThrowErrorIfNotAuthorized();

				var user = this.Bind<User>();

				if (user.Name == "ProfileUnity-Internal")
				{
					throw new InvalidWebServiceCallException("User name is reserved.");
				}

				if (user.Name.EqualsIc("admin"))
				{
					throw new InvalidWebServiceCallException(Res.WmCannotModifyAdminAccount);
				}

				// Trim any whitespace from the user name...
				user.Name = user.Name.Trim();

				// If we don't have a user name, get it from our credentials...
				var userName = user.Name;
				var credentials = GetCurrentCredentials();

				if (userName.IsEmpty())
				{
					userName = credentials.Username;
				}

				// Check our database first by Id.
				// (This will ensure that the new username checks out vs. other users in the database)
				var find = userName.ToLower();
				User prouUser = user.Id.IsValidObjectId()
					? _userManager.GetById(CurrentUserId, user.Id)
					: _userManager.GetByField(CurrentUserId, u => u.Name.ToLower() == find && u.Type == user.Type);

				// We found find the user, update it...
				if (prouUser != null)
				{
					// In order to prevent mistakes we cannot change to YOUR user profile... if you 
					// saved without a change in your name it shouldn't matter....
					if (prouUser.Id != user.Id)
					{
						throw new InvalidWebServiceCallException(Res.WmUserAlreadyExists);
					}
					if (prouUser.Name.EqualsIc("admin"))
					{
						throw new InvalidWebServiceCallException(Res.WmCannotModifyAdminAccount);
					}

					var sameUsername = prouUser.Name.Equals(credentials.Username, StringComparison.CurrentCultureIgnoreCase);
					if (!sameUsername)
					{
						prouUser.GroupId = user.GroupId;
						prouUser.Disabled = user.Disabled;
						prouUser.LinkToLdap = user.LinkToLdap;
					}

					// May have get AD settings (like the image...)
					prouUser.UserSettings = user.UserSettings;

					// Update the user
					prouUser = _userManager.Update(CurrentUserId, prouUser);

					result = CreateSuccessMessage(Res.WmUserHasBeenUpdated, user.Name);
					result.Tag = new UserProxy(prouUser);
				}
				// We have a user name, create the user
				else if (user.Name.IsNotEmpty())
				{
					// Create our user name
					if (!user.LinkToLdap && user.Type == UserCategoryType.User)
					{
						// Validate our password here...
						if (!HashUtility.CheckComplexity(user.Password))
						{
							throw new PasswordDoesNotMeetComplexityRulesException(Res.WmDoesNotMeetPasswordComplexityRules);
						}

						user.Password = HashUtility.CreateHash(user.Password);
					}

					prouUser = _userManager.Update(CurrentUserId, user);
					result = CreateSuccessMessage(Res.WmUserHasBeenCreated, user.Name);
					result.Tag = new UserProxy(prouUser);
				}
				else
				{
					result = CreateErrorMessage(Res.WmCouldNotLocateUser);
				}
			}
			catch (Exception ex)
			{
				result = CreateErrorMessage(ex);
			}

			return result;
		}
	}
}
