using ProfileUnity.Public.Enums.Web;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Resouce;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Mongo.Db;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace ProfileUnity.Web.Modules.Main.Api
{
	/// <summary>
	/// Gets the resource enums, keyed by the name of the enum type.
	/// </summary>
	public class EnumModule : AuthenticatedApiModule
    {
        private readonly IResourceManager _resourceManager;

        /// <summary>
        /// Instantiates a new instance of the <see cref="EnumModule"/> class.
        /// </summary>
        /// <param name="webMessageFactory">An implementation of <see cref="IWebMessageFactory"/></param>
        /// <param name="webServiceManager">An implementation of <see cref="IWebServiceManager"/></param>
        /// <param name="sessionManager">An implementation of <see cref="ISessionManager"/></param>
        /// <param name="prouDatabaseManager">An implementation of <see cref="IProuDatabaseManager"/></param>
        /// <param name="roleManager">An implementation of <see cref="IRoleManager"/></param>
        /// <param name="licenseManager">An implementation of <see cref="ILicenseManager"/></param>
        public EnumModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, IResourceManager resourceManager, ILicenseManager licenseManager) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "enum")
        {
            _resourceManager = resourceManager;

			/* 
			 * Gets the resource enums, keyed by the name of the enum type.
			 */
			Get[""] = o => RerouteOrRun(GetEnums);

            /*
             * Gets an individual resource enum.
             */ 
            Get["{enumName}"] = o => RerouteOrRun(() => GetEnum(o));
        }

        /* Methods */
        private object GetEnum(dynamic o)
        {
            WebMessage ret = CreateSuccessMessage();
            try
            {
                // A route segment that is missing or not convertible to string throws here or on
                // ToLower, and the catch below turns that into an error message instead of a
                // failed request.
                string enumName = o.enumName;
                // Lookup lower-cases the requested name, so matching is case-insensitive only if
                // every key in Enums is stored in lower case; a key with capitals can never be
                // found here.
                string key = enumName.ToLower();
                if (_resourceManager.Enums.ContainsKey(key))
                {
                    List<EnumWrapper> list = EnumWrapper.Wrap(_resourceManager.Enums[key]);
                    ret.Tag = list;
                }
                else
                {
                    // Replaces the success message entirely, so no Tag is sent back with the
                    // error; the reply echoes the name as the caller typed it, not the lowered
                    // key.
                    ret = CreateErrorMessage("Enum type not found by '{0}'.", enumName);
                }
            }
            catch (Exception e)
            {
                ret = CreateErrorMessage(e);
            }
            return ret;
        }

        private object GetEnums()
        {
            WebMessage ret = CreateSuccessMessage();
            try
            {
                // Re-reads each value through the indexer by its own key, which yields the same
                // value as e.Value; keys stay as stored, so the result mirrors the Enums keys
                // exactly.
                Dictionary<string, List<EnumWrapper>> enumDictionary = _resourceManager.Enums
                    .ToDictionary(e => e.Key, e => EnumWrapper.Wrap(_resourceManager.Enums[e.Key]));
                ret.Tag = enumDictionary;
            }
            catch (Exception e)
            {
                // Any failure while wrapping one type discards the whole dictionary; the caller
                // gets no partial list.
                ret = CreateErrorMessage(e);
            }
            return ret;
        }
	}
}
