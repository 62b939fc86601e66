/*
 * Serves the enum definitions held by the resource manager over HTTP, wrapped in the base
 * controller's WebMessage envelope. One endpoint returns a single enum found by its lowercased
 * route name, and the other returns all enums keyed by their stored names. Both start from a
 * success message and replace it with an error message when the lookup fails or anything throws,
 * so callers get a WebMessage instead of an unhandled exception.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums.Web;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Resouce;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.AspNet.Controllers.Api;

[Route("api/[controller]")]
[ApiController]
public class EnumController : ApiControllerBase
{
    private readonly IResourceManager _resourceManager;

    public EnumController(ILogManager logManager,
        IResourceManager resourceManager,
        IRoleManager roleManager,
        ISessionManager sessionManager,
        IWebMessageFactory webMessageFactory)
        : base(logManager, roleManager, sessionManager, webMessageFactory)
    {
        _resourceManager = resourceManager;
    }

    // GET: api/enum/{enumName}
    [HttpGet("{enumName}")]
    public WebMessage GetEnum([FromRoute] string enumName)
    {
        var webMessage = CreateSuccessMessage();

        try
        {
            // The name is lowercased before lookup, so a request for "Status" looks up "status",
            // while the error text keeps the name as sent.
            var lowerName = enumName.ToLower();
            if (_resourceManager.Enums.ContainsKey(lowerName))
            {
                var enumList = EnumWrapper.Wrap(_resourceManager.Enums[lowerName]);
                webMessage.Tag = enumList;
            }
            else
            {
                webMessage = CreateErrorMessage("Enum type not found by '{0}'.", new object[] { enumName });
            }
        }
        catch (Exception ex)
        {
            webMessage = CreateErrorMessage(ex);
        }

        return webMessage;
    }

    // GET: api/enum
    [HttpGet("")]
    public WebMessage GetEnums()
    {
        var webMessage = CreateSuccessMessage();

        try
        {
            // Each stored key maps to its wrapped list, so Tag holds every enum in one dictionary.
            var enumLists = _resourceManager.Enums.ToDictionary(
                e => e.Key,
                e => EnumWrapper.Wrap(_resourceManager.Enums[e.Key]));

            webMessage.Tag = enumLists;
        }
        catch (Exception ex)
        {
            webMessage = CreateErrorMessage(ex);
        }

        return webMessage;
    }
}
