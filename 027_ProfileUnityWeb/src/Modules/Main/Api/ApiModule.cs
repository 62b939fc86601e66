/*
 * Base for API modules: it passes every injected service to MainModule unchanged and puts "api/"
 * in front of the module path, so subclasses give only their own path segment.
 */
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.Web.Modules.Main.Api
{
    public abstract class ApiModule : MainModule
    {
        /// <summary>
        /// The path is joined by plain string concatenation, so "users" reaches the base as
        /// "api/users" and a null modulePath becomes just "api/".
        /// </summary>
        protected ApiModule(
            ILogManager logManager,
            IWebMessageFactory webMessageFactory, 
            IWebServiceManager webServiceManager, 
            ISessionManager sessionManager, 
            IProuDatabaseManager prouDatabaseManager, 
            IRoleManager roleManager, 
            ILicenseManager licenseManager,
            IProuMongoDbHelpers prouMongoDbHelpers,
            string modulePath
            ) : base(
                logManager,
                webMessageFactory,
                webServiceManager,
                sessionManager,
                prouDatabaseManager,
                roleManager,
                licenseManager,
                prouMongoDbHelpers,
                "api/" + modulePath
            )
        {

        }

    }
}
