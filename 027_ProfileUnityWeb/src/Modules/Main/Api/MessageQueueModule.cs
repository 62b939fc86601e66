/*
 * Serves admin endpoints under "messagequeue" for reading and replacing the RabbitMQ connection
 * string, with every route passed through RerouteOrRun. The GET fabricconnectionstrings route
 * returns the current string with its password masked. The GET copy route returns an AES-encrypted
 * copy in which local server addresses are replaced by this machine's FQDN. The POST route
 * validates a submitted string under a shared lock, then hands saving, publishing and service
 * restart to a background thread.
 */
using System;
using GARRETEC.Public;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Web.Modules.Main.Api
{
    public class MessageQueueModule : AuthenticatedApiModule
    {
        /// <summary>
        /// Static, so one lock is shared by every instance of the module in the process. It covers
        /// only the checks and the thread start in the POST handler, not the background save and
        /// restart.
        /// </summary>
        private static readonly object _backupLock = new object();
        private readonly IMessageQueuingConnectionStringBuilder _messageQueuingConnectionStringBuilder;
        private readonly IRabbitMqManager _rabbitMqManager;
        private readonly IServiceRestarter _serviceRestarter;
        private readonly IFlexDiskServerManager _flexDiskServerManager;

        public MessageQueueModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager,
            ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, IRabbitMqManager rabbitMqManager, IMessageQueuingConnectionStringBuilder messageQueuingConnectionStringBuilder, IServiceRestarter serviceRestarter, ILicenseManager licenseManager, IFlexDiskServerManager flexDiskServerManager)
            : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "messagequeue")
        {
            _rabbitMqManager = rabbitMqManager;
            _messageQueuingConnectionStringBuilder = messageQueuingConnectionStringBuilder;
            _serviceRestarter = serviceRestarter;
            _flexDiskServerManager = flexDiskServerManager;

            Get["fabricconnectionstrings"] = o => RerouteOrRun(GetFabricConnectionStrings);
            Get["copy"] = o => RerouteOrRun(GetCopy);

            Post["fabricconnectionstrings"] = o => RerouteOrRun(PostFabricConnectionStrings);
        }

        private object GetFabricConnectionStrings()
        {
            // The claim check sits outside the try, so a failed check is not turned into an error
            // message by this method's catch.
            this.RequiresClaims(new[] { "admin" });

            WebMessage response = CreateSuccessMessage();

            try
            {
                var rabbitMqConnectionString = _rabbitMqManager.Settings.GetConnectionString();

                //mask the password to send back to the user
                response.Tag = rabbitMqConnectionString.MaskUri("<masked_pwd>");
            }
            catch (Exception ex)
            {
                // Any failure replaces the success message entirely, so Tag is never set on the
                // error path.
                response = CreateErrorMessage(ex);
            }

            return response;
        }

        private object GetCopy()
        {
            var response = CreateSuccessMessage();

            try
            {
                // Unlike the masked GET, authorization runs inside the try, so a refusal comes
                // back through CreateErrorMessage.
                ThrowErrorIfNotAuthorized();

                //get the params of the string
                var parameters = _messageQueuingConnectionStringBuilder.GetConnectionStringParams(_rabbitMqManager.Settings.GetConnectionString());

                //this copy needs to contain actual ip addresses as servers that other workers can use
                for (var index = 0; index < parameters.Servers.Length; index++)
                {
                    var serverAddress = parameters.Servers[index];
                    // Only servers matching IsLocalAddress are rewritten; other entries keep their
                    // address. The replacement keeps capture groups 1 and 3 of the match around
                    // the new host.
                    if (!RegexUtility.IsLocalAddress.IsMatch(serverAddress))
                        continue;

                    //the Fqdn should never end in ':'
                    parameters.Servers[index] = RegexUtility.IsLocalAddress.Replace(serverAddress, "$1{0}$3").F(EnvironmentUtility.Fqdn);
                }

                //build it back up
                var connectionString = _messageQueuingConnectionStringBuilder.BuildConnectionString(parameters);

                //don't forget to encrypt the string!
                response.Tag = connectionString.AesEncrypt();
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }

            return response;
        }

        private object PostFabricConnectionStrings()
        {
            // This success text is returned as soon as validation passes and the thread starts,
            // before the string is actually saved. It is also returned when nothing is changed.
            var response = CreateSuccessMessage("Connection string updated.");
            try
            {
                lock (_backupLock)
                {
                    ThrowErrorIfNotAuthorized();

                    // Read only for IsRabbitInstalled; nothing from these settings is written back
                    // here.
                    var settings = this.WebServiceManager.Settings.MapTo<RenderSettings>();

                    // extract the connection string so we don't save the other stuff!
                    var connectionString = Request.Form.ConnectionString;
                    // A blank string, or a host without RabbitMQ installed, skips the whole update
                    // without raising an error.
                    if (!string.IsNullOrWhiteSpace(connectionString) && settings.IsRabbitInstalled)
                    {
                        // Verify
                        _messageQueuingConnectionStringBuilder.VerifyConnectionString(connectionString);
                        // Parsing happens only after VerifyConnectionString, so malformed input
                        // throws before any parameter is read.
                        var parameters = _messageQueuingConnectionStringBuilder.GetConnectionStringParams(connectionString);

                        // A missing password or username throws here. The catch then swaps the
                        // message for the generic failure text.
                        if (parameters.Password == null || string.IsNullOrEmpty(parameters.Password))
                            throw new Exception("No password was included when trying to update fabric connection string.");
                        if (parameters.Username == null || string.IsNullOrEmpty(parameters.Username))
                            throw new Exception("No user was included when trying to update fabric connection string.");

                        // The order matters: the new string is stored and saved, then published,
                        // and only then are internal services restarted to pick it up.
                        var r = new Action(() =>
                        {
                            _rabbitMqManager.Settings.SetConnectionString(connectionString);
                            _rabbitMqManager.Settings.Save();
                            _rabbitMqManager.PublishConnectionString();
                            _serviceRestarter.RestartInternalServices();
                        });
                        // Exceptions inside this action are raised on another thread, so the catch
                        // below does not see them and the caller still gets the success message.
                        ThreadUtility.Start(r);
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception goes only to the log; the client receives a fixed message
                // without the verification detail.
                LogManager.Error(ex, "Mq conn str");
                response = CreateErrorMessage("Updating connection string failed.");
            }

            return response;
        }
    }
}
