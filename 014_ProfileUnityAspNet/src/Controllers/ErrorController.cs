using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.Model;

namespace ProfileUnity.AspNet.Controllers
{
    /// <summary>
    /// Controller for error handling and static error pages.
    /// </summary>
    [AllowAnonymous]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ErrorController : Controller
    {
        /// <summary>
        /// Handles general error status codes (404, 500, etc).
        /// </summary>
        /// <param name="code">Status code.</param>
        /// <param name="name">Status name.</param>
        /// <param name="reason">Reason phrase.</param>
        /// <returns>Error view with description.</returns>
        [HttpGet("Error/Error")]
        public IActionResult Error(string code, string name, string reason)
        {
            var error = new StatusCodeDescription
            {
                Code = code,
                Name = name,
                Reason = reason
            };
            return View(error);
        }

        /// <summary>
        /// Handles requests for specific static error views.
        /// </summary>
        /// <param name="viewName">Name of the error view (e.g., "maintenance", "servicedown").</param>
        /// <returns>View corresponding to the requested error page.</returns>
        [HttpGet("Error/{viewName}")]
        public IActionResult Index(string viewName)
        {
            var staticExtensions = new[] { ".ico", ".png", ".jpg", ".jpeg", ".gif", ".svg", ".css", ".js", ".map", ".woff", ".woff2", ".ttf", ".eot",
                ".json", ".xml", ".txt" };
            if (staticExtensions.Any(ext => viewName.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
            {
                return NotFound();
            }
            if (viewName.Contains("..") || viewName.Contains("/") || viewName.Contains("\\"))
            {
                return NotFound();
            }
            return View(viewName);
        }

        /// <summary>
        /// Displays maintenance page.
        /// </summary>
        /// <returns>Maintenance view.</returns>
        [HttpGet("Error/maintenance")]
        public IActionResult Maintenance()
        {
            return View();
        }

        /// <summary>
        /// Displays service unavailable page.
        /// </summary>
        /// <returns>Service down view.</returns>
        [HttpGet("Error/servicedown")]
        public IActionResult ServiceDown()
        {
            return View();
        }

        /// <summary>
        /// Displays service starting page.
        /// </summary>
        /// <returns>ServiceStarting view.</returns>
        [HttpGet("Error/webServicesStarting")]
        public IActionResult ServiceStarting()
        {
            return View();
        }

        /// <summary>
        /// Displays page when Amazon is unreachable.
        /// </summary>
        /// <returns>AmazonUnreachable view.</returns>
        [HttpGet("Error/amazonUnreachable")]
        public IActionResult AmazonUnreachable()
        {
            return View();
        }

        /// <summary>
        /// Displays page when CAC does not have service rights.
        /// </summary>
        /// <returns>ServiceRightsForCac view.</returns>
        [HttpGet("Error/serviceRightsForCac")]
        public IActionResult ServiceRightsForCac()
        {
            return View();
        }

        /// <summary>
        /// Displays error page when service rights cannot be verified.
        /// </summary>
        /// <returns>ServiceRightsError view.</returns>
        [HttpGet("Error/serviceRightsError")]
        public IActionResult ServiceRightsError()
        {
            return View();
        }
    }
}
