/*
 * Builds an admin-only line chart of available concurrent licenses for a date range given as Unix
 * milliseconds in the query. Concurrent records filtered by Timestamp are turned into points by
 * subtracting each user count from the summed concurrent license total. The points fill the Totals
 * and Averages series of the report returned as the response tag. Any exception replaces the
 * success message with an error message.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Nancy;
using Nancy.Security;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Enums;
using ProfileUnity.Web.Db;
using ProfileUnity.Web.Proxies;
using ProfileUnity.Public.Interfaces.Database;

namespace ProfileUnity.Web.Modules.Main.Api.Server
{
	public partial class LicenseModule : AuthenticatedApiModule
	{
		private dynamic GetLineData()
		{
			this.RequiresClaims("admin");
			var response = CreateSuccessMessage();

			try
			{
				ThrowErrorIfNotAuthorized();

				dynamic fromUnix = Request.Query["from"];
				dynamic toUnix = Request.Query["to"];
				dynamic timeField = Request.Query["time"];

				var from = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(fromUnix);
				// The end bound starts at 23:59:59 on the epoch day, so a midnight 'to' value
				// covers its whole day; to = 0 gives 1970-01-01 23:59:59 UTC.
				var to = new DateTime(1970, 1, 1, 23, 59, 59, DateTimeKind.Utc).AddMilliseconds(toUnix);

				var dateRange = new DateRangeFieldSearch
				{
					FieldName = "Timestamp",
					BeginDate = from,
					EndDate = to
				};
				IList<IMongoFieldSearch> advanced = new List<IMongoFieldSearch> {dateRange};

				var concurrents = _licenseManager.GetConcurrentRecords(null, out _, null, advanced);

				var licenseInfos = _licenseManager.GetInfo();

				long totalLicenses = 0;
				// Only concurrent-mode licenses count, and a TotalLicenses string that int.Parse
				// cannot read throws into the error response.
				if (licenseInfos != null && licenseInfos.Count > 0)
					totalLicenses = licenseInfos.Where(i => i.LicenseMode == LicenseModeType.Concurrent.GetName())
						.Sum(i => int.Parse(i.TotalLicenses));

				var report = new LicenseLineReportProxy
				{
					Totals = new List<LicenseLineDataPoint>(),
					Averages = new List<LicenseLineDataPoint>()
				};
				// Bounds on different calendar dates plot every record, while bounds on one date
				// take the per-time branch below.
				if (!(from.Month == to.Month && from.Day == to.Day && from.Year == to.Year))
				{
					foreach (var concurrent in concurrents)
					{
						var ts = concurrent.Timestamp;
						ts = ts.ToLocalTime();
						var timestamp = ts.ToString("G");
						var available = totalLicenses - concurrent.UserCount;

						report.Totals.Add(new LicenseLineDataPoint()
						{
							LicensesAvailable = available,
							Timestamp = timestamp
						});
						report.Averages.Add(new LicenseLineDataPoint()
						{
							LicensesAvailable = (totalLicenses + available) / 2,
							Timestamp = timestamp
						});
					}

				}
				else
				{
					dynamic time = Convert.ToDateTime(timeField.ToString()).ToUniversalTime();

					// This gives the mean user count for each date, truncated by the int cast.
					var list = concurrents.GroupBy(x => x.Timestamp.Date).Select(g => new TimestampedValue<DateTime, int>(g.Key,
				  (int)g.Average(s => s.UserCount))).ToList();
					var dayAverage = DateTime.MinValue.Date;
					foreach (var lc in concurrents)
					{
						DateTime daily = (new DateTime(lc.Timestamp.Year, lc.Timestamp.Month, lc.Timestamp.Day, time.Hour, time.Minute, 0)).ToLocalTime();
						string timestampDaily = daily.ToString("G");
						// Totals get a point only for records whose hour and minute match the
						// requested time.
						if (time.Hour == lc.Timestamp.Hour && time.Minute == lc.Timestamp.Minute)
							report.Totals.Add(new LicenseLineDataPoint()
							{
								LicensesAvailable = (totalLicenses - lc.UserCount),
								Timestamp = timestampDaily
							});

						// Because dayAverage starts at DateTime.MinValue, the first record adds a
						// point, and later records add one whenever their date differs from the
						// last date added.
						if (dayAverage.Date != lc.Timestamp.Date)
						{
							var average = list.FirstOrDefault(d => lc.Timestamp.Date == d.Timestamp.Date);
							if (average == null)
								continue;

							dayAverage = lc.Timestamp.Date;

							report.Averages.Add(new LicenseLineDataPoint()
							{
								LicensesAvailable = (totalLicenses - average.Value),
								Timestamp = timestampDaily
							});

						}
					}
				}

				response.Tag = report;
			}
			catch (Exception ex)
			{
				response = CreateErrorMessage(ex);
			}
			return response;
		}

    }
}
