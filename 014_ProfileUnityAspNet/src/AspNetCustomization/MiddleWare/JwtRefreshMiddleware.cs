using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.AspNet.AspNetCustomization.MiddleWare
{
    /// <summary>
    /// Sliding session: a signed-in request whose token has used up half of the web session
    /// timeout gets a new token in the auth cookie, good for the full timeout again. A request to
    /// /refresh-token always gets one.
    /// </summary>
    public class JwtRefreshMiddleware
    {
        private static readonly string[] TokenTimeClaims = { "exp", "nbf", "iat" };
        private readonly RequestDelegate _next;
        private readonly ILogManager _logManager;
        private readonly IWebServiceManager _webServiceManager;

        public JwtRefreshMiddleware(RequestDelegate next, ILogManager logManager, IWebServiceManager webServiceManager)
        {
            _next = next;
            _logManager = logManager;
            _webServiceManager = webServiceManager;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var refreshRequested = context.Request.Path.Equals("/refresh-token", StringComparison.OrdinalIgnoreCase);
            var timeout = (int)_webServiceManager.Settings.WebSessionTimeoutInMinutes;
            var expires = context.User?.FindFirst("exp")?.Value;

            if (context.User?.Identity?.IsAuthenticated == true && expires != null &&
                (refreshRequested || DateTimeOffset.FromUnixTimeSeconds(long.Parse(expires)) - DateTimeOffset.UtcNow < TimeSpan.FromMinutes(timeout / 2.0)))
            {
                var claims = context.User.Claims.Where(c => !TokenTimeClaims.Contains(c.Type));
                var token = ApiControllerBase.GenerateJwtToken(new ClaimsPrincipal(new ClaimsIdentity(claims)), timeout);
                var cookieOptions = ApiControllerBase.AuthCookieOptions ?? new CookieOptions { HttpOnly = true, Secure = true, SameSite = SameSiteMode.Lax };
                cookieOptions.Expires = DateTime.UtcNow.AddMinutes(timeout);
                context.Response.Cookies.Append(ApiControllerBase.AuthCookieName, token, cookieOptions);
                _logManager.Debug($"JWT refreshed for user '{context.User.Identity.Name}'.");

                if (refreshRequested) return;
            }

            await _next(context);
        }
    }
}
