/*
 * Produces a filter summary report: the constructor records the filter and the confidentiality
 * flag, then adds a system details section followed by the filter section.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Report.Data
{
	internal class FilterReportData : ReportData
	{
		private readonly Filter _filter;

		public FilterReportData(Filter filter, bool confidential = false)
		{
			_filter = filter;
			Confidential = confidential;
			Run(filter);
		}
		public override string ReportName => "Filter Summary";
		public override string SubjectName => _filter.Name;
		private void Run(Filter filter)
		{
			// The array lets the shared formatter for many filters handle this one.
			ReportSection filters     = GetFilters(new[] { filter });
			ReportSection systemEvent = GetSystemDetails();

			Data.Add(systemEvent);
			Data.Add(filters);
		}
	}
}
