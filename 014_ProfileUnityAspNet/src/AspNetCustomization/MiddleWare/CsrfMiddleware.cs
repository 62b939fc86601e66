/*
 * Issues antiforgery tokens on each request outside SAML paths and exposes the request token in
 * the X-CSRF-TOKEN response header, timing the token step for performance logging.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.AspNet.AspNetCustomization.MiddleWare
{
    public class CsrfMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogManager _logManager;

        public CsrfMiddleware(RequestDelegate next, ILogManager logManager)
        {
            _next = next;
            _logManager = logManager;
        }

        public async Task InvokeAsync(HttpContext context, IAntiforgery antiforgery)
        {
            // SAML endpoints skip token handling entirely; the path is lowercased first, so
            // "/Api/SAML/Acs" matches, while "/saml" with no trailing slash does not.
            if (context.Request.Path.Value?.ToLowerInvariant().Contains("/saml/") ?? false)
            {
                await _next(context);
                return;
            }

            var shouldLog = PerformanceLoggingHelper.ShouldLog(context.Request.Path);
            var totalStopwatch = shouldLog ? System.Diagnostics.Stopwatch.StartNew() : null;

            var getTokensStopwatch = shouldLog ? System.Diagnostics.Stopwatch.StartNew() : null;
            getTokensStopwatch?.Restart();
            var tokens = antiforgery.GetAndStoreTokens(context);
            getTokensStopwatch?.Stop();

            // GetAndStoreTokens also stores the cookie token; the header is added only when a
            // request token came back.
            if (tokens.RequestToken != null)
            {
                context.Response.Headers.Append("X-CSRF-TOKEN", tokens.RequestToken);
            }

            // The total timer stops before _next runs, so the logged time covers only this
            // middleware's own work and not downstream handlers.
            totalStopwatch?.Stop();
            await _next(context);

            PerformanceLoggingHelper.Log(_logManager, nameof(CsrfMiddleware), context.Request.Path, totalStopwatch, $"GetTokens: {getTokensStopwatch?.ElapsedMilliseconds ?? 0}ms");
        }
    }
}
