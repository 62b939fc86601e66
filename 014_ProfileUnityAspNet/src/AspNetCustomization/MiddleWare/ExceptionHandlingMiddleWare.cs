/*
 * Catches any exception thrown further down the pipeline, logs it, and replaces the response with
 * a 500 error. Requests whose Accept header contains text/html are redirected to the Error action
 * of the Error controller. All others receive a fixed JSON body, so exception messages are not
 * sent to the client. Handling time is logged only when an exception occurs.
 */
using System;
using System.Net;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.AspNet.AspNetCustomization.MiddleWare
{
    public class ExceptionHandlingMiddleWare
    {
        private readonly RequestDelegate _next;
        private readonly IActionResultExecutor<RedirectToActionResult> _redirectExecutor;
        private readonly ILogManager _logManager;

        public ExceptionHandlingMiddleWare(RequestDelegate next, IActionResultExecutor<RedirectToActionResult> redirectExecutor, ILogManager logManager)
        {
            _next = next;
            _redirectExecutor = redirectExecutor;
            _logManager = logManager;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var shouldLog = PerformanceLoggingHelper.ShouldLog(context.Request.Path);
            // Started at request entry but restarted in the catch block, so the logged figure
            // measures exception handling alone, not the failed request.
            var handleExceptionStopwatch = shouldLog ? System.Diagnostics.Stopwatch.StartNew() : null;
            try
            {
                await _next(context);
            }
            catch (Exception ex)
            {
                _logManager.Error(ex, "An unhandled exception has occurred.");
                handleExceptionStopwatch?.Restart();
                await HandleExceptionAsync(context, ex);
                handleExceptionStopwatch?.Stop();
                PerformanceLoggingHelper.Log(_logManager, nameof(ExceptionHandlingMiddleWare), context.Request.Path, handleExceptionStopwatch, $"HandleException: {handleExceptionStopwatch?.ElapsedMilliseconds ?? 0}ms");
            }
        }

        private async Task HandleExceptionAsync(HttpContext context, Exception exception)
        {
            context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;

            // This test is case-sensitive and ignores the HTTP method, unlike the browser check in
            // the certificate middleware; "TEXT/HTML" does not match here.
            if (context.Request.Headers.Accept.Any(h => h?.Contains("text/html") ?? false))
            {
                // ActionContext needs route data, so an empty RouteData stands in when routing
                // produced none.
                var actionContext = new ActionContext(context, context.GetRouteData() ?? new Microsoft.AspNetCore.Routing.RouteData(), new ActionDescriptor());
                // Goes to the Error action on ErrorController with code 500, and a generic
                // message is passed as the reason in the query string.
                var redirectResult = new RedirectToActionResult("Error", "Error", new { code = "500", name = "Server Error", reason = "An unexpected error occurred." });
                // The executor writes a redirect to the generated URL, which replaces the 500
                // status set above.
                await _redirectExecutor.ExecuteAsync(actionContext, redirectResult);
            }
            else
            {
                context.Response.ContentType = "application/json";
                // Serialized with Newtonsoft defaults, the body reads
                // {"StatusCode":500,"Message":...,"Detail":...}, with property names kept as
                // declared.
                var errorResponse = new
                {
                    StatusCode = context.Response.StatusCode,
                    Message = "An unexpected error occurred. Please try again later.",
                    Detail = "An unexpected error occurred."
                };

                var errorJson = JsonConvert.SerializeObject(errorResponse);
                await context.Response.WriteAsync(errorJson, System.Text.Encoding.UTF8);
            }
        }
    }
}
