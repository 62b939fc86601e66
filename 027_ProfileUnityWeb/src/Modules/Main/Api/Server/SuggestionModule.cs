/*
 * Exposes suggestion features that are all carried out by the remote manager: listing top
 * suggestions, sending a new one, and subscribing or unsubscribing an email address for a
 * suggestion. Each route runs its handler through RerouteOrRun, and every handler catches all
 * exceptions and returns an error WebMessage rather than throwing. The listing route differs from
 * the others because the remote manager returns a serialized string that becomes the WebMessage
 * itself, so the remote side decides its content. The POST handlers instead start from a success
 * message and replace it only when the remote call throws.
 */
using System;

using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;

using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Remote;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Web.Server.Proxies;

namespace ProfileUnity.Web.Modules.Main.Api.Server
{
    public class SuggestionModule : AuthenticatedApiModule
    {
        private readonly IRemoteManager _remoteManager;

        public SuggestionModule(ILogManager logManager, IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager, ISessionManager sessionManager,
            ProfileUnity.Public.Interfaces.Database.IProuDatabaseManager prouDatabaseManager,
            IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager,
            IRemoteManager remoteManager, ProfileUnity.Public.Interfaces.License.ILicenseManager licenseManager)
            : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "server/suggestion")
        {
            _remoteManager = remoteManager;

            Get[""] = o => RerouteOrRun(GetSuggestions);
            Post[""] = o => RerouteOrRun(PostSuggestion);
            // The id and email are taken from path segments and reach the handler through the
            // dynamic route parameters.
            Post["subscribe/{id}/{email}"] = o => RerouteOrRun(() => PostSubscribe(o));
            Post["unsubscribe/{id}/{email}"] = o => RerouteOrRun(() => PostUnsubscribe(o));
        }

        private object GetSuggestions()
        {
            WebMessage webMessage;
            try
            {
                // The email comes from the query string and is passed on as is, which may be null
                // when the parameter is absent.
                string email = Request.Query.email;
                string data = _remoteManager.TopSuggestions(Rows, Page, SortBy, SortOrder, email);
                // The remote payload must be JSON shaped like a WebMessage, and a payload that
                // fails to parse falls into the catch below.
                webMessage = JsonSerializer<WebMessage>.Deserialize(data);
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Get sugg");
                // The exception is logged, but the client only receives this fixed text without
                // its details.
                webMessage = CreateErrorMessage("Could not retrieve list of suggestions from remote server.");
            }
            return webMessage;
        }

        private object PostSubscribe(dynamic o)
        {
            WebMessage webMessage = CreateSuccessMessage();

            try
            {
                // The dynamic route values are converted to string by assignment, with the same
                // effect as the explicit casts in PostUnsubscribe.
                string id = o.id;
                string email = o.email;

                _remoteManager.SubscribeToSuggestion(id, email);
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        private object PostSuggestion()
        {
            WebMessage webMessage = CreateSuccessMessage();

            try
            {
                // The request body is bound to a SuggestionProxy, and only its email, title and
                // description are forwarded.
                var proxy = this.Bind<SuggestionProxy>();
                _remoteManager.SendSuggestion(proxy.Email, proxy.Title, proxy.Description);
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        private object PostUnsubscribe(dynamic o)
        {
            WebMessage webMessage = CreateSuccessMessage();

            try
            {
                var id = (string)o.id;
                var email = (string) o.email;

                _remoteManager.UnsubscribeToSuggestion(id, email);
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }
    }
}
