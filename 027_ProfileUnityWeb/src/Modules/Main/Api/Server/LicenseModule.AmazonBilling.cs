/*
 * Serves an admin API call that returns AWS license usage records for a date range as a
 * line-report series. It reads "from" and "to" millisecond offsets from the query string and turns
 * them into UTC dates. It then loads the billing records whose Timestamp falls in that range and
 * fills Totals with one point per record, but only when both dates fall on the same calendar day.
 * Any exception inside the try block returns an error message instead of the success message.
 */
using Nancy;
using Nancy.Security;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Web.Db;
using ProfileUnity.Web.Modules.Base;
using ProfileUnity.Web.Modules.Main.Base;
using ProfileUnity.Web.Proxies;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ProfileUnity.Web.Modules.Main.Api.Server
{
    public partial class LicenseModule : AuthenticatedApiModule
    {
        private object GetAmazonBilling()
        {
            // This claim check runs before the try block, so a failure here is not turned into the
            // error message below.
            this.RequiresClaims("admin");

            var response = CreateSuccessMessage();
            try
            {
                ThrowErrorIfNotAuthorized();

                // Get the date range to match up to Amazon billing records (same field)
                var fromUnix = Request.Query["from"];
                var toUnix = Request.Query["to"];
                var timeUnix = Request.Query["time"];

                var from = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(fromUnix);
                // The end date starts at 23:59:59 on the epoch day, so an offset for midnight of a
                // day gives that day's last second; an offset of 86,400,000 gives 1970-01-02
                // 23:59:59.
                var to = new DateTime(1970, 1, 1, 23, 59, 59, DateTimeKind.Utc).AddMilliseconds(toUnix);

                DateRangeFieldSearch dateRangeFieldSearch = new DateRangeFieldSearch
                {
                    FieldName = "Timestamp",
                    BeginDate = from,
                    EndDate = to
                };

                // The selected range spans more than a single day
                var multipleDays = !(from.Month == to.Month && from.Day == to.Day && from.Year == to.Year);

                // ========== Field Search Filters ==============
                List<IMongoFieldSearch> searchFilters = new List<IMongoFieldSearch>();
                searchFilters.Add(dateRangeFieldSearch);

                Expression<Func<LicenseAwsRecord, bool>> filter = null;
                long totalNumRecords;

                // Get data records from database
                var data = _licenseManager.GetAwsBillingRecords(out totalNumRecords, filter, searchFilters);

                // Retrieve license info
                var licenseInfo = _licenseManager.GetInfo();

                // Build series of license counts
                LicenseLineReportProxy proxy = new LicenseLineReportProxy()
                {
                    Totals = new List<LicenseLineDataPoint>(),
                    Averages = new List<LicenseLineDataPoint>()
                };

                // Records are only reported when the selected range is a single day
                if (!multipleDays)
                {
                    // Each record becomes one point, with its UsageQuantity reported as
                    // LicensesAvailable.
                    foreach (var record in data)
                    {
                        // The "G" pattern follows the server's current culture, so the timestamp
                        // text changes with that setting.
                        string ts = record.Timestamp.ToString("G");
                        proxy.Totals.Add(new LicenseLineDataPoint()
                        {
                            LicensesAvailable = record.UsageQuantity,
                            Timestamp = ts
                        });
                    }
                }
                else
                {
                    var time = Convert.ToDateTime(timeUnix.ToString());
                }
                // For a range spanning several days, both Totals and Averages are returned empty.
                response.Tag = proxy;
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }

            return response;
        }
    }
}
