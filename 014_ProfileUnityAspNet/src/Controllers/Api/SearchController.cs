/*
 * Serves a global search for the current user across several entity managers and returns the
 * combined hits, each wrapped as a SearchResultProxy, in the Tag of a WebMessage. Configurations,
 * filters, portability items and FlexApp packages are searched on every call, and users only when
 * the caller is an admin. The FlexApp package hits are also kept to remove duplicate FlexDisk
 * hits. The FlexDisk lookup runs only when FlexDisk management is not hidden in the host settings,
 * and a failure there is logged without losing the other results.
 */
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Model;
using ProfileUnity.AspNet.Model.Search;
using ProfileUnity.Public.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.AspNet.Controllers.Api
{
	[ApiController]
	[Route("api/[controller]")]
	public class SearchController : ApiControllerBase
	{
		private readonly IConfigurationManager _configurationManager;
		private readonly IFilterManager _filterManager;
		private readonly IFlexAppPackageManager _flexAppPackageManager;
		private readonly IFlexDiskManager _flexDiskManager;
		private readonly IPortabilityManager _portabilityManager;
		private readonly IUserManager _userManager;
		private readonly IWebServiceManager _webServiceManager;
		private readonly IHostProuSettings _hostProuSettings;

		/// <summary>
		/// Constructor
		/// </summary>
		public SearchController(
			IConfigurationManager configurationManager,
			IFilterManager filterManager,
			IFlexAppPackageManager flexAppPackageManager,
			IFlexDiskManager flexDiskManager,
			ILogManager logManager,
			IPortabilityManager portabilityManager,
			IRoleManager roleManager,
			ISessionManager sessionManager,
			IUserManager userManager,
			IHostProuSettings hostProuSettings,
			IWebMessageFactory webMessageFactory,
			IWebServiceManager webServiceManager)
			: base(logManager, roleManager, sessionManager, webMessageFactory)
		{
			_configurationManager = configurationManager;
			_filterManager = filterManager;
			_flexAppPackageManager = flexAppPackageManager;
			_flexDiskManager = flexDiskManager;
			_portabilityManager = portabilityManager;
			_userManager = userManager;
			_hostProuSettings = hostProuSettings;
			_webServiceManager = webServiceManager;
		}

		// GET: api/Search
		[HttpGet]
		public WebMessage GetResults([FromQuery]string q, [FromQuery]string sidx, [FromQuery]string sord)
		{
			// The reply starts as a success, but the outer catch replaces the whole message. So
			// once an exception reaches it, no partial results are returned.
			WebMessage webMessage = CreateSuccessMessage();
			try
			{
				List<SearchResultProxy> searchResults = new List<SearchResultProxy>();
				searchResults.AddRange(_configurationManager.Search(CurrentUserId(), new QueryFilter { SearchTerm = q }).Select(x => new SearchResultProxy(x)));
				searchResults.AddRange(_filterManager.Search(CurrentUserId(), new QueryFilter { SearchTerm = q }).Select(x => new SearchResultProxy(x)));
				searchResults.AddRange(_portabilityManager.Search(CurrentUserId(), new QueryFilter { SearchTerm = q }).Select(x => new SearchResultProxy(x)));
				if (IsAdmin())
				{
					searchResults.AddRange(_userManager.Search(CurrentUserId(), new QueryFilter { SearchTerm = q }).Select(x => new SearchResultProxy(x)));
				}
				// These packages are kept as a list, not only appended, because the FlexDisk
				// filter below checks each disk against their FlexDiskId values.
				IList<FlexAppPackage> fapSearchResults = _flexAppPackageManager.Search(CurrentUserId(), new QueryFilter { SearchTerm = q });
				searchResults.AddRange(fapSearchResults.Select(x => new SearchResultProxy(x)));
				if (_hostProuSettings.Miscellaneous.HideFlexDiskManagement == false)
				{
					// fields and terms are parallel lists: each non-empty token of q is paired
					// once with DiskPath and once with Assignees. For example, q "foo bar" gives
					// fields [DiskPath, Assignees, DiskPath, Assignees] and terms [foo, foo, bar,
					// bar]. Splitting on single spaces leaves empty tokens between runs of spaces,
					// and the IsEmpty check filters these out.
					List<string> fields = new List<string>();
					List<string> terms = new List<string>();
					string[] split = q.Trim().Split(' ');
					foreach (var t in split)
					{
						if (t.IsEmpty() == false)
						{
							fields.Add("DiskPath");
							terms.Add(t);
							fields.Add("Assignees");
							terms.Add(t);
						}
					}
					try
					{
						int ic;
						// sidx and sord affect only this disk query; the other managers get just
						// the search term. A disk is dropped when any FlexApp package found above
						// has its Id as FlexDiskId, so the same item is not listed twice. The
						// Where and Select are lazy and are enumerated by AddRange, which is still
						// inside this try.
						var diskResults = _flexDiskManager.Web().Get.DiskSearch(new ResultsFilter { SortField = sidx, SortOrder = sord }, fields, terms, null, out ic).Where(x => fapSearchResults.All(y => y.FlexDiskId != x.Id));
						var sr = diskResults.Select(x => new SearchResultProxy(x));
						searchResults.AddRange(sr);
					}
					catch (System.Exception e)
					{
						// Only the exception message is logged, and the results gathered so far
						// are still returned.
						Logger.Warn("Failed to receive search results from FlexDisk: " + e.Message);
					}
				}
				webMessage.Tag = searchResults;
			}
			catch (System.Exception e)
			{
				webMessage = CreateErrorMessage(e);
			}
			return webMessage;
		}
	}
}
