/*
 * Builds a per-user summary of configurations, filters, portability rulesets and FlexApp packages,
 * giving for each kind the total count and how many are disabled. The constructor stores four
 * managers and registers GetSummary as the GET handler for the module's empty sub-path, wrapped in
 * the base module's RerouteOrRun. GetSummary queries each manager for CurrentUserId, counts the
 * returned lists into a SummaryProxy and returns it inside a success message, or an error message
 * if anything throws.
 */
using Nancy;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Web.Prou.Proxies;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.Web.Modules.Main.Api
{
    public class SummaryModule : AuthenticatedApiModule
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly IFilterManager _filterManager;
        private readonly IPortabilityManager _portabilityManager;
        private readonly IFlexAppPackageManager _flexAppPackageManager;

        public SummaryModule(
            ILogManager logManager,
            IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager,
            ISessionManager sessionManager,
            IProuDatabaseManager prouDatabaseManager,
            IProuMongoDbHelpers prouMongoDbHelpers,
            IRoleManager roleManager,
            IConfigurationManager configurationManager,
            IFilterManager filterManager,
            IPortabilityManager portabilityManager,
			IFlexAppPackageManager flexAppPackageManager,
			ILicenseManager licenseManager)
            : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "summary")
        {
            _configurationManager = configurationManager;
            _filterManager = filterManager;
            _portabilityManager = portabilityManager;
			_flexAppPackageManager = flexAppPackageManager;

			// The empty key maps the handler to the module's own path rather than a sub-route.
			Get[""] = o => RerouteOrRun(GetSummary);
        }

		private object GetSummary()
        {
            // The success message is created before the queries and is replaced only in the catch
            // block.
            var returnMsg = CreateSuccessMessage();
            try
            {
                long total;
                IList<Configuration> configurations = _configurationManager.GetAll(CurrentUserId, null, null, null, out total);
                IList<Filter> filters = _filterManager.GetAll(CurrentUserId);
                IList<PortabilityRuleset> portabilities = _portabilityManager.GetAll(CurrentUserId);
				IList<FlexAppPackage> flexAppPackages = _flexAppPackageManager.GetAll(CurrentUserId);
                // Counts come from the returned lists, and each Disabled count is a subset of its
                // Total; for example, five filters with two disabled give FilterTotal 5 and
                // FiltersDisabled 2.
                var result = new SummaryProxy
                {
                    ConfigurationTotal= configurations.Count,
                    ConfigurationsDisabled = configurations.Count(x =>x.Disabled),
                    FilterTotal = filters.Count,
                    FiltersDisabled = filters.Count(x => x.Disabled),
                    PortabilityTotal = portabilities.Count,
                    PortabilitiesDisabled = portabilities.Count(x => x.Disabled),
					FlexAppPackageTotal = flexAppPackages.Count,
					FlexAppPackagesDisabled = flexAppPackages.Count(x => x.Disabled)
				};

                // The counts travel to the caller in the message's Tag.
                returnMsg.Tag = result;
            }
            catch (Exception ex)
            {
                // A failure in any one of the four queries replaces the whole reply, so no partial
                // counts are ever returned.
                returnMsg = CreateErrorMessage(ex);
            }

            return returnMsg;
        }
    }
}
