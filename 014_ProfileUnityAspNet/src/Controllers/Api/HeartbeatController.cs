/*
 * Answers a pulse request with the heartbeat monitor's local summary wrapped in a success message,
 * or returns an error message if gathering the summary throws.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using System;

namespace ProfileUnity.AspNet.Controllers.Api
{
    /// <summary>
    /// AllowAnonymous lets callers reach the pulse route without authenticating, so the route can
    /// be polled freely.
    /// </summary>
    [AllowAnonymous, ApiController, Route("api/[controller]")]
    public class HeartbeatController : ApiControllerBase
    {
		public HeartbeatController(IHeartBeatMonitor heartBeatMonitor, ILogManager logManager,
			IRoleManager roleManager, ISessionManager sessionManager,
			IWebMessageFactory webMessageFactory) : base(logManager, roleManager, sessionManager, webMessageFactory)
		{
            _heartBeatMonitor = heartBeatMonitor;
		}

        #region Properties

        private readonly IHeartBeatMonitor _heartBeatMonitor;

        #endregion

        [HttpGet("pulse")]
        public WebMessage GetPulse()
        {
			var wm = CreateSuccessMessage();
			try
			{
				wm.Tag = _heartBeatMonitor.GetLocalSummary();
			}
			catch (Exception e)
			{
				wm = CreateErrorMessage(e);
			}
			return wm;
		}
    }
}
