/*
 * Returns one page of groups for the current user over an HTTP GET, as a grid result. The query
 * values become a filter, which goes to a full listing or to a search depending on the search
 * term. Each group is wrapped in a GroupProxy and returned with the total count, and any exception
 * becomes an error message instead.
 */
#region using

using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Model;
using ProfileUnity.AspNet.Model.Server.Group;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;

#endregion

namespace ProfileUnity.AspNet.Controllers.Api.Server;

[Route("api/server/[controller]")]
[ApiController]
public class GroupController : ApiControllerBase
{
    #region Fields

    /// <summary>
    /// Supplies group data for the user the request belongs to; set once by the constructor.
    /// </summary>
    private readonly IGroupManager _groupManager;

    #endregion

    #region Constructor

    public GroupController(IGroupManager groupManager, ILogManager logManager, IRoleManager roleManager, ISessionManager sessionManager, IWebMessageFactory webMessageFactory) 
        : base(logManager, roleManager, sessionManager, webMessageFactory)
    {
        _groupManager = groupManager;
    }

    #endregion

    #region Methods      

    [HttpGet]
    public WebMessage GetGroups(
        [FromQuery] string searchTerm,
        [FromQuery] int? rows,
        [FromQuery] int? page,
        [FromQuery] string sidx,
        [FromQuery] string sord)
    {
        var webMessage = CreateSuccessMessage();
        try
        {
            long count;
            // A missing page or rows value becomes 0; the sort and search values pass through
            // unchanged.
            var queryFilter = new QueryFilter()
            {
                CurrentPage = page ?? 0,
                ItemsPerPage = rows ?? 0,
                SortBy = sidx,
                SortOrder = sord,
                SearchTerm = searchTerm
            };

            // When searchTerm.IsEmpty() holds, the full listing is used; otherwise Search is used.
            // Either call fills count.
            var result = searchTerm.IsEmpty()
                ? _groupManager.GetAll(CurrentUserId(), queryFilter, out count)
                : _groupManager.Search(CurrentUserId(), queryFilter, out count);

            // Gets the raw nullable rows and page rather than the defaulted filter values, plus
            // the total count.
            webMessage.Tag = WrapGridResults(result.Select(x => new GroupProxy(x)).ToList(), rows, page, count);
        }
        catch (Exception ex)
        {
            // Any exception replaces the success message, so the caller receives a WebMessage
            // either way.
            webMessage = CreateErrorMessage(ex);
        }
        return webMessage;
    }

    #endregion
}
