/*
 * Serves application reports over HTTP under the "report/application" module path. A search route
 * binds the request into search parameters, builds a report, stores it in a cache and returns it
 * in the Tag of a success message. The four download routes look that report up again by id in the
 * same cache, so a search must come first, and a download answers with an "expired" error message
 * once the cache no longer returns the report. Each download gathers rows (summary, detail, or one
 * entry's users), pairs row property names with column titles, and has the report factory turn
 * them into a CSV stream that is sent as an attachment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Web.Modules.Main.Api.Server;
using ProfileUnity.Web.Modules.Main.Api.Server.Report.Application;
using ProfileUnity.WindowsManagement;

namespace ProfileUnity.Web.Modules.Main.Api.Server.Report
{
    public class ReportModule : AuthenticatedApiModule
    {
        /// <summary>
        /// Shared between the search route, which adds reports, and every download route, which
        /// only reads them by id.
        /// </summary>
        private readonly IARCache _applicationReportCache;
        private readonly IARManager _applicationReportManager;
        private readonly Public.Interfaces.Report.IReportFactory _reportFactory;

        /// <summary>
        /// The base path passed to the base module prefixes every route key below, so
        /// "summary/{reportId}" is served at report/application/summary/{reportId}.
        /// </summary>
        public ReportModule(Public.Interfaces.Logger.ILogManager logManager, Public.Interfaces.Web.IWebMessageFactory webMessageFactory, Public.Interfaces.Web.IWebServiceManager webServiceManager, Public.Interfaces.Web.ISessionManager sessionManager, ProfileUnity.Public.Interfaces.Database.IProuDatabaseManager prouDatabaseManager, Mongo.Db.IProuMongoDbHelpers prouMongoDbHelpers, Public.Interfaces.Entity.Managers.IRoleManager roleManager, Public.Interfaces.License.ILicenseManager licenseManager, Public.Interfaces.Report.IReportFactory reportFactory, IARCache applicationReportCache, IARManager applicationReportManager) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "report/application")
        {
            _reportFactory = reportFactory;
            _applicationReportCache = applicationReportCache;
            _applicationReportManager = applicationReportManager;

            // The empty key maps to the module path itself. Each handler is wrapped in
            // RerouteOrRun, and the route captures such as {reportId} reach the handlers through
            // the dynamic parameter object `_`.
            Get[""] = _ => RerouteOrRun(() => GetApplicationReport());
            Get["summary/{reportId}"] = _ => RerouteOrRun(() => GetApplicationReportSummary(_));
            Get["detail/{reportId}"] = _ => RerouteOrRun(() => GetApplicationReportDetail(_));
            Get["summary/users/{reportId}/{summaryId}"] = _ => RerouteOrRun(() => GetApplicationReportSummaryUsers(_));
            Get["detail/users/{reportId}/{detailId}"] = _ => RerouteOrRun(() => GetApplicationReportDetailUsers(_));
        }

        /// <summary>
        /// Build a report and return a result with the report in the tag.
        /// </summary>
        private dynamic GetApplicationReport()
        {
            // Starts as success and is replaced on any exception, so this route always returns a
            // message object rather than null.
            var result = CreateSuccessMessage();
            try
            {
                // Nancy model binding fills the parameters from the request's query string, form
                // or body.
                ApplicationReportSearchParams searchParams = this.Bind<ApplicationReportSearchParams>();
                ApplicationReport report = _applicationReportManager.BuildReport(searchParams);
                // The report must be cached before it is returned, because the download routes
                // read reports only from this cache.
                _applicationReportCache.AddReport(report);
                result.Tag = report;
            }
            catch (Exception ex)
            {
                result = CreateErrorMessage(ex);
            }
            return result;
        }

        /// <summary>
        /// Get application report summary as csv file.
        /// </summary>
        private dynamic GetApplicationReportSummary(dynamic o)
        {
            // Unlike the search route, exceptions here are logged and the method falls through to
            // return null. A missing report still yields an error message instead of a file.
            try
            {
                string reportId = Convert.ToString(o.reportId);
                var report = _applicationReportCache.GetReport(reportId);
                if (report == null)
                    return CreateErrorMessage("Report with report id '" + reportId + "' has expired, please search again.");

                // Each pair maps a property of the row type to the column title written for it;
                // for example, property Rule is titled "Application".
                var headers = new List<KeyValuePair<string, string>>()
                {
                    { new KeyValuePair<string, string>("Rule", "Application") },
                    { new KeyValuePair<string, string>("RuleType", "Type") },
                    { new KeyValuePair<string, string>("Description", "Description") },
                    { new KeyValuePair<string, string>("UserCount", "User Count") }
                };

                // Run produces the stream that is sent below as the response body.
                var portableCsv = _reportFactory.CreateReport<Public.Interfaces.Report.ICsvReport, Report.Application.ApplicationReportSummary>(headers, report.Summary).Run();

                // The current local time, formatted by ToFilename, keeps repeated downloads from
                // sharing a name. No sanitizing is applied because the name holds no report data.
                var filename = $"application-report-summary-{DateTime.Now.ToFilename()}.csv";
                // The octet-stream type plus AsDownload make the browser save the CSV as a file
                // under the given name.
                return Response.AsStream(portableCsv, "application/octet-stream").AsDownload(filename);
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Get app rpt sum");
            }

            // Reached only after an exception has been logged.
            return null;
        }

        /// <summary>
        /// Get application report detail as csv file.
        /// </summary>
        private dynamic GetApplicationReportDetail(dynamic o)
        {
            try
            {
                string reportId = Convert.ToString(o.reportId);
                var report = _applicationReportCache.GetReport(reportId);
                if(report == null)
                    return CreateErrorMessage("Report with report id '" + reportId + "' has expired, please search again.");

                // The order of selection here matters.
                var headers = new List<KeyValuePair<string, string>>()
                {
                    { new KeyValuePair<string, string>("Rule", "Application") },
                    { new KeyValuePair<string, string>("RuleType", "Type") },
                    { new KeyValuePair<string, string>("Description", "Description") },
                    { new KeyValuePair<string, string>("Group", "Group") },
                    { new KeyValuePair<string, string>("Filter", "Filter") },
                    { new KeyValuePair<string, string>("Configuration", "Configuration") },
                    { new KeyValuePair<string, string>("UserCount", "User Count") }
                };


                // Detail rows add the Group, Filter and Configuration columns that summary rows
                // lack.
                var portableCsv = _reportFactory.CreateReport<Public.Interfaces.Report.ICsvReport, Report.Application.ApplicationReportDetail>(headers, report.Detail).Run();

                var filename = $"application-report-detail-{DateTime.Now.ToFilename()}.csv";
                return Response.AsStream(portableCsv, "application/octet-stream").AsDownload(filename);
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Get app rpt det");
            }
            // Reached only after an exception has been logged.
            return null;
        }

        /// <summary>
        /// Get the users of an application report summary entry as csv file.
        /// </summary>
        private dynamic GetApplicationReportSummaryUsers(dynamic o)
        {
            try
            {
                string reportId = Convert.ToString(o.reportId);
                string summaryId = Convert.ToString(o.summaryId);
                var report = _applicationReportCache.GetReport(reportId);
                if (report == null)
                    return CreateErrorMessage("Report with report id '" + reportId + "' has expired, please search again.");

                // Compares the entry Id with the route value by Equals. With duplicate ids the
                // first entry wins, and no match returns an error message.
                var summary = report.Summary.FirstOrDefault(x => x.Id.Equals(summaryId));
                if (summary == null)
                    return CreateErrorMessage("Error.  Report does not have summary id '" + summaryId + "'.");

                // Emits one row per user, each repeating the entry's fields. An entry with three
                // users gives three rows that differ only in Username, and an entry with no users
                // gives an empty list.
                var list = summary.Users.Select(x => new ApplicationReportSummaryUser
                {
                    Id = summary.Id,
                    Rule = summary.Rule,
                    Description = summary.Description,
                    RuleType = summary.RuleType,
                    Username = x.Name,
                }).ToList();

                var headers = new List<KeyValuePair<string, string>>()
                {
                    { new KeyValuePair<string, string>("Rule", "Application") },
                    { new KeyValuePair<string, string>("RuleType", "Type") },
                    { new KeyValuePair<string, string>("Description", "Description") },
                    { new KeyValuePair<string, string>("Username", "User Principle Name") }
                };

                var portableCsv = _reportFactory.CreateReport<Public.Interfaces.Report.ICsvReport, Report.Application.ApplicationReportSummaryUser>(headers, list).Run();

                // Unlike the summary and detail downloads, the name embeds the entry's Rule text,
                // which may contain characters not allowed in file names, so it is sanitized.
                var filename = SanitizeFileName($"application-report-summary-{summary.Rule}-users-{DateTime.Now.ToFilename()}.csv");
                return Response.AsStream(portableCsv, "application/octet-stream").AsDownload(filename);
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Get app rpt user sum");
            }
            return null;
        }

        // Get the users of an application report detail entry as csv file.
        private dynamic GetApplicationReportDetailUsers(dynamic o)
        {
            try
            {
                string reportId = Convert.ToString(o.reportId);
                string detailId = Convert.ToString(o.detailId);
                var report = _applicationReportCache.GetReport(reportId);
                if (report == null)
                    return CreateErrorMessage("Report with report id '" + reportId + "' has expired, please search again.");

                // Same lookup as the summary-users route, but over the report's detail entries and
                // the detailId capture.
                var detail = report.Detail.FirstOrDefault(x => x.Id.Equals(detailId));
                if (detail == null)
                    return CreateErrorMessage("Error.  Report does not have detail id '" + detailId + "'.");

                // One row per user, carrying the detail entry's group, filter and configuration
                // alongside the username.
                var list = detail.Users.Select(x => new ApplicationReportDetailUser
                {
                    Id = detail.Id,
                    Rule = detail.Rule,
                    Description = detail.Description,
                    RuleType = detail.RuleType,
                    Group = detail.Group,
                    Filter = detail.Filter,
                    Configuration = detail.Configuration,
                    Username = x.Name,
                }).ToList();

                var headers = new List<KeyValuePair<string, string>>()
                {
                    { new KeyValuePair<string, string>("Rule", "Application") },
                    { new KeyValuePair<string, string>("RuleType", "Type") },
                    { new KeyValuePair<string, string>("Description", "Description") },
                    { new KeyValuePair<string, string>("Group", "Group") },
                    { new KeyValuePair<string, string>("Filter", "Filter") },
                    { new KeyValuePair<string, string>("Configuration", "Configuration") },
                    { new KeyValuePair<string, string>("Username", "User Principle Name") }
                };

                var portableCsv = _reportFactory.CreateReport<Public.Interfaces.Report.ICsvReport, Report.Application.ApplicationReportDetailUser>(headers, list).Run();

                // Sanitized because detail.Rule is report data and may hold invalid file-name
                // characters.
                var filename = SanitizeFileName($"application-report-detail-{detail.Rule}-users-{DateTime.Now.ToFilename()}.csv");
                return Response.AsStream(portableCsv, "application/octet-stream").AsDownload(filename);
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Get app rpt usr det");
            }
            return null;
        }

        /// <summary>
        /// Removes every character that Path.GetInvalidFileNameChars reports for the current
        /// platform, keeping all other characters in order.
        /// </summary>
        private static string SanitizeFileName(string dirtyFileName)
        {
            // sanitize filenames to not include invalid characters.
            // this was originally added to prevent names with "/" in it.
            var invalidFilenameChars = Path.GetInvalidFileNameChars();
            // Splitting on the invalid characters and joining with no separator drops them. For
            // example, a name containing "a/b" becomes "ab". RemoveEmptyEntries only discards
            // empty pieces, which would add nothing to the join, and a name made only of invalid
            // characters returns an empty string.
            var cleanFileName = string.Join("", dirtyFileName.Split(invalidFilenameChars, StringSplitOptions.RemoveEmptyEntries));

            return cleanFileName;
        }
    }
}
