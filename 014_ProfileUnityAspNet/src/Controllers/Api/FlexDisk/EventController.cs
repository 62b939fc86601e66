/*
 * Serves a GET endpoint that returns FlexDisk events newer than a start time as one page of grid
 * results, optionally filtered by free-text search terms. Search terms are turned into paired
 * field-name and term lists and sent to the manager's event search; without terms, a plain event
 * query is made and the manager reports the total. Paging is then applied in memory to whatever
 * was fetched. Any exception turns the reply into an error message.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Entity.Managers;

using ProfileUnity.Public.Interfaces.Logger;

using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.AspNet.Model;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;

namespace ProfileUnity.AspNet.Controllers.Api.FlexDisk
{
    [Route("api/[controller]")]
    [ApiController]
    public class EventController : ApiControllerBase
    {
        private readonly IFlexDiskManager _flexDiskManager;
        public EventController(IFlexDiskManager flexDiskManager, ILogManager logManager, IRoleManager roleManager, ISessionManager sessionManager, IWebMessageFactory webMessageFactory) : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _flexDiskManager = flexDiskManager;
        }

        [HttpGet]
        public WebMessage GetEvents([FromQuery]string startTime, [FromQuery]string searchTerm, [FromQuery]int? rows, [FromQuery]int? page, [FromQuery]string sidx, [FromQuery]string sord)
        {
            // Missing values become 0, which later means "all rows" and "first page".
            rows ??= 0;
            page ??= 0;
            var message = CreateSuccessMessage();

            try
            {
                // startTime is read as milliseconds after EnvironmentUtility.EpochDateTime; a null
                // or unparsable value leaves startTimeLong at 0.
                long.TryParse(startTime ?? "0", out var startTimeLong);
                var total = 0;
                // These two lists are index-aligned: searchCriteria[i] names the field that
                // criteria[i] is matched against.
                var searchCriteria = new List<string>();
                var criteria = new List<string>();
                IList<IEvent> results;
                if (searchTerm != null && searchTerm.IsNotEmpty())
                {
                    // Splitting on single spaces yields empty strings for repeated spaces, which
                    // the check below skips. Each remaining word adds eight pairs, so "disk fail"
                    // gives sixteen.
                    var terms = searchTerm.Trim().Split(' ');
                    foreach (var term in terms)
                    {
                        if (!term.IsEmpty())
                        {
                            searchCriteria.Add(nameof(IEvent.Name));
                            criteria.Add(term);
                            searchCriteria.Add(nameof(IEvent.Machine));
                            criteria.Add(term);
                            searchCriteria.Add(nameof(IEvent.User));
                            criteria.Add(term);
                            searchCriteria.Add(nameof(IEvent.Result));
                            criteria.Add(term);
                            searchCriteria.Add(nameof(IEvent.VcServerName));
                            criteria.Add(term);
                            searchCriteria.Add(nameof(IEvent.Node));
                            criteria.Add(term);
                            searchCriteria.Add(nameof(IEvent.Time));
                            criteria.Add(term);
                            searchCriteria.Add(nameof(IEvent.ProcessTime));
                            criteria.Add(term);
                        }
                    }
                }
                if (searchCriteria.Count > 0)
                {
                    // Multiplying by 10000 converts milliseconds to ticks. Here total is only the
                    // number of events returned, not a separate server count.
                    results = _flexDiskManager.Web().Get.EventSearch(new ResultsFilter(1, 1000, sidx ?? nameof(IEvent.Time), sord ?? "desc"), EnvironmentUtility.EpochDateTime.AddTicks(startTimeLong * 10000), searchCriteria, criteria);
                    total = results.Count;
                }
                else
                {
                    //search empty
                    results = _flexDiskManager.Web().Get.Events(new ResultsFilter(1, Math.Max(1000, Math.Max(page.GetValueOrDefault(), 1) * rows.GetValueOrDefault()), sidx ?? nameof(IEvent.Time), sord ?? "desc"), EnvironmentUtility.EpochDateTime.AddTicks(startTimeLong * 10000), out total);
                }

                // A row count of 0 makes one page that holds every fetched event.
                if (rows == 0)
                    rows = total;
                if (page == 0)
                    page = 1;
                // Skips earlier pages and takes one page, e.g. page 3 with 20 rows skips 40 events
                // and returns the next 20.
                message.Tag =
                    WrapGridResults(
                        results.Skip(((page.GetValueOrDefault(1) - 1)*rows).GetValueOrDefault())
                            .Take(rows.GetValueOrDefault())
                            .ToList(), rows, page, total);
            }
            catch (Exception ex)
            {
                // Replaces the success message so the caller receives the error instead of partial
                // results.
                message = CreateErrorMessage(ex);
            }

            return message;
        }
    }
}
