using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.AspNet.AspNetCustomization.MiddleWare
{
    /// <summary>
    /// [PERF] timings of the middleware: taken for requests of pages and the API, not for static
    /// files (a path with a file extension).
    /// </summary>
    public static class PerformanceLoggingHelper
    {
        public static bool ShouldLog(PathString path) => path.HasValue && !System.IO.Path.HasExtension(path.Value);

        public static void Log(ILogManager logManager, string name, PathString path, Stopwatch stopwatch, string details)
        {
            if (stopwatch == null) return;
            logManager?.Debug($"[PERF] {name} - Path: {path} | Total: {stopwatch.ElapsedMilliseconds}ms | {details}");
        }
    }
}
