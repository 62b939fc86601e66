/*
 * Builds a dashboard summary for the current user from the items returned by the configuration,
 * filter, portability and FlexApp package managers. For each type it reports the total and how
 * many are Disabled, in a SummaryProxy placed in the WebMessage Tag. Any exception from a manager
 * call replaces the success message with an error message built from that exception.
 */
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Model.Summary;
using System.Linq;

namespace ProfileUnity.AspNet.Controllers.Api
{
	[ApiController]
	[Route("api/[controller]")]
	public class SummaryController : ApiControllerBase
	{
		private readonly IConfigurationManager _configurationManager;
		private readonly IFilterManager _filterManager;
		private readonly IFlexAppPackageManager _flexAppPackageManager;
		private readonly IPortabilityManager _portabilityManager;

		/// <summary>
		/// Constructor
		/// </summary>
		public SummaryController(
			IConfigurationManager configurationManager, 
			IFilterManager filterManager,
			IFlexAppPackageManager flexAppPackageManager,
			ILogManager logManager, 
			IPortabilityManager portabilityManager,
			IRoleManager roleManager, 
			ISessionManager sessionManager,
			IWebMessageFactory webMessageFactory)
			: base(logManager, roleManager, sessionManager, webMessageFactory)
		{
			_configurationManager = configurationManager;
			_filterManager = filterManager;
			_flexAppPackageManager = flexAppPackageManager;
			_portabilityManager = portabilityManager;
		}

		// GET: api/Summary
		[HttpGet]
		public WebMessage GetSummary()
		{
			WebMessage webMessage = CreateSuccessMessage();
			try
			{
				long configurationCount;
				// The three nulls are passed as they are to the configuration manager's GetAll.
				// ConfigurationTotal below comes from the Count of the returned list.
				var configurations = _configurationManager.GetAll(CurrentUserId(), null, null, null, out configurationCount);
				var filters = _filterManager.GetAll(CurrentUserId());
				var portabilities = _portabilityManager.GetAll(CurrentUserId());
				var fapPackages = _flexAppPackageManager.GetAll(CurrentUserId());
				// Each total is the list's Count, and each disabled figure counts the items whose
				// Disabled flag is true. For example, 5 filters with 2 disabled give FilterTotal 5
				// and FiltersDisabled 2, so the enabled count is the total minus the disabled
				// count.
				SummaryProxy result = new SummaryProxy
				{
					ConfigurationTotal = configurations.Count,
					ConfigurationsDisabled = configurations.Count(x => x.Disabled),
					FilterTotal = filters.Count,
					FiltersDisabled = filters.Count(x => x.Disabled),
					PortabilityTotal = portabilities.Count,
					PortabilitiesDisabled = portabilities.Count(x => x.Disabled),
					FlexAppPackageTotal = fapPackages.Count,
					FlexAppPackagesDisabled = fapPackages.Count(x => x.Disabled)
				};
				webMessage.Tag = result;
			}
			catch (System.Exception e)
			{
				webMessage = CreateErrorMessage(e);
			}
			return webMessage;
		}
	}
}
