/*
 * Serves audit records over two GET routes, one for a filtered, paged list and one for a single
 * record by id, both run through RerouteOrRun. Each handler builds a success WebMessage, fills its
 * Tag with the result, and swaps it for an error message if anything throws. When the query string
 * carries download=true, either handler skips the WebMessage and returns the records as a CSV file
 * attachment built by GetReport.
 */
namespace ProfileUnity.Web.Modules.Main.Api
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.IO;
    using Nancy;
    using ProfileUnity.Mongo.Db;
    using ProfileUnity.Public.Entities;
    using ProfileUnity.Public.Extensions;
    using ProfileUnity.Public.Interfaces.Audit;
    using ProfileUnity.Public.Interfaces.Database;
    using ProfileUnity.Public.Interfaces.Entity.Managers;
    using ProfileUnity.Public.Interfaces.License;
    using ProfileUnity.Public.Interfaces.Logger;
    using ProfileUnity.Public.Interfaces.Report;
    using ProfileUnity.Public.Interfaces.Web;
    using ProfileUnity.Web.Modules.Main.Api.Reporting;
    using ProfileUnity.Web.Nancy.Extensions;
    using ProfileUnity.Web.Nancy.NancyModule;

    #endregion

    public class AuditModule : AuthenticatedApiModule
    {
        private readonly IAuditManager _auditManager;
        private readonly IReportFactory _reportFactory;

        public AuditModule(ILogManager logManager,
            IWebMessageFactory webMessageFactory,
            IReportFactory reportFactory,
            IWebServiceManager webServiceManager,
            ISessionManager sessionManager,
            IProuDatabaseManager prouDatabaseManager,
            IProuMongoDbHelpers prouMongoDbHelpers,
            IRoleManager roleManager,
            IAuditManager auditManager,
            ILicenseManager licenseManager
        ) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "audit")
        {
            
            // The report factory is used only by GetReport, for the download path.
            _reportFactory = reportFactory;
            _auditManager = auditManager;
            
            Get[""] = o => RerouteOrRun(() =>
            {
                return GetAuditRecords();
            });

            // The {id} segment is read back as o.id in GetAuditRecord.
            Get["{id}"] = o => RerouteOrRun(() =>
            {
                return GetAuditRecord(o);
            });
        }
        private dynamic GetAuditRecord(dynamic o)
        {
            WebMessage webMessage = CreateSuccessMessage();

            try
            {
                string id = (string) o.id;
                AuditRecord auditRecord = _auditManager.GetById(id);
                // If the query has no download value, the null falls back to false, so the JSON
                // path is the default.
                bool download = Request.Query.download ?? false;

                // The single record is wrapped in a list so it goes through the same CSV export as
                // the list route.
                if (download) return GetReport(new List<AuditRecord> {auditRecord});

                webMessage.Tag = auditRecord;
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }
            return webMessage;
        }
        private dynamic GetAuditRecords()
        {
            WebMessage webMessage = CreateSuccessMessage();
            
            try
            {
                // Receives the count of all matching records, not just this page, so the grid can
                // compute its page count.
                long totalCount;
                // Page, Rows, SortBy, SortOrder and SearchTerm are read from the request by the
                // base module.
                QueryFilter filter = new QueryFilter
                {
                    CurrentPage = Page,
                    ItemsPerPage = Rows,
                    SortBy = SortBy,
                    SortOrder = SortOrder,
                    SearchTerm = SearchTerm
                   
                };

                IList<AuditRecord> audits = _auditManager.GetAll(out totalCount, filter, null,
                    FieldSearches<AuditRecord>());

                bool download = Request.Query.download ?? false;

                // The export uses the records already fetched with this filter, so it holds only
                // the current page, not every match.
                if (download) return GetReport(audits);

                webMessage.Tag = WrapGridResults(audits, Page, Rows, totalCount);

            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }
            return webMessage;
        }

        private Response GetReport(IList<AuditRecord> records)
        {
            // Each pair maps an AuditRecord property name to the header text shown for that column
            // in the CSV.
            var stream = _reportFactory
                .CreateReport<ICsvReport, AuditRecord>(new List<KeyValuePair<string, string>>
                 {
                     new KeyValuePair<string, string>("EntityId","ID"),
                     new KeyValuePair<string, string>("Timestamp","Timestamp"),
                     new KeyValuePair<string, string>("EntityLastModifiedBy","Modified By"),
                     new KeyValuePair<string, string>("EntityName","Name"),
                     new KeyValuePair<string, string>("EntityType","Type"),
                     new KeyValuePair<string, string>("EntryType","Entry"),
                     new KeyValuePair<string, string>("Details","Details")

                 }, records).Run();

            string filename = "AuditRecords-" + DateTime.Now.ToFilename() + ".csv";
            // A failure while building the stream here is caught by the caller's try block and
            // comes back as an error message.
            return Response.AsStream(stream, null, "application/octet-stream").AsDownload(filename);
        }
    }
}
