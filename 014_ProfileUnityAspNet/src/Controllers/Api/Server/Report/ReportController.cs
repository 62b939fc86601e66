/*
 * Serves the application report over HTTP. One endpoint builds a report from query parameters and
 * stores it in the report cache. It returns the report inside a WebMessage. The other endpoints
 * take that report's id and stream CSV files: the summary rows, the detail rows, or the users
 * behind one summary or detail row. A report no longer in the cache yields an error message asking
 * for a new search. Any other failure during a download is logged, and the action returns null
 * instead of a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Controllers.Api.Server.Report.Application;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.AspNet.Controllers.Api.Server.Report
{
    /// <summary>
    /// The [controller] token resolves to "report", so every action here is under
    /// api/report/application.
    /// </summary>
    [Route("api/[controller]/application")]
    [ApiController]
    public class ReportController : ApiControllerBase
    {
        #region Members
        private readonly IARCache _applicationReportCache;
        private readonly IARManager _applicationReportManager;
        private readonly IReportFactory _reportFactory;
        #endregion

        #region Constructor
        public ReportController(
            IARCache applicationReportCache,
            IARManager applicationReportManager,
            ILogManager logManager,
            IReportFactory reportFactory, 
            IRoleManager roleManager,
            ISessionManager sessionManager, 
            IWebMessageFactory webMessageFactory)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _applicationReportCache = applicationReportCache;
            _applicationReportManager = applicationReportManager;
            _reportFactory = reportFactory;
        }
        #endregion

        #region Api
        [HttpGet("")]
        public ProfileUnity.Public.Entities.Web.WebMessage GetApplicationReport([FromQuery] ApplicationReportSearchParams searchParams)
        {
            // Starts as a success message and is replaced by an error message on failure, so this
            // endpoint always answers with a WebMessage.
            var wm = CreateSuccessMessage();
            try
            {
                var report = _applicationReportManager.BuildReport(searchParams);
                // The report must be cached here; every download endpoint finds it only through
                // the cache by id.
                _applicationReportCache.AddReport(report);
                wm.Tag = report;
            }
            catch (Exception e)
            {
                wm = CreateErrorMessage(e);
            }
            return wm;
        }

        [HttpGet("summary/{reportId}")]
        public object GetApplicationReportSummary([FromRoute] string reportId)
        {
            try
            {
                var report = _applicationReportCache.GetReport(reportId);
                // A null from the cache covers both expiry and an unknown id; both get the same
                // "expired" message.
                if (report == null)
                {
                    return CreateErrorMessage($"Report with report id '{reportId}' has expired, please search again.");
                }
                // Each pair maps a property of the row type to the CSV column header shown for it.
                var schema = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("Rule", "Application"),
                    new KeyValuePair<string, string>("RuleType", "Type"),
                    new KeyValuePair<string, string>("Description", "Description"),
                    new KeyValuePair<string, string>("UserCount", "User Count"),
                };

                // The report factory is given the CSV report type and the row type; Run yields the
                // stream handed to File.
                var stream = _reportFactory.CreateReport<ICsvReport, ApplicationReportSummary>(schema, report.Summary).Run();
                var timestamp = DateTime.Now.ToFilename();
                var filename = $"application-report-summary-{timestamp}.csv";
                return File(stream, "application/octet-stream", filename);
            }
            catch (Exception e)
            {
                // After logging, control falls to the null return, so the caller gets an empty
                // response rather than a WebMessage.
                _logger.Error(e, "Get app rpt sum");
            }
            return null;
        }

        [HttpGet("detail/{reportId}")]
        public object GetApplicationReportDetail([FromRoute] string reportId)
        {
            try
            {
                var report = _applicationReportCache.GetReport(reportId);
                if (report == null)
                {
                    return CreateErrorMessage($"Report with report id '{reportId}' has expired, please search again.");
                }
                var schema = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("Rule", "Application"),
                    new KeyValuePair<string, string>("RuleType", "Type"),
                    new KeyValuePair<string, string>("Description", "Description"),
                    new KeyValuePair<string, string>("Group", "Group"),
                    new KeyValuePair<string, string>("Filter", "Filter"),
                    new KeyValuePair<string, string>("Configuration", "Configuration"),
                    new KeyValuePair<string, string>("UserCount", "User Count"),
                };
                var stream = _reportFactory.CreateReport<ICsvReport, ApplicationReportDetail>(schema, report.Detail).Run();
                var timestamp = DateTime.Now.ToFilename();
                var filename = $"application-report-detail-{timestamp}.csv";
                return File(stream, "application/octet-stream", filename);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Get app rpt det");
            }
            return null;
        }

        [HttpGet("summary/users/{reportId}/{summaryId}")]
        public object GetApplicationReportSummaryUsers([FromRoute] string reportId, [FromRoute] string summaryId)
        {
            try
            {
                var report = _applicationReportCache.GetReport(reportId);
                if (report == null)
                {
                    return CreateErrorMessage($"Report with report id '{reportId}' has expired, please search again.");
                }
                // Id matching uses ordinal, case-sensitive equality.
                var summary = report.Summary.FirstOrDefault(x => x.Id.Equals(summaryId));
                if (summary == null)
                {
                    return CreateErrorMessage($"Error.  Report does not have summary id '{summaryId}'.");
                }

                // One CSV row per user, with the summary row's fields repeated on each.
                var users = summary.Users.Select(x =>
                    new ApplicationReportSummaryUser
                    {
                        Id = summary.Id,
                        Rule = summary.Rule,
                        Description = summary.Description,
                        RuleType = summary.RuleType,
                        Username = x.Name,
                    })
                    .ToList();

                var schema = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("Rule", "Application"),
                    new KeyValuePair<string, string>("RuleType", "Type"),
                    new KeyValuePair<string, string>("Description", "Description"),
                    new KeyValuePair<string, string>("Username", "User Principle Name"),
                };
                var stream = _reportFactory.CreateReport<ICsvReport, ApplicationReportSummaryUser>(schema, users).Run();
                var timestamp = DateTime.Now.ToFilename();
                // The rule text becomes part of the file name, so characters not allowed in file
                // names are stripped first.
                var filename = SanitizeFileName($"application-report-summary-{summary.Rule}-users-{timestamp}.csv");
                return File(stream, "application/octet-stream", filename);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Get app rpt user sum");
            }
            return null;
        }

        [HttpGet("detail/users/{reportId}/{detailId}")]
        public object GetApplicationReportDetailUsers([FromRoute] string reportId, [FromRoute] string detailId)
        {
            try
            {
                var report = _applicationReportCache.GetReport(reportId);
                if (report == null)
                {
                    return CreateErrorMessage($"Report with report id '{reportId}' has expired, please search again.");
                }
                // Same lookup as for summaries, against the detail rows.
                var detail = report.Detail.FirstOrDefault(x => x.Id.Equals(detailId));
                if (detail == null)
                {
                    return CreateErrorMessage($"Error.  Report does not have detail id '{detailId}'.");
                }

                // Each user row repeats the detail row's group, filter and configuration, so the
                // file can be read without the detail CSV.
                var users = detail.Users.Select(x =>
                        new ApplicationReportDetailUser
                        {
                            Id = detail.Id,
                            Rule = detail.Rule,
                            Description = detail.Description,
                            RuleType = detail.RuleType,
                            Group = detail.Group,
                            Filter = detail.Filter,
                            Configuration = detail.Configuration,
                            Username = x.Name,
                        })
                    .ToList();

                var schema = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("Rule", "Application"),
                    new KeyValuePair<string, string>("RuleType", "Type"),
                    new KeyValuePair<string, string>("Description", "Description"),
                    new KeyValuePair<string, string>("Group", "Group"),
                    new KeyValuePair<string, string>("Filter", "Filter"),
                    new KeyValuePair<string, string>("Configuration", "Configuration"),
                    new KeyValuePair<string, string>("Username", "User Principle Name"),
                };
                var stream = _reportFactory.CreateReport<ICsvReport, ApplicationReportDetailUser>(schema, users).Run();
                var timestamp = DateTime.Now.ToFilename();
                // Sanitized for the same reason as the summary users file name.
                var filename = SanitizeFileName($"application-report-detail-{detail.Rule}-users-{timestamp}.csv");
                return File(stream, "application/octet-stream", filename);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Get app rpt usr det");
            }
            return null;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Splits on every character the platform forbids in file names and rejoins with nothing,
        /// dropping them. For example, "rule-a/b-users.csv" becomes "rule-ab-users.csv", since '/'
        /// is invalid on every platform.
        /// </summary>
        private static string SanitizeFileName(string dirtyFileName)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var newFileName = String.Join("", dirtyFileName.Split(invalid, StringSplitOptions.RemoveEmptyEntries));
            return newFileName;
        }
        #endregion
    }
}
