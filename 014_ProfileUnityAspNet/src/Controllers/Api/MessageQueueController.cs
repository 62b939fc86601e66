/*
 * Exposes the message queue connection string to admins in three ways: reading it with the
 * password masked, exporting an encrypted copy whose local server names are swapped for this
 * machine's FQDN, and replacing it. Reads go through the queue manager's settings, while the
 * connection string builder parses a string into parameters and rebuilds it, so the copy path runs
 * parse, edit servers, rebuild, encrypt. The update path validates the new string before handing
 * the store, publish and service restart steps to ThreadUtility.Start, all under a lock shared by
 * every instance of this controller.
 */
using System;
using System.Net.NetworkInformation;
using ProfileUnity.AspNet.AspNetCustomization;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Model.Login;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using GARRETEC.Public;
using GARRETEC.Public.Extensions;

namespace ProfileUnity.AspNet.Controllers.Api
{
    [Microsoft.AspNetCore.Mvc.ApiController]
    [Microsoft.AspNetCore.Mvc.Route("api/[controller]")]
    public class MessageQueueController : ApiControllerBase
    {
        /// <summary>
        /// Static, so concurrent update requests served by separate controller instances still run
        /// their validation and hand-off one at a time.
        /// </summary>
        private static readonly object _backupLock = new object();

        private readonly IMessageQueuingConnectionStringBuilder _messageQueuingConnectionStringBuilder;
        private readonly IRabbitMqManager _rabbitMqManager;
        private readonly IServiceRestarter _serviceRestarter;
        private readonly IWebServiceManager _webServiceManager;

        public MessageQueueController(ILogManager logManager,
            IMessageQueuingConnectionStringBuilder messageQueuingConnectionStringBuilder,
            IRabbitMqManager rabbitMqManager,
            IRoleManager roleManager,
            IServiceRestarter serviceRestarter,
            ISessionManager sessionManager,
            IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _messageQueuingConnectionStringBuilder = messageQueuingConnectionStringBuilder;
            _rabbitMqManager = rabbitMqManager;
            _serviceRestarter = serviceRestarter;
            _webServiceManager = webServiceManager;
        }

        [Microsoft.AspNetCore.Mvc.HttpGet("fabricconnectionstrings")]
        public WebMessage GetFabricConnectionStrings()
        {
            // Unlike the other actions, the claim check runs before the try, so a failure leaves
            // the action as an exception instead of becoming an error WebMessage.
            RequiresClaims("admin");
            var webMessage = CreateSuccessMessage();
            try
            {
                var connStr = _rabbitMqManager.Settings.GetConnectionString();
                // MaskUri is given "<masked_pwd>" as the placeholder for the masked part before
                // the string goes into the response.
                webMessage.Tag = connStr.MaskUri("<masked_pwd>");
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        [Microsoft.AspNetCore.Mvc.HttpGet("copy")]
        public WebMessage GetCopy()
        {
            var webMessage = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                var conStr = _rabbitMqManager.Settings.GetConnectionString();
                var conParams = _messageQueuingConnectionStringBuilder.GetConnectionStringParams(conStr);

                // change the server names to the current FQDN to reduce connection issues
                for (var i = 0; i < conParams.Servers.Length; i++)
                {
                    var server = conParams.Servers[i];
                    // Only servers matching the IsLocalAddress pattern change; all other entries
                    // are kept as they are.
                    if (RegexUtility.IsLocalAddress.IsMatch(server))
                    {
                        // The replacement keeps capture groups 1 and 3 and puts the literal {0}
                        // where group 2 was, and that result is then passed to F together with the
                        // FQDN.
                        conParams.Servers[i] = RegexUtility.IsLocalAddress
                            .Replace(server, @"$1{0}$3").F(EnvironmentUtility.Fqdn);
                    }
                }

                var copyStr = _messageQueuingConnectionStringBuilder.BuildConnectionString(conParams);
                // The rebuilt string goes out through AesEncrypt rather than the masking used by
                // GetFabricConnectionStrings, so the copy carries the full parameters including
                // the password.
                webMessage.Tag = copyStr.AesEncrypt();
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        [Microsoft.AspNetCore.Mvc.HttpPost("fabricconnectionstrings")]
        public WebMessage PostFabricConnectionStrings([Microsoft.AspNetCore.Mvc.FromForm] string connectionString)
        {
            var webMessage = CreateSuccessMessage("Connection string updated.");
            try
            {
                // The claim check runs inside the lock and the try, so a non-admin caller gets the
                // logged generic failure message.
                lock (_backupLock)
                {
                    RequiresClaims("admin");
                    var appModel = _webServiceManager.Settings.MapTo<RenderSettings>();
                    // A blank string, or a setup where the queue is not installed, skips the
                    // update entirely and the caller still receives the success message.
                    if (!string.IsNullOrWhiteSpace(connectionString) && appModel.IsRabbitInstalled)
                    {
                        // Verification, parsing and the username and password checks all run
                        // before anything is stored, so a rejected string leaves the current
                        // settings untouched.
                        _messageQueuingConnectionStringBuilder.VerifyConnectionString(connectionString);
                        var conParams = _messageQueuingConnectionStringBuilder.GetConnectionStringParams(connectionString);
                        if (string.IsNullOrEmpty(conParams.Password))
                            throw new System.Exception($"No password was included when trying to update fabric connection string.");

                        if (string.IsNullOrEmpty(conParams.Username))
                            throw new System.Exception($"No user was included when trying to update fabric connection string.");

                        // The lambda stores the string, saves it under the root database key,
                        // publishes it and restarts internal services in that order, so the
                        // restart comes after the new value is saved and published.
                        ThreadUtility.Start(() => {
                            _rabbitMqManager.Settings.SetConnectionString(connectionString);
                            _rabbitMqManager.Settings.Save(DatabaseKeyName.Root);
                            _rabbitMqManager.PublishConnectionString(false);
                            _serviceRestarter.RestartInternalServices(false, false);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Mq conn str");
                // The exception detail goes only to the log; the caller gets a fixed message.
                webMessage = CreateErrorMessage("Updating connection string failed.");
            }
            return webMessage;
        }
    }
}
