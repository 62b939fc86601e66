/*
 * Exposes filter records over HTTP: paged listing and search, single fetch, enable and disable,
 * deletion, copying, JSON import and export, and PDF or text reports. Each action goes through the
 * filter manager with the caller's user id. Deletion and the usage listing also ask the
 * configuration manager which configurations reference a filter. The single fetch, single export,
 * report, and enable/disable actions first strip rules whose condition type is disabled. Actions
 * that return a WebMessage turn exceptions into error messages, while the file actions log the
 * exception and return null.
 */
using System.Linq.Expressions;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.OpenApi;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Extensions;
using ProfileUnity.AspNet.Model;
using ProfileUnity.AspNet.Model.Config;
using ProfileUnity.AspNet.Model.Filter;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.WindowsManagement;
using ProfileUnity.WindowsManagement.Extensions;

namespace ProfileUnity.AspNet.Controllers.Api
{
	[ApiController]
	[Route("api/[controller]")]
	public class FilterController : ApiControllerBase
	{

		private readonly IConfigurationManager _configurationManager;
		private readonly IFilterManager _filterManager;
		private readonly IReportFactory _reportFactory;
		/// <summary>
		/// Used only to read Settings.GovMode, which is passed into report creation.
		/// </summary>
		private readonly IWebServiceManager _webServiceManager;

		public FilterController(IConfigurationManager configurationManager, IFilterManager filterManager, ILogManager logManager, IReportFactory reportFactory, IRoleManager roleManager, ISessionManager sessionManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager):base(logManager, roleManager, sessionManager, webMessageFactory)
		{
			_configurationManager = configurationManager;
			_filterManager = filterManager;
			_reportFactory = reportFactory;
			_webServiceManager = webServiceManager;
		}

		[HttpPost("remove")]
		public WebMessage PostRemoveFilters([FromBody] List<string> idList)
		{
			// This claim check runs before the try block, so anything it raises is not turned into
			// an error message by the catch below.
			RequiresAnyClaim("admin", "update-filter");
			var message = CreateSuccessMessage();
			try
			{
				var filtersInModules = new List<string>();

				// Each id is handled inside its own try. A missing id or a failed delete is only
				// logged as a warning, and the remaining ids are still processed.
				foreach (var id in idList)
				{
					try
					{
						var filter = _filterManager.GetById(CurrentUserId(), id);
						var modules = _configurationManager.GetAllByFilterId(CurrentUserId(), id);
						// A filter is deleted only when no configuration references it. Referenced
						// filters are kept, and their names are collected for the reply.
						if (modules.Count < 1)
							_filterManager.Delete(CurrentUserId(), filter.Id);
						else
						{
							filtersInModules.Add(filter.Name);
						}
					}
					catch (Exception e)
					{
						_log.Warn("Attempting to remove filter failed: " + e.Message);
					}


				}

				// When at least one filter was kept, the success message is replaced by an info
				// message. The response still reports no error, even though some ids were not
				// deleted.
				if (filtersInModules.Any())
				{
					message = CreateInfoMessage(Res.WmConfigurationModulesReferenced, "Filter");
					foreach (var filter in filtersInModules)
					{
						// Each name is HTML-encoded before it is appended, because the message
						// text itself carries markup such as the line break and bullet entities.
						message.Message += "<br/>&bull;&nbsp;" + HttpUtility.HtmlEncode(filter);
					}
				}

			}
			catch (Exception ex)
			{
				message = CreateErrorMessage(ex);
			}

			return message;
		}

		[HttpDelete("{id}")]
		public WebMessage DeleteFilter([FromRoute] string id)
		{
			RequiresAnyClaim("admin", "update-filter");
			var message = CreateSuccessMessage();
			try
			{
				// A route value such as "a,b" is treated as several ids. Unlike PostRemoveFilters,
				// there is no per-id catch here, so the first failing id ends the loop. Deletions
				// made before that id remain, and the outer catch returns an error message.
				if (id.Contains(","))
				{
					var filtersInModules = new List<string>();
					var ids = id.Split(',');
					foreach (var nxtId in ids)
					{
						var filter = _filterManager.GetById(CurrentUserId(), nxtId);
						var configs = _configurationManager.GetAllByFilterId(CurrentUserId(), nxtId);
						if (configs.Count < 1)
							_filterManager.Delete(CurrentUserId(), filter.Id);
						else
						{
							filtersInModules.Add(filter.Name);
						}
					}

					if (filtersInModules.Any())
					{
						message = CreateInfoMessage(Res.WmConfigurationModulesReferenced, "Filter");
						foreach (var filter in filtersInModules)
						{
							message.Message += "<br/>&bull;&nbsp;" + HttpUtility.HtmlEncode(filter);
						}
					}

				}
				else
				{
					var filter = _filterManager.GetById(CurrentUserId(), id);
					var configs = _configurationManager.GetAllByFilterId(CurrentUserId(), id);
					if (configs.Count < 1)
						_filterManager.Delete(CurrentUserId(), filter.Id);
					else
					{
						// For a single id, the info message carries no filter name, only the
						// generic text that the filter is referenced.
						message = CreateInfoMessage(Res.WmConfigurationModulesReferenced, "Filter");
					}

				}
				
			}
			catch (Exception ex)
			{
				message = CreateErrorMessage(ex);
			}

			return message;
		}

		[HttpGet("{id}")]
		public WebMessage GetFilter([FromRoute] string id)
		{
			var message = CreateSuccessMessage();
			try
			{
				var filter = _filterManager.GetById(CurrentUserId(), id);
				// Disabled rules are removed from the fetched object before it is placed in Tag,
				// so the client never receives them.
				RemoveDisabledFilterConditions(filter);
				message.Tag = filter;
			}
			catch (Exception ex)
			{
				message = CreateErrorMessage(ex);
			}

			return message;
		}

		private void RemoveDisabledFilterConditions(Filter filter)
		{
			// The loop walks backwards so that RemoveAt does not shift indexes that are still to
			// be visited. For example, with rules [A, B(disabled), C], i=2 keeps C, i=1 removes B
			// to give [A, C], and i=0 keeps A.
			for (int i = filter.FilterRules.Count() - 1; i >= 0; i--)
			{
				if (filter.FilterRules[i].ConditionType.IsDisabled())
					filter.FilterRules.RemoveAt(i);
			}
		}

		[HttpGet("{id}/disable")]
		public WebMessage GetFilterDisable([FromRoute] string id)
		{
			RequiresAnyClaim("admin", "update-filter");
			var message = CreateSuccessMessage();
			try
			{
				var filter = _filterManager.GetById(CurrentUserId(), id);
				// The rules are pruned before Update, so the saved filter contains only the
				// enabled rules.
				RemoveDisabledFilterConditions(filter);
				_log.Info("Disabling Filter '{0}'", filter.Name);
				// Only the Disabled flag changes here; the filter's rules are left as they are.
				filter.Disabled = true;
				_filterManager.Update(CurrentUserId(), filter);
			}
			catch (Exception ex)
			{
				message = CreateErrorMessage(ex);
			}
			return message;
		}

		[HttpGet("{id}/download")]
		public FileStreamResult? GetFilterDownload([FromRoute] string id, [FromQuery] string encoding)
		{
			try
			{
				var filter = _filterManager.GetById(CurrentUserId(), id);

				RemoveDisabledFilterConditions(filter);
				var exportObject = new ExportObject(filter);
				var filterObj = exportObject.ToJson();
				byte[] output;

				// Matching ignores case, so "unicode" or "Unicode" yields UTF-16 little-endian
				// bytes. Any other value, such as "utf8", yields UTF-8. A missing encoding makes
				// ToUpper throw, and the catch then returns null.
				switch (encoding.ToUpper())
				{
					case "UNICODE":
						output = System.Text.Encoding.Unicode.GetBytes(filterObj);
						break;
					default:
						output = System.Text.Encoding.UTF8.GetBytes(filterObj);
						break;
				}

				var stream = new MemoryStream(output);
				// The download name is built from the filter name and passed through CleanFilename
				// before it is used as the attachment name.
				var filename = FileUtility.CleanFilename("Filter-{0}.json".F(filter.Name));

				return File(stream, "application/octet-stream", filename);
			}
			catch (Exception ex)
			{
				// Errors are only logged. The caller receives the null returned below instead of a
				// WebMessage.
				_log.Error(ex, "Get filt down");
			}
			return null;

		}
		[HttpPost("download")]
		public FileStreamResult? PostDownloadFilters([FromForm] string exportIds, [FromQuery] string encoding)
		{
			try
			{
				Expression<Func<Filter, bool>> expression = null;
				string filename = null;


				// The literal "*" selects every filter. Anything else is read as a comma-separated
				// id list, and the HashSet collapses duplicates, so "a,b,a" becomes {a, b}.
				if (exportIds == "*")
				{
					filename = "AllFilters.json";
					expression = f => true;
				}
				else
				{
					filename = "SelectedFilters.json";
					var idsSet = new HashSet<string>(exportIds.Split(','));
					expression = f => idsSet.Contains(f.Id);
				}

				var filters = _filterManager.GetAll(CurrentUserId(),  expression);

				// The export object is seeded with the first result and the rest are appended in
				// result order. If nothing matches, filters[0] throws, and the catch turns that
				// into a null result.
				var exportObject = new ExportObject(filters[0]);
				exportObject.Filters.AddRange(filters.Skip(1));
				string filterObj = exportObject.ToJson();

				// Unlike the single-filter download, the filters exported here keep their disabled
				// rules, because RemoveDisabledFilterConditions is not called.
				var output = EncodeString(filterObj, encoding);

				var stream = new MemoryStream(output);
				

				return File(stream, "application/octet-stream", filename);
			}
			catch (Exception ex)
			{
				_log.Error(ex, "Post filt down");
			}
			return null;

		}

		/// <summary>
		/// This is the same selection and export logic as PostDownloadFilters, but the id list
		/// comes from the route instead of a form field.
		/// </summary>
		[HttpGet("download/{ids}")]
		public FileStreamResult? GetFilterDownloadMultiple([FromRoute] string ids, [FromQuery] string encoding)
		{
			try
			{
				Expression<Func<Filter, bool>> expression = null;
				string filename = null;


				if (ids == "*")
				{
					filename = "AllFilters.json";
					expression = f => true;
				}
				else
				{
					filename = "SelectedFilters.json";
					var idsSet = new HashSet<string>(ids.Split(','));
					expression = f => idsSet.Contains(f.Id);
				}

				var filters = _filterManager.GetAll(CurrentUserId(), expression);
				
				var exportObject = new ExportObject(filters[0]);
				exportObject.Filters.AddRange(filters.Skip(1));
				string filterObj = exportObject.ToJson();

				var output = EncodeString(filterObj, encoding);

				var stream = new MemoryStream(output);
				return File(stream, "application/octet-stream", filename);

			}
			catch (Exception ex)
			{
				_log.Error(ex, "Get filt down M");
			}
			return null;

		}

		/// <summary>
		/// The default parameter value applies only when encoding is omitted; both callers always
		/// pass the query value. As above, only a case-insensitive "UNICODE" gives UTF-16, and
		/// everything else gives UTF-8.
		/// </summary>
		private byte[] EncodeString(string str, string encoding = "UNICODE")
		{
			switch (encoding.ToUpper())
			{
				case "UNICODE":
					var unicode = System.Text.Encoding.Unicode.GetBytes(str);
					return unicode;
				default:
					var utf8 = System.Text.Encoding.UTF8.GetBytes(str);
					return utf8;
			}
		}

		[HttpGet("{id}/enable")]
		public WebMessage GetFilterEnable([FromRoute] string id)
		{
			RequiresAnyClaim("admin", "update-filter");
			var message = CreateSuccessMessage();
			try
			{
				var filter = _filterManager.GetById(CurrentUserId(), id);
				RemoveDisabledFilterConditions(filter);
				_log.Info("Enabling Filter '{0}'", filter.Name);
				filter.Disabled = false;
				_filterManager.Update(CurrentUserId(), filter);
			}
			catch (Exception ex)
			{
				message = CreateErrorMessage(ex);
			}
			return message;
		}

		[HttpGet("{id}/report/{format}")]
		public FileStreamResult? GetFilterReport([FromRoute] string id, [FromRoute] string format)
		{
			try
			{
				var filter = _filterManager.GetById(CurrentUserId(), id);
				RemoveDisabledFilterConditions(filter);

				Stream stream;
				string? extension;

				// The parse ignores case, so "pdf" and "PDF" both select Pdf. If parsing fails,
				// formatType keeps the enum's default value, and every format other than Pdf falls
				// through to the text report.
				Enum.TryParse(format, true, out ReportFormatType formatType);
				if (formatType == ReportFormatType.Pdf)
				{
					extension = ".pdf";
					// The report is built from the pruned filter, so disabled rules do not appear
					// in it.
					stream = _reportFactory.CreateReport<IPdfReport>(filter, null, null, null, _webServiceManager.Settings.GovMode, null).Run();
				}
				else
				{
					extension = ".txt";
					stream = _reportFactory.CreateReport<ITextReport>(filter, null, null, null, _webServiceManager.Settings.GovMode, null).Run();
				}

				// The extension chosen above is appended to the filter name, giving for example
				// Filter-<name>.pdf, before the name is cleaned.
				var filename = FileUtility.CleanFilename("Filter-{0}{1}".F(filter.Name, extension));
				return File(stream, "application/octet-stream", filename);
			}
			catch (Exception ex)
			{
				_log.Error(ex, "Get filt rpt");
			}
			return null;

		}

		[HttpGet("")]
		public WebMessage GetFilters([FromQuery] string? searchTerm, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string? sidx, [FromQuery] string? sord)
		{
			var message = CreateSuccessMessage();
			try
			{
				// Missing rows or page values become 0 through GetValueOrDefault. The same
				// nullable values are also passed on to WrapGridResults.
				var queryFilter = new QueryFilter
				{
					CurrentPage = page.GetValueOrDefault(),
					ItemsPerPage = rows.GetValueOrDefault(),
					SortBy = sidx,
					SortOrder = sord,
					SearchTerm = searchTerm
				};

				long totalCount;
				// An empty search term lists everything with GetAll; otherwise Search is used.
				// Both set totalCount, which the grid wrapper uses for paging.
				var filterResults = queryFilter.SearchTerm.IsEmpty()
					? _filterManager.GetAll(CurrentUserId(), queryFilter, out totalCount)
					: _filterManager.Search(CurrentUserId(), queryFilter, out totalCount);

				message.Tag = WrapGridResults(filterResults.Select(x => new FilterLiteProxy(x)).ToList(), rows, page, totalCount);
			}
			catch (Exception ex)
			{
				message = CreateErrorMessage(ex);
			}

			return message;
		}

		[HttpGet("usedin")]
		public WebMessage GetFiltersWithUsage([FromQuery] string? searchTerm, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string? sidx, [FromQuery] string? sord)
		{
			var message = CreateSuccessMessage();
			try
			{
				// UsedIn, DateCreated and DateLastModified are treated as calculated fields and
				// get a query filter from the helper. The usage branch further down then sorts and
				// pages the results in memory for those fields.
				var queryFilter = PaginationHelper.IsCalculatedField(sidx, "UsedIn", "DateCreated", "DateLastModified")
					? PaginationHelper.CreateQueryFilterForCalculatedField(page, rows, sidx, sord, searchTerm)
						: new QueryFilter
						{
							CurrentPage = page.GetValueOrDefault(),
							ItemsPerPage = rows.GetValueOrDefault(),
							SortBy = sidx,
							SortOrder = sord,
							SearchTerm = searchTerm
						};

				long totalCount;
				var filterResults = queryFilter.SearchTerm.IsEmpty()
					? _filterManager.GetAll(CurrentUserId(), queryFilter, out totalCount)
					: _filterManager.Search(CurrentUserId(), queryFilter, out totalCount);

				var dictionary = new Dictionary<string, long>();

				foreach (var filterResult in filterResults)
				{
					// A configuration counts as using this filter if any item in any of its module
					// lists carries the filter id, or if one of its three single-id fields
					// matches. The module items are compared exactly, while the three single-id
					// fields are compared case-insensitively.
					Expression<Func<Configuration, bool>> fun = c => c.AdministrativeTemplates.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.ApplicationLaunchers.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.ApplicationRestrictions.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.AppstreamApps.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.AppVApps.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.DriveMappings.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.EnvironmentVariables.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.FileAssociations.Any(t => t.FilterId == (filterResult.Id)) ||
																																		(!string.IsNullOrEmpty(c.FilterId) && c.FilterId.ToLower() == filterResult.Id.ToLower()) ||
																																		c.FlexAppDias.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.FlexAppOnes.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.FolderRedirections.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.IniFiles.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.InternetExplorers.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.InternetProxies.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.Inventories.Any(t => t.FilterId == (filterResult.Id)) ||
																																		(!string.IsNullOrEmpty(c.LogFilterId) && c.LogFilterId.ToLower() == filterResult.Id.ToLower()) ||
																																		c.MessageBoxes.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.MsixApps.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.OfficeFileLocations.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.OfficeOptions.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.Outlooks.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.Paths.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.PortabilitySettings.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.Printers.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.PrivilegeElevations.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.RdpClients.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.Registries.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.RegistryRedirections.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.Shortcuts.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.ThinApps.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.TimeSyncs.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.TriggerPoints.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.UserDefinedAliases.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.UserDefinedScripts.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.VirtualDisks.Any(t => t.FilterId == (filterResult.Id)) ||
																																		c.WindowsOptions.Any(t => t.FilterId == (filterResult.Id)) ||
                                                                                    c.PrinterInstalls.Any(t => t.FilterId == (filterResult.Id)) ||
                                  (!string.IsNullOrEmpty(c.FlexappCacheThrottleFilterId) && c.FlexappCacheThrottleFilterId.ToLower() == filterResult.Id.ToLower());

					long count;

					// Only the out count is kept. This runs one configuration query per filter on
					// the page.
					_configurationManager.GetAllIgnoreHidden(CurrentUserId(), null, fun, null, out count);

					// Dictionary.Add throws if the same filter id appears twice in the results.
					// That exception ends the request through the catch below.
					dictionary.Add(filterResult.Id, count);
				}

				var filterProxies = filterResults.Select(x => new FilterLiteProxy(x)).ToList();

				foreach (var filterProxy in filterProxies)
				{
					// If an id is not in the dictionary, FirstOrDefault yields a default pair, so
					// UsedIn falls back to 0.
					filterProxy.UsedIn = dictionary.FirstOrDefault(x => filterProxy.Id == x.Key).Value;
				}

				if (PaginationHelper.IsCalculatedField(sidx, "UsedIn", "DateCreated", "DateLastModified"))
				{
					List<FilterLiteProxy> filterUsage;

					if (sidx == "UsedIn")
					{
						// Only the exact string "desc" sorts descending. Any other value,
						// including "DESC" or null, sorts ascending.
						if (sord == "desc")
						{
							filterUsage = filterProxies.OrderByDescending(u => u.UsedIn).ToList();
						}
						else
						{
							filterUsage = filterProxies.OrderBy(u => u.UsedIn).ToList();
						}
					}
					else
					{
						// The date fields are sorted by ApplySorting, using a query filter that
						// carries only the sort column and direction.
						var queryFilterSorting = new QueryFilter { SortBy = sidx, SortOrder = sord };
						filterUsage = filterProxies.ApplySorting(queryFilterSorting).ToList();
					}
					// Pagination is applied after the in-memory sort, so the page reflects the
					// computed order.
					message.Tag = filterUsage.ApplyPaginationToSortedResults(rows, page, totalCount);
				}
				else
				{
					message.Tag = WrapGridResults(filterProxies, rows, page, totalCount);
				}

			}
			catch (Exception ex)
			{
				message = CreateErrorMessage(ex);
			}

			return message;
		}

		[HttpPost("")]
		public WebMessage PostFilter([FromBody] Filter filter)
		{
			RequiresAnyClaim("admin", "update-filter");
			var message = CreateSuccessMessage();
			try
			{
				// The value returned by Update replaces the posted filter, so the proxy in Tag
				// reflects what the manager returned.
				filter = _filterManager.Update(CurrentUserId(), filter);

				message.Tag = new FilterProxy(filter);
			}
			catch (EntityValidationException ev)
			{
				message = CreateInvalidFormMessage(ev.Message);
				message.Tag = ev.Exceptions;
			}
			catch (Exception ex)
			{
				message = CreateErrorMessage(ex);
			}
			return message;
		}

		[HttpPost("{id}/copy")]
		public WebMessage PostFilterCopy([FromRoute] string id)
		{
			RequiresAnyClaim("admin", "update-filter");
			var message = CreateSuccessMessage();
			try
			{
				// The manager performs the copy from the id, and the returned filter is sent back
				// as is.
				var filter = _filterManager.Clone(CurrentUserId(), id);

				message.Tag = filter;
			}
			catch (Exception ex)
			{
				message = CreateErrorMessage(ex);
			}
			return message;
		}

		[HttpPost("import")]
		public WebMessage PostFilterImport(IFormFile? file)
		{
			RequiresAnyClaim("admin", "update-filter");
			var message = CreateSuccessMessage();
			try
			{
				if (file != null)
				{
					using (TextReader fileReader = new StreamReader(file.OpenReadStream()))
					{
						var fileText = fileReader.ReadToEnd();
						// The file is first parsed as an export wrapper, and the rules of each
						// contained filter are pruned.
						var exportObject = fileText.ParseJson<ExportObject>(false);
						foreach (var filter in exportObject.Filters)
						{
							RemoveDisabledFilterConditions(filter);
						}

						var importedFilters = new List<Filter>();
						// Existing filters are loaded once and used to pick non-clashing names for
						// all the imported filters.
						var filters = _filterManager.GetAll(CurrentUserId());

						// A non-empty ProuVersion marks the text as an export wrapper. Without it,
						// the same text is parsed again as a single bare filter.
						if (exportObject.ProuVersion.IsNotEmpty())
						{
							foreach (var filter in exportObject.Filters)
							{
								importedFilters.Add(UpdateFilter(filter, filters));
							}
						}
						else
						{
							//Assume its a single filter
							var filter = fileText.ParseJson<Filter>(false);
							importedFilters.Add(UpdateFilter(filter, filters));
						}
						message.Tag = importedFilters;

					}
				}
				else
				{
					// A request without a file ends up in the catch below, which reports it as a
					// could-not-import message.
					throw new InvalidWebServiceCallException("Post call is incorrect.");
				}
			}
			catch (Exception ex)
			{
				// Every failure, including parse errors, is reported with the import error text
				// plus the exception message.
				message = CreateErrorMessage(Res.WmCouldNotImportFilter, ex.Message);
			}
			return message;
		}

		private Filter UpdateFilter(Filter filter, IEnumerable<Filter> filters)
		{
			// Clearing the id means the imported filter does not keep the id it carried in the
			// file when it is passed to Update.
			filter.Id = null;

			// GetImportName chooses the imported name by checking the incoming name against the
			// names of the existing filters.
			var name = filters.GetImportName(x => x.Name, filter.Name);

			filter.Name = name;

			var filterResult = _filterManager.Update(CurrentUserId(), filter);
			return filterResult;
		}

	}
}
