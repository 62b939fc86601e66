/*
 * Serves the server/license API, with each route passing its work to a private action through
 * RerouteOrRun. Every action follows one pattern: start from a success WebMessage, check
 * authorization inside a try, call LicenseManager, and on any exception replace the message with
 * one built from that exception. The actions therefore return a WebMessage instead of throwing.
 * The single-license reads return both a decoded and an encoded form of the license, and the
 * writes return no data.
 */
using System;
using System.Linq;
using Nancy;
using Nancy.ModelBinding;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Web.Entities;

namespace ProfileUnity.Web.Modules.Main.Api.Server
{
	public partial class LicenseModule : AuthenticatedApiModule
	{
		// Initialization
		#region 

		public LicenseModule(
			ILogManager logManager,
			IWebMessageFactory webMessageFactory,
			IWebServiceManager webServiceManager,
			ISessionManager sessionManager,
			IProuDatabaseManager prouDatabaseManager,
			IProuMongoDbHelpers prouMongoDbHelpers,
			ILicenseManager licenseManager) : base(
			logManager,
			webMessageFactory,
			webServiceManager,
			sessionManager,
			prouDatabaseManager,
			null,
			licenseManager,
			prouMongoDbHelpers,
			"server/license")
		{
			Delete["{id}"] = o => RerouteOrRun(() => DeleteLicense(o));
			Get[""] = o => RerouteOrRun(() => GetLicenses());
			// 'original' is a literal segment, which Nancy ranks above the {id} capture, so GET
			// original reaches GetOriginal instead of being looked up as a license id.
			Get["original"] = o => RerouteOrRun(() => GetOriginal());
			Get["{id}"] = o => RerouteOrRun(() => GetLicense(o));
			Put[""] = o => RerouteOrRun(() => PutLicense());
			Put["edit"] = o => RerouteOrRun(() => UpdateLicense());
		}

		#endregion

		// Delete Actions
		#region

		private object DeleteLicense(dynamic o)
		{
			WebMessage webMessage = CreateSuccessMessage();

			try
			{
				// Authorization is checked inside the try, so a refusal comes back as an error
				// message like any failure of the delete itself.
				ThrowErrorIfNotAuthorized();
				string id = o.id;
				LicenseManager.DeleteLicense(id);
			}
			catch (Exception exc)
			{
				webMessage = CreateErrorMessage(exc);
			}

			return webMessage;
		}

		#endregion

		#region

		// Get Actions
		private object GetLicense(dynamic o)
		{
			WebMessage webMessage = CreateSuccessMessage();

			try
			{
				ThrowErrorIfNotAuthorized();
				string id = o.id;
				var license = LicenseManager.GetLicense(id);
				// The same license is returned twice: as a key/value dictionary and in its encoded
				// form.
				var wrapped = new LicenseWrapper
				{
					DecodedLicense = license.ToDictionary(),
					EncodedLicense = license.Encode()
				};
				webMessage.Tag = wrapped;
			}
			catch (Exception exc)
			{
				webMessage = CreateErrorMessage(exc);
			}

			return webMessage;
		}

		private object GetOriginal()
		{
			WebMessage webMessage = CreateSuccessMessage();

			try
			{
				ThrowErrorIfNotAuthorized();
				var original = LicenseManager.OriginalLicense;

				var wrapped = new LicenseWrapper
				{
					DecodedLicense = original.ToDictionary(),
					EncodedLicense = original.Encode()
				};

				webMessage.Tag = wrapped;
			}
			catch (Exception exc)
			{
				webMessage = CreateErrorMessage(exc);
			}

			return webMessage;
		}

		private object GetLicenses()
		{
			WebMessage webMessage = CreateSuccessMessage();

			try
			{
				ThrowErrorIfNotAuthorized();
				var licenses = LicenseManager.GetAllLicenses();
				// The list goes on the message as GetAllLicenses returns it, without the
				// LicenseWrapper used by the single-license reads.
				webMessage.Tag = licenses;
			}
			catch (Exception exc)
			{
				webMessage = CreateErrorMessage(exc);
			}

			return webMessage;
		}

		#endregion

		// Put Actions
		#region 

		private object PutLicense()
		{
			WebMessage webMessage = CreateSuccessMessage();

			try
			{
				ThrowErrorIfNotAuthorized();
				// The request body is bound to a License; the add result is not placed on the
				// message, so success carries no Tag.
				var result = LicenseManager.AddLicense(Bind<License>());
			}
			catch (Exception exc)
			{
				webMessage = CreateErrorMessage(exc);
			}

			return webMessage;
		}

		private object UpdateLicense()
		{
			WebMessage webMessage = CreateSuccessMessage();

			try
			{
				ThrowErrorIfNotAuthorized();

				var license = Bind<License>();
				string id = license.Id;
				// The replace takes two steps keyed by the bound Id: the stored license is
				// deleted, then the bound one is added. If AddLicense throws, the delete has
				// already run and only the error message is returned.
				LicenseManager.DeleteLicense(id);
				var result = LicenseManager.AddLicense(license);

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
