/*
 * Serves log access for admins: GetLog returns the last lines of the server log as text inside a
 * WebMessage, and GetCollect either builds a log bundle through the injected collector or streams
 * back an earlier bundle by name. Both download paths read from the Temp folder under the Windows
 * directory, and the collector's returned name is joined to that folder, so the two paths depend
 * on the same location. Both endpoints check admin rights before touching any file, and
 * GetFileStreamResponse is the shared step that opens a file and wraps it as a binary download.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.AspNetCustomization;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.AspNet.Controllers.Api
{
    [Microsoft.AspNetCore.Mvc.ApiController]
    [Microsoft.AspNetCore.Mvc.Route("api/[controller]")]
    public class LogController : ApiControllerBase
    {
        private readonly ILogCollector _logCollector;

        public LogController(ILogCollector logCollector,
            ILogManager logManager,
            IRoleManager roleManager,
            ISessionManager sessionManager,
            IWebMessageFactory webMessageFactory)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _logCollector = logCollector;
        }

        [Microsoft.AspNetCore.Mvc.HttpGet("")]
        public WebMessage GetLog([Microsoft.AspNetCore.Mvc.FromQuery] string lineCount)
        {
            var webMessage = CreateSuccessMessage();
            try
            {
                // The check sits inside the try, so a non-admin caller gets an error WebMessage
                // rather than an unhandled exception.
                RequiresAdmin();
                // A missing or non-numeric value falls back to ten lines, so both "abc" and an
                // absent parameter read 10 lines.
                if (!int.TryParse(lineCount, out var count)) count = 10;
                string log = Log.ReadLastLines(count);
                // Removing carriage returns turns Windows line endings into plain newlines, e.g.
                // "a\r\nb" becomes "a\nb".
                webMessage.Tag = log.Replace("\r", "");
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }
            return webMessage;
        }

        [Microsoft.AspNetCore.Mvc.HttpGet("collect")]
        public object GetCollect([Microsoft.AspNetCore.Mvc.FromQuery] string download,
            [Microsoft.AspNetCore.Mvc.FromQuery] bool? collectAllNodes, [Microsoft.AspNetCore.Mvc.FromQuery] bool? filenameOnly)
        {
            // No point in collecting logs if we're not admin.
            if (!IsAdmin())
            {
                return StatusCode(403);
            }

            if (download.IsNotEmpty())
            {
                var tempDir = Path.Combine(EnvironmentUtility.WinDir, "Temp");
                // TryResolve decides whether the requested name maps to a path inside Temp; a
                // rejected name is logged with the caller's user name and answered with 400 before
                // any file access.
                if (!LogDownloadPolicy.TryResolve(download, tempDir, out var filePath))
                {
                    Log.Warn("api/log/collect rejected download name '{0}' from {1}", download, CurrentUser().UserName);
                    return BadRequest();
                }
                if (!System.IO.File.Exists(filePath))
                {
                    return NotFound();
                }
                return GetFileStreamResponse(filePath, Path.GetFileName(filePath));
            }

            // Unset flags default to false, meaning only this node is collected and the file
            // itself is streamed rather than its name returned.
            if (collectAllNodes == null) collectAllNodes = false;
            if (filenameOnly == null) filenameOnly = false;

            var credentials = GetCurrentCredentials();
            var filename = _logCollector.Collect(collectAllNodes.Value, credentials);

            // With filenameOnly the caller gets just the name and can fetch the file later through
            // the download parameter.
            if (filenameOnly.Value) return filename;

            if (filename.IsNotEmpty())
            {
                return GetFileStreamResponse(Path.Combine(EnvironmentUtility.WinDir, "Temp", filename), filename);
            }

            // An empty name from the collector yields a null result.
            return null;
        }

        private Microsoft.AspNetCore.Mvc.FileStreamResult GetFileStreamResponse(string downloadStreamPath, string fileName)
        {
            Log.Debug("GetFileStreamResponse downloadStreamPath:" + downloadStreamPath + ",fileName: " + fileName);

            // Will be disposed by ASP.NET framework
            var fileStream = System.IO.File.OpenRead(downloadStreamPath);

            // The stream is opened before the try, so a missing or locked file throws out of this
            // method; only a failure while building the result is logged and turned into null.
            try
            {
                return File(fileStream, "application/octet-stream", fileName);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Get fsRes");
            }
            return null;
        }
    }
}
