/*
 * Adds an authentication requirement to ApiModule, so any route a subclass registers turns away
 * requests that have no authenticated user.
 */
using Nancy.Security;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.Web.Modules.Main.Api
{
    public abstract class AuthenticatedApiModule : ApiModule
    {
        protected AuthenticatedApiModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IRoleManager roleManager, ILicenseManager licenseManager, IProuMongoDbHelpers prouMongoDbHelpers, string modulePath) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, modulePath)
        {
            // Nancy's RequiresAuthentication adds a before-request hook that answers 401
            // Unauthorized when the context has no user, so it also covers routes that subclass
            // constructors add after this call.
            this.RequiresAuthentication();
        }
    }
}
