/*
 * Writes an Info line before and after each request whose path is not in the exclusion list. When
 * PerformanceLoggingHelper.ShouldLog accepts the path, it also writes a Debug line with the
 * elapsed milliseconds. Invoke decides both once, calls the next pipeline delegate, then logs the
 * response. Apart from the static exclusion list, no state is shared between requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.AspNet.AspNetCustomization.MiddleWare
{
    public class ApiLoggingMiddleware
    {
        private readonly ILogManager _logManager;
        private readonly RequestDelegate _next;

        /// <summary>
        /// Each entry is compared against the whole request path, ignoring case, so entries are not
        /// prefixes; "/api/server/user" does not cover "/api/server/user/current", which is why
        /// both are listed.
        /// </summary>
        internal static readonly List<string> ExcludedPaths = new List<string>
        {
            "/authenticated",
            "/backup/list",
            "/api/cluster/nodes",
            "/api/heartbeat/pulse",
            "/view/administration",
            "/api/ad/domains",
            "/api/audit",
            "/api/cloud/credential",
            "/api/enum",
            "/api/flexdisk",
            "/api/server/about",
            "/api/server/certificate/localmachine/root",
            "/api/server/group",
            "/api/server/roles",
            "/api/server/setting",
            "/api/server/setting/ActiveDirectory/DeploymentPath",
            "/api/server/setting/ActiveDirectory/Domain",
            "/api/server/setting/ActiveDirectory/SearchableDomains",
            "/api/server/setting/pathoverrides",
            "/api/server/setting/serviceaccount/validate",
            "/api/server/setting/variables",
            "/api/server/update",
            "/api/server/user",
            "/api/server/user/current",
            "/api/server/user/image",
            "/api/server/user/settings",
            "/api/template",
            "/authenticate",
            "/form/authenticate",
            "/image/",
            "/licenseinfo",
            "/refresh-token",
            "/api/database/backup/list"
        };

        public ApiLoggingMiddleware(RequestDelegate next, ILogManager logManager)
        {
            _next = next;
            _logManager = logManager;
        }

        public async Task Invoke(HttpContext context)
        {
            var isExcludedPath = ExcludedPaths.Contains(context.Request.Path.ToString(), StringComparer.OrdinalIgnoreCase);
            var shouldLogPerf = PerformanceLoggingHelper.ShouldLog(context.Request.Path);
            // The stopwatch exists only when performance logging applies; otherwise it stays null
            // and the timing step at the end is skipped.
            var requestStopwatch = shouldLogPerf ? Stopwatch.StartNew() : null;

            if (!isExcludedPath)
            {
                _logManager.Info($"request method:{context.Request.Method} path:{context.Request.Path}");
            }

            // Nothing here catches, so if a later stage throws, the response and timing lines
            // below are never written.
            await _next(context);

            if (!isExcludedPath)
            {
                // A 404 for a path ending in "msal.js.map" returns early, which also skips the
                // performance line below even when timing was started.
                if (context.Request.Path.ToString().EndsWith("msal.js.map") && context.Response.StatusCode == 404)
                {
                    return;
                }

                // This runs after the rest of the pipeline, so it logs the final status code.
                _logManager.Info($"response to method:{context.Request.Method} path:{context.Request.Path} statuscode:{context.Response.StatusCode}");
            }

            if (shouldLogPerf && requestStopwatch != null)
            {
                requestStopwatch.Stop();
                _logManager.Debug($"[PERF] ApiLoggingMiddleware - Path: {context.Request.Path} | RequestDuration: {requestStopwatch.ElapsedMilliseconds}ms");
            }
        }
    }
}
