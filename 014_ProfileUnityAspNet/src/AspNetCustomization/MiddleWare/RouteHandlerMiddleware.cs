using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.AspNet.AspNetCustomization.MiddleWare
{
    /// <summary>
    /// Runs a request only while the web service is in normal operation: in maintenance, with the
    /// database down, while starting or in CAC mode under an improper account every request (the
    /// error pages aside) is sent to the error page of that mode.
    /// </summary>
    public class RouteHandlerMiddleware
    {
        private static readonly Dictionary<WebServiceMode, string> ModePages = new Dictionary<WebServiceMode, string>
        {
            { WebServiceMode.Maintenance, "maintenance" },
            { WebServiceMode.DatabaseDead, "servicedown" },
            { WebServiceMode.Uninitialized, "webServicesStarting" },
            { WebServiceMode.CACImproperAccount, "serviceRightsForCac" }
        };

        private readonly RequestDelegate _next;
        private readonly ILogManager _logManager;
        private readonly IWebServiceManager _webServiceManager;

        public RouteHandlerMiddleware(RequestDelegate next, ILogManager logManager, IWebServiceManager webServiceManager)
        {
            _next = next;
            _logManager = logManager;
            _webServiceManager = webServiceManager;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var mode = _webServiceManager.WebServiceMode;
            if (!context.Request.Path.StartsWithSegments("/Error", StringComparison.OrdinalIgnoreCase) && ModePages.TryGetValue(mode, out var page))
            {
                _logManager.Info($"Web service mode {mode}: {context.Request.Path} redirected to {page}");
                context.Response.Redirect("/Error/" + page);
                return;
            }

            await _next(context);
        }
    }
}
