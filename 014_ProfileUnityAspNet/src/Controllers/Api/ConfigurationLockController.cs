/*
 * Exposes the entity-lock API under api/entitylock, where each action hands the route id and
 * usually the caller's user id to IEntityLockManager. Every action follows one pattern: start from
 * a success WebMessage, call the manager, put any result in Tag, and on an exception replace the
 * message with CreateErrorMessage(ex). Exceptions therefore come back as an error WebMessage
 * rather than escaping the action. AddConfigLock also loads the configuration through
 * IConfigurationManager so it can log the configuration's name and time each step. The only state
 * the controller holds is the injected managers.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;

namespace ProfileUnity.AspNet.Controllers.Api
{
    /// <summary>
    /// GetAllConfigLocks and DeleteAllConfigLocks both use an empty template, so they share this
    /// base path and differ only by HTTP verb.
    /// </summary>
    [Route("api/entitylock")]
    [ApiController]
    public class ConfigurationLockController : ApiControllerBase
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly IEntityLockManager _entityLockManager;

        public ConfigurationLockController(IConfigurationManager configurationManager, IEntityLockManager entityLockManager,
            ILogManager logManager, IRoleManager roleManager, ISessionManager sessionManager, IWebMessageFactory webMessageFactory)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _configurationManager = configurationManager;
            _entityLockManager = entityLockManager;
        }

        /// <summary>
        /// Passes the caller's user id and the route value to the two-argument GetByLockId
        /// overload, while lockid/{id} calls the one-argument overload with no user.
        /// </summary>
        [HttpGet("configidforuser/{id}")]
        public WebMessage GetConfigLockForUserByConfigId([FromRoute] string id)
        {

            var webMessage = CreateSuccessMessage();
            try
            {
                EntityLock data = _entityLockManager.GetByLockId(CurrentUserId(), id);
                webMessage.Tag = data;
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        /// <summary>
        /// Looks the lock up by configuration id, scoped to the current user, and returns it in
        /// Tag.
        /// </summary>
        [HttpGet("configid/{id}")]
        public WebMessage GetConfigLockByConfigId([FromRoute] string id)
        {

            var webMessage = CreateSuccessMessage();
            try
            {
                EntityLock data = _entityLockManager.GetByConfigurationId(CurrentUserId(), id);
                webMessage.Tag = data;
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        /// <summary>
        /// Uses the one-argument GetByLockId, so no user id goes into this lookup.
        /// </summary>
        [HttpGet("lockid/{id}")]
        public WebMessage GetConfigLockByLockId([FromRoute] string id)
        {

            var webMessage = CreateSuccessMessage();
            try
            {
                EntityLock data = _entityLockManager.GetByLockId(id);
                webMessage.Tag = data;
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        /// <summary>
        /// Although it changes lock state, this action is bound to GET. It sets no Tag, so a
        /// successful response carries no data.
        /// </summary>
        [HttpGet("extend/{id}")]
        public WebMessage ExtendConfigLockByLockId([FromRoute] string id)
        {

            var webMessage = CreateSuccessMessage();
            try
            {
                _entityLockManager.ExtendConfigLockByLockId(CurrentUserId(), id);
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        [HttpGet("")]
        public WebMessage GetAllConfigLocks()
        {
            var webMessage = CreateSuccessMessage();
            try
            {
                // ToList forces enumeration inside the try block, so any error raised while
                // reading the locks is caught here and not later during serialization.
                var data = _entityLockManager.GetAll(CurrentUserId()).ToList();
                webMessage.Tag = data;
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        /// <summary>
        /// Lists every local lock with no user filter, while localuser below narrows the list to
        /// the caller.
        /// </summary>
        [HttpGet("local")]
        public WebMessage GetAllLocalConfigLocks()
        {
            var webMessage = CreateSuccessMessage();
            try
            {
                var data = _entityLockManager.GetAllLocalLocks().ToList();
                webMessage.Tag = data;
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        [HttpGet("localuser")]
        public WebMessage GetAllLocalConfigLocksByUser()
        {
            var webMessage = CreateSuccessMessage();
            try
            {
                var data = _entityLockManager.GetAllLocalLocksByUser(CurrentUserId()).ToList();
                webMessage.Tag = data;
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        /// <summary>
        /// Creates the lock first and only then loads the configuration, using it just for the log
        /// line. If GetById or the logging throws after Create has succeeded, the response is an
        /// error even though the lock was already created.
        /// </summary>
        [HttpPost("add/{id}")]
        public WebMessage AddConfigLock([FromRoute] string id)
        {
            var totalTimer = System.Diagnostics.Stopwatch.StartNew();
            var webMessage = CreateSuccessMessage();
            try
            {
                _entityLockManager.Create(CurrentUserId(), id);
                // The stopwatch keeps running, so createTime is the total elapsed time at this
                // point.
                var createTime = totalTimer.ElapsedMilliseconds;

                Configuration data = _configurationManager.GetById(CurrentUserId(), id, false);
                // GetById time is found by subtraction: if Create finished at 40 ms and the total
                // reads 65 ms here, getByIdTime is 25 ms.
                var getByIdTime = totalTimer.ElapsedMilliseconds - createTime;

                _logger.Info($"Adding Configuration lock for {data.Name} for user {CurrentUserId()}");

                totalTimer.Stop();
                _logger.Debug($"[PERF] ConfigurationLockController.AddConfigLock - Total: {totalTimer.ElapsedMilliseconds}ms | Create: {createTime}ms | GetById: {getByIdTime}ms");
            }
            catch (Exception ex)
            {
                // Stopping the stopwatch here makes the logged total the time until the failure.
                totalTimer.Stop();
                _logger.Debug($"[PERF] ConfigurationLockController.AddConfigLock - Total: {totalTimer.ElapsedMilliseconds}ms | Error: {ex.Message}");
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        [HttpDelete("remove/{id}")]
        public WebMessage DeleteConfigLock([FromRoute] string id)
        {
            var webMessage = CreateSuccessMessage();
            try
            {
                _entityLockManager.Remove(CurrentUserId(), id);
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        /// <summary>
        /// Unlike GET local, which lists all local locks, this action removes only the caller's
        /// local locks through RemoveAllLocalByUser.
        /// </summary>
        [HttpDelete("local")]
        public WebMessage DeleteAllLocalConfigLocks()
        {
            var webMessage = CreateSuccessMessage();
            try
            {
                _entityLockManager.RemoveAllLocalByUser(CurrentUserId());
                _logger.Info($"Removed all local Configuration locks for user {CurrentUserId()}");
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        /// <summary>
        /// Passes the caller's user id to RemoveAll. How many locks that removes is decided by the
        /// manager, not by this action.
        /// </summary>
        [HttpDelete("")]
        public WebMessage DeleteAllConfigLocks()
        {
            var webMessage = CreateSuccessMessage();
            try
            {
                _entityLockManager.RemoveAll(CurrentUserId());
                _logger.Info($"Removed all Configuration locks for user {CurrentUserId()}");
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }
    }
}
