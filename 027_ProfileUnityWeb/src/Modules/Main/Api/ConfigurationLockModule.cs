/*
 * Exposes configuration locks over an authenticated web API. The constructor maps each GET, POST
 * and DELETE route to a private handler, wrapping the handler in RerouteOrRun. Every handler
 * follows one pattern: it starts from a success WebMessage, makes one call to the entity lock
 * manager (usually scoped by CurrentUserId), and puts any result in Tag. If anything throws, it
 * replaces the message with an error message built from the exception. The configuration manager
 * is used only to get a configuration name for logging when a lock is added.
 */
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using System;
using System.Linq;

namespace ProfileUnity.Web.Modules.Main.Api
{
    public class ConfigurationLockModule : AuthenticatedApiModule
    {
        /// <summary>
        /// Does all lock lookup, creation, extension and removal; every handler here delegates to
        /// it.
        /// </summary>
        private readonly IEntityLockManager _entityLockManager;
        /// <summary>
        /// Read only by AddConfigLock, to get the configuration for its log line.
        /// </summary>
        private readonly IConfigurationManager _configurationManager;

        /// <summary>
        /// Passes the fixed string "entitylock" to the base constructor with the shared services,
        /// then registers the routes.
        /// </summary>
        public ConfigurationLockModule(ILogManager logManager, IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager,
            ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager,
            IRoleManager roleManager, ILicenseManager licenseManager,
            IProuMongoDbHelpers prouMongoDbHelpers, IEntityLockManager entityLockManager, IConfigurationManager configurationManager)
            : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "entitylock")
        {
            _entityLockManager = entityLockManager;
            _configurationManager = configurationManager;

            // Routes containing {id} expose the matched segment as o.id, which the handlers cast
            // to string.
            Get[""] = o => RerouteOrRun(() => GetAllConfigLocks());
            Get["local"] = o => RerouteOrRun(() => GetAllLocalConfigLocks(o));
            Get["localuser"] = o => RerouteOrRun(() => GetAllLocalConfigLocksByUser(o));
            Get["configid/{id}"] = o => RerouteOrRun(() => GetConfigLockByConfigId(o));
            Get["configidforuser/{id}"] = o => RerouteOrRun(() => GetConfigLockForUserByConfigId(o));
            Get["lockid/{id}"] = o => RerouteOrRun(() => GetConfigLockByLockId(o));
            Get["extend/{id}"] = o => RerouteOrRun(() => ExtendConfigLockByLockId(o));

            Post["add/{id}"] = o => RerouteOrRun(() => AddConfigLock(o));

            Delete["remove/{id}"] = o => RerouteOrRun(() => DeleteConfigLock(o));
            // Both parameterless delete handlers are passed as method groups rather than lambdas,
            // because they take no route argument.
            Delete["local"] = o => RerouteOrRun(DeleteAllLocalConfigLocks);
            Delete[""] = o => RerouteOrRun(DeleteAllConfigLocks);

        }

        /// <summary>
        /// Despite the route name configidforuser, this calls the lock-id lookup scoped by
        /// CurrentUserId, so the id is passed as a lock id.
        /// </summary>
        private object GetConfigLockForUserByConfigId(dynamic o)
        {
            WebMessage wm = CreateSuccessMessage();

            try
            {
                // Casting the dynamic value to string throws if it cannot convert; the catch below
                // turns that into an error message.
                var id = (string)o.id;

                var entityLock = _entityLockManager.GetByLockId(CurrentUserId, id);

                wm.Tag = entityLock;

            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        private object GetConfigLockByConfigId(dynamic o)
        {
            WebMessage wm = CreateSuccessMessage();

            try
            {
                var id = (string)o.id;

                // Unlike GetConfigLockByLockId, this lookup is scoped to the calling user.
                var entityLock = _entityLockManager.GetByConfigurationId(CurrentUserId, id);

                wm.Tag = entityLock;

            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        private object GetConfigLockByLockId(dynamic o)
        {
            WebMessage wm = CreateSuccessMessage();

            try
            {
                var id = (string)o.id;

                // No user id is passed, so this lookup is not scoped by CurrentUserId.
                var entityLock = _entityLockManager.GetByLockId(id);

                wm.Tag = entityLock;

            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        /// <summary>
        /// Extending a lock returns no Tag; a success message with no payload means the call did
        /// not throw.
        /// </summary>
        private object ExtendConfigLockByLockId(dynamic o)
        {
            WebMessage wm = CreateSuccessMessage();

            try
            {
                var id = (string)o.id;

                _entityLockManager.ExtendConfigLockByLockId(CurrentUserId, id);

            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;

        }

        private object GetAllConfigLocks()
        {
            WebMessage wm = CreateSuccessMessage();

            try
            {
                // ToList runs the enumeration inside the try, so errors raised while enumerating
                // are caught by this handler.
                var list = _entityLockManager.GetAll(CurrentUserId).ToList();

                wm.Tag = list;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        private object GetAllLocalConfigLocks(dynamic o)
        {
            WebMessage wm = CreateSuccessMessage();

            try
            {
                // Calls the local-lock query with no user id, unlike GetAllLocalConfigLocksByUser.
                var list = _entityLockManager.GetAllLocalLocks().ToList();

                wm.Tag = list;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        private object GetAllLocalConfigLocksByUser(dynamic o)
        {
            WebMessage wm = CreateSuccessMessage();

            try
            {
                var list = _entityLockManager.GetAllLocalLocksByUser(CurrentUserId).ToList();

                wm.Tag = list;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        /// <summary>
        /// Creates the lock first and then reads the configuration only to log its name. If the
        /// lookup or the log call throws after Create, the response is an error even though the
        /// lock already exists.
        /// </summary>
        private object AddConfigLock(dynamic o)
        {
            WebMessage wm = CreateSuccessMessage();

            try
            {
                var id = (string)o.id;

                _entityLockManager.Create(CurrentUserId, id);

                // The third argument false is passed to GetById as it stands.
                var config = _configurationManager.GetById(CurrentUserId, id, false);

                LogManager.Info("Adding Configuration lock for " + config.Name + " for user " + CurrentUserId);

            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        private object DeleteConfigLock(dynamic o)
        {
            WebMessage wm = CreateSuccessMessage();

            try
            {
                var id = (string)o.id;

                // Removes by the route id for the current user, with no log line, unlike the bulk
                // deletes.
                _entityLockManager.Remove(CurrentUserId, id);

            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        private object DeleteAllLocalConfigLocks()
        {
            WebMessage wm = CreateSuccessMessage();

            try
            {
                // Only the current user's local locks are removed; the log line is written only if
                // removal does not throw.
                _entityLockManager.RemoveAllLocalByUser(CurrentUserId);

                LogManager.Info("Removed all local Configuration locks for user " + CurrentUserId);
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        private object DeleteAllConfigLocks()
        {
            WebMessage wm = CreateSuccessMessage();

            try
            {
                // Takes CurrentUserId; how widely locks are removed is decided by RemoveAll, not
                // by this handler.
                _entityLockManager.RemoveAll(CurrentUserId);

                LogManager.Info("Removed all Configuration locks for user " + CurrentUserId);
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }
    }
}
