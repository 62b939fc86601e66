/*
 * Renders the error view for failed requests and logs any exception the pipeline recorded. Nancy
 * first asks HandlesStatusCode whether to take a status. Handle then builds a model from the
 * status and any reason phrase already on the response, and renders the view. It adds the default
 * security headers the view did not set, then puts the rendered response into the context.
 */
using System.Collections.Generic;

using Nancy;
using Nancy.ErrorHandling;
using Nancy.Extensions;
using Nancy.ViewEngines;

using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Host.Web.Nancy
{
    public class StatusCodeHandler : DefaultViewRenderer, IStatusCodeHandler
    {
        private readonly ILogManager _logManager;
        private IList<HttpStatusCode> _statusCodeDescriptions;

        public StatusCodeHandler(IViewFactory factory, ILogManager logManager)
            : base(factory)
        {
            _logManager = logManager;
        }

        /// <summary>
        /// The list is built on first use and cached in the field for the handler's lifetime.
        /// </summary>
        private IList<HttpStatusCode> StatusCodeDescriptions => _statusCodeDescriptions ?? (_statusCodeDescriptions = LoadStatusCodeDescriptions());

        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            var ex = context.GetException();
            // Logging happens here, during the query, so an exception is logged even for statuses
            // this handler declines.
            if (ex != null)
                _logManager.Error(ex, "Handle Status Code");

            // 404 is taken for every HTTP method; the other listed codes are taken only for GET
            // requests, so a failed POST keeps its own response.
            if (statusCode == HttpStatusCode.NotFound)
                return true;

            return StatusCodeDescriptions.Contains(statusCode) && context.Request.Method.Equals("GET");
        }

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            var model = new StatusCodeDescription(statusCode);

            // A reason set earlier, for example through WithReasonPhrase, replaces the localized
            // default.
            if (context.Response.ReasonPhrase.IsNotEmpty())
                model.Reason = context.Response.ReasonPhrase;

            var response = RenderView(context, "error", model);

            // Set Security Headers
            if (!response.Headers.ContainsKey("X-FRAME-OPTIONS"))
                response.Headers.Add("X-FRAME-OPTIONS", "SAMEORIGIN");
            if (!response.Headers.ContainsKey("X-XSS-Protection"))
                response.Headers.Add("X-XSS-Protection", "1; mode=block");
            if (!response.Headers.ContainsKey("X-Content-Type-Options"))
                response.Headers.Add("X-Content-Type-Options", "nosniff");
            if (!response.Headers.ContainsKey("X-Download-Options"))
                response.Headers.Add("X-Download-Options", "noopen");
            if (!response.Headers.ContainsKey("Content-Security-Policy"))
                response.Headers.Add("Content-Security-Policy", "connect-src 'self'");
            // A max-age of 31536000 seconds is 365 days.
            if (!response.Headers.ContainsKey("Strict-Transport-Security"))
                response.Headers.Add("Strict-Transport-Security", "max-age=31536000");

            // The status is applied after rendering so the returned page carries the handled code.
            response.StatusCode = statusCode;
            context.Response = response;
        }

        private IList<HttpStatusCode> LoadStatusCodeDescriptions()
        {
            _statusCodeDescriptions = new List<HttpStatusCode>
                                          {
                                              HttpStatusCode.InternalServerError,
                                              HttpStatusCode.Forbidden,
                                              HttpStatusCode.NotFound,
                                              HttpStatusCode.MethodNotAllowed,
                                              HttpStatusCode.Unauthorized
                                          };
            return _statusCodeDescriptions;
        }

        /// <summary>
        /// View model for the error page: Name and Code come from the status, so NotFound gives
        /// Code 404, and Reason starts from the localized default.
        /// </summary>
        private class StatusCodeDescription
        {
            private string _reason = Res.DefaultStatusCodeReason;

            public StatusCodeDescription(HttpStatusCode httpStatusCode)
            {
                HttpStatusCode = httpStatusCode;
            }

            private HttpStatusCode HttpStatusCode { get; }
            public string Name => HttpStatusCode.ToFriendlyString();
            public int Code => (int)HttpStatusCode;

            public string Reason
            {
                get => _reason;
                set => _reason = value;
            }
        }
    }
}
