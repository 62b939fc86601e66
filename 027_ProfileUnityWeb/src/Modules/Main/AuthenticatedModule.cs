/*
 * Base class for web modules whose routes all require a signed-in user. It passes its dependencies
 * and route path unchanged to MainModule and adds Nancy's authentication requirement while the
 * module is being constructed.
 */
using Nancy;
using Nancy.Security;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Interfaces.Base;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Web.Common;

namespace ProfileUnity.Web.Modules.Main
{
    public abstract class AuthenticatedModule : MainModule
    {
        protected AuthenticatedModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager,
                   IProuDatabaseManager prouDatabaseManager, IRoleManager roleManager, ILicenseManager licenseManager, IProuMongoDbHelpers prouMongoDbHelpers, string modulePath) :
            base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, modulePath)
        {
            // This runs in the constructor, so the check covers every route a derived module
            // defines and no route needs its own call.
            this.RequiresAuthentication();
        }
    }
}
