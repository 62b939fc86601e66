/*
 * Serves a paged, sortable list of groups for the current user on a single GET route. The handler
 * copies the request's page, row count, sort and search values into a QueryFilter. It asks the
 * group manager for every group or for a search, depending on whether a search term was given.
 * Each result is wrapped in a GroupProxy, and the list is returned inside a WebMessage built for a
 * grid. Any exception turns the response into an error message instead of propagating.
 */
using System;
using System.Linq;

using Nancy;
using Nancy.Security;

using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Web.Server.Proxies;

namespace ProfileUnity.Web.Modules.Main.Api.Server
{
    public class GroupModule : AuthenticatedApiModule
    {
        private readonly IGroupManager _groupManager;

        public GroupModule(ILogManager logManager, IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager, ISessionManager sessionManager,
            ProfileUnity.Public.Interfaces.Database.IProuDatabaseManager prouDatabaseManager,
            IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, IGroupManager groupManager, ProfileUnity.Public.Interfaces.License.ILicenseManager licenseManager)
            : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "server/group")
        {
            _groupManager = groupManager;

            // The route is registered with an empty path, so it answers at the module's own root.
            Get[""] = o => RerouteOrRun(GetGroups);
        }

        private object GetGroups()
        {
            WebMessage webMessage = CreateSuccessMessage();

            try
            {
                long totalCount;
                // The filter carries the paging and sorting that both manager calls apply, while
                // totalCount comes back separately so the grid wrapper gets the full match count
                // alongside the single page.
                QueryFilter qf = new QueryFilter { CurrentPage = Page, ItemsPerPage = Rows, SortBy = SortBy, SortOrder = SortOrder, SearchTerm = SearchTerm };

                // An empty search term lists all groups, and any other term goes through Search
                // with the same paging and sorting.
                var groups = qf.SearchTerm.IsEmpty()
                    ? _groupManager.GetAll(CurrentUserId, qf, out totalCount)
                    : _groupManager.Search(CurrentUserId, qf, out totalCount);

                // ToList materializes the proxies inside the try, so an error raised while reading
                // the groups is still caught below.
                webMessage.Tag = this.WrapGridResults(groups.Select(x => new GroupProxy(x)).ToList(), Page, Rows, totalCount);
            }
            catch (Exception ex)
            {
                // The success message is replaced outright, and nothing is logged here.
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }
    }
}
