/*
 * Serves the api/audit endpoints, which return one audit record by ID or a paged, sorted and
 * searched list. When download is true, either action returns the same records as a CSV file built
 * by GetReport instead of a WebMessage, which is why both return object. Errors are caught and
 * returned as error messages.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Model;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Audit;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.Web;
using Microsoft.AspNetCore.Mvc;

namespace ProfileUnity.AspNet.Controllers.Api
{
    [Route("api/[controller]")]
    [ApiController]
    public class AuditController : ApiControllerBase
    {
        private readonly IAuditManager _auditManager;
        private readonly ILogManager _logManager;
        /// <summary>
        /// Used only by GetReport to build the CSV.
        /// </summary>
        private readonly IReportFactory _reportFactory;

        public AuditController(
            IAuditManager auditManager,
            ILogManager logManager,
            IReportFactory reportFactory,
            IRoleManager roleManager,
            ISessionManager sessionManager,
            IWebMessageFactory webMessageFactory)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _auditManager = auditManager;
            _logManager = logManager;
            _reportFactory = reportFactory;
        }

        /// <summary>
        /// Returns an audit record for a given ID, or all audit records.
        /// </summary>
        /// <param name="id">The ID of the audit.</param>
        /// <param name="download">Optional. If true, returns the audit trail csv file.</param>
        /// <returns>An ActionResult containing the audit record, audit records or csv file.</returns>
        [HttpGet("{id}")]
        public object GetAuditRecord([FromRoute]string id, [FromQuery]bool? download)
        {
            var returnResult = CreateSuccessMessage();

            try
            {
                // Looked up before the download flag is read, so a failing lookup returns an error
                // message even when a file was requested.
                var auditRecord = _auditManager.GetById(id);

                if (download == null)
                    download = false;

                // Returns a FileStreamResult in place of the WebMessage; the record is wrapped in
                // a one-item list because GetReport takes a list.
                if ((bool) download)
                    return GetReport(new List<AuditRecord> {auditRecord});

                returnResult.Tag = auditRecord;
            }
            catch (Exception ex)
            {
                returnResult = CreateErrorMessage(ex);
            }

            return returnResult;
        }


        /// <summary>
        /// Returns all the audit records.
        /// </summary>
        /// <returns>An enumerable collection of any audit records matching the filter.</returns>
        [HttpGet]
        public object GetAuditRecords(
            [FromQuery] bool? download,
            [FromQuery] string searchTerm,
            [FromQuery] int? rows,
            [FromQuery] int? page,
            [FromQuery] string sidx, [FromQuery] string sord
            )
        {
            var returnResult = CreateSuccessMessage();

            try
            {
                // Omitted page or rows become 0 in the filter.
                var queryFilter = new QueryFilter()
                {
                    CurrentPage = page ?? 0,
                    ItemsPerPage = rows ?? 0,
                    SortBy = sidx,
                    SortOrder = sord,
                    SearchTerm = searchTerm
                };

                // totalRecords is the count reported by the manager for the grid, filled through
                // the out parameter; the field searches come from the base class.
                var audits = _auditManager.GetAll(out var totalRecords, queryFilter, FieldSearches<AuditRecord>());

                if (download == null)
                    download = false;

                // The CSV holds only the records returned for this filter and page, not the whole
                // audit table.
                if ((bool) download)
                    return GetReport(audits);

                // The raw nullable rows and page are passed here, not the 0 defaults used in the
                // filter.
                returnResult.Tag = WrapGridResults(audits, rows, page, totalRecords);
            }
            catch (Exception ex)
            {
                returnResult = CreateErrorMessage(ex);
            }

            return returnResult;
        }

        /// <summary>
        /// Produces a CSV from a list of audit records.
        /// </summary>
        /// <param name="records">A list of records.</param>
        /// <returns>An ActionResult with the csv.</returns>
        private FileStreamResult GetReport(IList<AuditRecord> records)
        {
            // Create our report.
            var report = _reportFactory.CreateReport<ICsvReport, AuditRecord>(new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("EntityId", "ID"),
                new KeyValuePair<string, string>("Timestamp", "Timestamp"),
                new KeyValuePair<string, string>("EntityLastModifiedBy", "Modified By"),
                new KeyValuePair<string, string>("EntityName", "Name"),
                new KeyValuePair<string, string>("EntityType", "Type"),
                new KeyValuePair<string, string>("EntryType", "Entry"),
                new KeyValuePair<string, string>("Details", "Details")
            }, records).Run();

            // Uses local time, so each download gets a time-stamped name.
            var filename = "AuditRecords-" + DateTime.Now.ToFilename() + ".csv";

            // The generic octet-stream type is sent rather than a CSV type, together with the .csv
            // file name.
            return File(report, "application/octet-stream", filename); 
        }
    }
}
