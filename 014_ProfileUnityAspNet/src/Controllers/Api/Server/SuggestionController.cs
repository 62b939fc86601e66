/*
 * ASP.NET Core API controller that relays suggestion requests to the remote service through the
 * injected remote manager: listing top suggestions, posting a new one, and subscribing or
 * unsubscribing an email. Each action calls one remote-manager method inside a try block. Any
 * exception becomes an error WebMessage, so the client always gets a WebMessage reply. The remote
 * manager is the only state the controller keeps.
 */
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Model.Server.Suggestion;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Remote;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using System;

namespace ProfileUnity.AspNet.Controllers.Api.Server
{
    /// <summary>
    /// Product suggestions, kept on the remote suggestion service.
    /// </summary>
    [ApiController]
    [Route("api/server/[controller]")]
    public class SuggestionController : ApiControllerBase
    {
        private readonly IRemoteManager _remoteManager;

        public SuggestionController(ILogManager logManager, IRemoteManager remoteManager, IRoleManager roleManager, ISessionManager sessionManager, IWebMessageFactory webMessageFactory) : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _remoteManager = remoteManager;
        }

        [HttpGet("")]
        public WebMessage GetSuggestions([FromQuery] string email, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            WebMessage webMessage;
            try
            {
                // A missing rows or page query value becomes 0 through GetValueOrDefault, so a
                // request with no rows sends 0 rows. The sort values sidx and sord and the email
                // are passed on unchecked and may be null.
                string data = _remoteManager.TopSuggestions(rows.GetValueOrDefault(), page.GetValueOrDefault(), sidx, sord, email);
                // The remote server's reply is deserialized straight into a WebMessage and
                // returned as is, so its shape must match WebMessage.
                webMessage = JsonSerializer<WebMessage>.Deserialize(data);
            }
            catch (Exception ex)
            {
                // The client only gets a fixed message about the remote server.
                _logger.Error(ex, "Get sugg");
                webMessage = CreateErrorMessage("Could not retrieve list of suggestions from remote server.");
            }
            return webMessage;
        }

        [HttpPost("subscribe/{id}/{email}")]
        public WebMessage PostSubscribe([FromRoute] string id, [FromRoute] string email)
        {
            // The success message is built first and replaced only if the remote call throws.
            // Unlike GetSuggestions, the exception is not logged here and is handed to
            // CreateErrorMessage itself.
            var webMessage = CreateSuccessMessage();

            try
            {
                _remoteManager.SubscribeToSuggestion(id, email);
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        [HttpPost("")]
        public WebMessage PostSuggestion([FromBody] SuggestionProxy proxy)
        {
            // If proxy is null, reading its properties throws inside the try, so the caller gets
            // an error message.
            var webMessage = CreateSuccessMessage();

            try
            {
                // Only Email, Title and Description of the posted proxy are forwarded.
                _remoteManager.SendSuggestion(proxy.Email, proxy.Title, proxy.Description);
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        [HttpPost("unsubscribe/{id}/{email}")]
        public WebMessage PostUnsubscribe([FromRoute] string id, [FromRoute] string email)
        {
            var webMessage = CreateSuccessMessage();

            try
            {
                // Both id and email come straight from the route segments, with no checks before
                // the remote call.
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
