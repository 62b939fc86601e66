using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Db;
using ProfileUnity.AspNet.Model;
using ProfileUnity.AspNet.Model.Collector;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Collectors;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace ProfileUnity.AspNet.Controllers.Api
{
    /// <summary>
    /// Collector inventory endpoints. Each list route returns one grid page, and each report route
    /// returns every matching row as a CSV download with no paging.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class CollectorController : ApiControllerBase
    {
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly IReportFactory _reportFactory;
        private readonly IStatDatabaseManager _statDatabaseManager;

        public CollectorController(ILogManager logManager, IProuDatabaseManager prouDatabaseManager, IReportFactory reportFactory, IRoleManager roleManager, ISessionManager sessionManager, IStatDatabaseManager statDatabaseManager, IWebMessageFactory webMessageFactory) : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _prouDatabaseManager = prouDatabaseManager;
            _reportFactory = reportFactory;
            _statDatabaseManager = statDatabaseManager;
        }

        [HttpDelete("flexapp/{hash}")]
        public WebMessage DeleteFlexApp([FromRoute] string hash)
        {
            var message = CreateSuccessMessage();

            try
            {
                // Only systems that carry this hash are loaded; each one is rewritten without it
                // and saved separately, with no rollback if a later save throws.
                var packagesWithFlexApp = _statDatabaseManager.GetAll(Builders<SystemCollector>.Filter.Where(p => p.FlexApps.Any(fa => fa.Hash.Equals(hash))));
                foreach (var package in packagesWithFlexApp)
                {
                    package.FlexApps =
                        package.FlexApps.Where(fa => !fa.Hash.Equals(hash)).ToList();

                    _statDatabaseManager.Save(package, CurrentUserId());
                }
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        [HttpDelete("system/{id}")]
        public WebMessage DeleteSystem([FromRoute] string id)
        {
            var message = CreateSuccessMessage();

            try
            {
                var system = _statDatabaseManager.GetById<SystemCollector>(id);

                // A missing id returns an alert rather than an error, so deleting a system that
                // is already gone is not reported as a failure.
                if (system == null) message = CreateAlertMessage(Res.WmSystemCollectorNotFoundById, id);
                else
                {
                    _statDatabaseManager.Delete<SystemCollector>(system.Id);

                    _logger.Info("Deleting SystemCollector '{0}'.", system.Id);
                }
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        [HttpDelete("thinapp/{hash}")]
        public WebMessage DeleteThinApp([FromRoute] string hash)
        {
            var message = CreateSuccessMessage();

            try
            {
                // Same pattern as DeleteFlexApp, on the ThinApps list.
                var packagesWithThinApp = _statDatabaseManager.GetAll(Builders<SystemCollector>.Filter.Where(p => p.ThinApps.Any(ta => ta.Hash.Equals(hash))));
                packagesWithThinApp.ForEach(p =>
                {
                    p.ThinApps =
                        p.ThinApps.Where(ta => ta.Hash != hash).ToList();

                    _statDatabaseManager.Save(p, CurrentUserId());
                });
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        [HttpGet("flexappdia")]
        public WebMessage GetFlexAppDia([FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var message = CreateSuccessMessage();
            try
            {
                long totalRecords;
                // Unlike the other overviews, this reads from the configuration database rather
                // than the stat database.
                var installs =
                    _prouDatabaseManager.AggregateQuery<Configuration, FlexAppDiaInventoryProxy>(out totalRecords,
                        new QueryFilter { CurrentPage = page.GetValueOrDefault(), ItemsPerPage = rows.GetValueOrDefault(), SortBy = sidx, SortOrder = sord },
                        Queries.Inventory.DiaOverview);

                // Names are resolved after paging, one lookup per row on this page. A package that
                // no longer exists shows as "Unknown".
                installs.ForEach(install =>
                {
                    var fap = _prouDatabaseManager.GetById<FlexAppPackage>(install.FlexAppPackageId);
                    install.Name = fap != null ? fap.Name : "Unknown";
                });

                message.Tag = WrapGridResults(installs, rows, page, totalRecords);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        [HttpGet("flexapp/report")]
        public FileStreamResult GetFlexAppReport()
        {
            try
            {
                // The same UiaOverview pipeline as GetFlexAppUia, without paging.
                var installs = _statDatabaseManager.AggregateQuery<SystemCollector, FlexAppUiaInventoryProxy>(Queries.Inventory.UiaOverview);

                var stream = _reportFactory.CreateReport<ICsvReport, FlexAppUiaInventoryProxy>(
                    new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Installs", "Installs"), new KeyValuePair<string, string>("ApplicationName", "ApplicationName"), new KeyValuePair<string, string>("InstallerName", "InstallerName") },
                    installs).Run();

                var filename = "{0}-{1}{2}".F("FlexAppUiaOverview", DateTimeExtensions.ToFilename(DateTime.Now), ".csv");
                return File(stream, "application/octet-stream", filename);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Get flex rpt");
            }
            return null;
        }

        [HttpGet("flexappuia")]
        public WebMessage GetFlexAppUia([FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var message = CreateSuccessMessage();
            try
            {
                long totalRecords;
                var flexApps = _statDatabaseManager.AggregateQuery<SystemCollector, FlexAppUiaInventoryProxy>(out totalRecords,
                    new QueryFilter { CurrentPage = page.GetValueOrDefault(), ItemsPerPage = rows.GetValueOrDefault(), SortBy = sidx, SortOrder = sord },
                    Queries.Inventory.UiaOverview);

                message.Tag = WrapGridResults(flexApps, rows, page, totalRecords);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        [HttpGet("redirection")]
        public WebMessage GetRedirection([FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var message = CreateSuccessMessage();
            try
            {
                long totalRecords;
                var redirections =
                   _statDatabaseManager.AggregateQuery<SystemCollector, RedirectionInventoryProxy>(out totalRecords,
                       new QueryFilter { CurrentPage = page.GetValueOrDefault(), ItemsPerPage = rows.GetValueOrDefault(), SortBy = sidx, SortOrder = sord },
                       Queries.Inventory.RedirectionOverview);

                // Grid rows carry the timestamp as text; the CSV report uses the plain rows.
                var redirectionInventoryProxies2 = redirections.Select(rip => new RedirectionInventoryProxy2(rip)).ToList();

                message.Tag = WrapGridResults(redirectionInventoryProxies2, rows, page, totalRecords);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        [HttpGet("redirection/report")]
        public FileStreamResult GetRedirectionReport()
        {
            try
            {
                var redirections =
                    _statDatabaseManager.AggregateQuery<SystemCollector, RedirectionInventoryProxy>(
                        Queries.Inventory.RedirectionOverview);

                var stream = _reportFactory.CreateReport<ICsvReport, RedirectionInventoryProxy>(
                    new List<KeyValuePair<string, string>>
                        {
                            new KeyValuePair<string, string>("Timestamp", "Timestamp"),
                            new KeyValuePair<string, string>("ComputerName", "Computer Name"),
                            new KeyValuePair<string, string>("Domain", "Domain"),
                            new KeyValuePair<string, string>("Username", "Username"),
                            new KeyValuePair<string, string>("ShellFolder", "Shell Folder"),
                            new KeyValuePair<string, string>("CurrentLocation", "Current Location"),
                            new KeyValuePair<string, string>("TargetLocation", "Target Location"),
                            new KeyValuePair<string, string>("State", "State")
                        },
                    redirections).Run();

                var filename = "{0}-{1}{2}".F("RedirectionOverview", DateTimeExtensions.ToFilename(DateTime.Now), ".csv");
                return File(stream, "application/octet-stream", filename);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Get redir rpt");
            }
            return null;
        }

        [HttpGet("system")]
        public WebMessage GetSystem([FromQuery] string flexAppHash, [FromQuery] string thinAppHash, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var message = CreateSuccessMessage();

            try
            {
                // A null hash is compared as an empty string; a system is kept when either of its
                // lists holds a matching hash.
                Expression<Func<SystemCollector, bool>> flexThinAppFilter = (x =>
                    x.ThinApps.Any(ta => ta.Hash == (thinAppHash ?? "")) ||
                    x.FlexApps.Any(ta => ta.Hash == (flexAppHash ?? "")));

                long totalRecords;
                var systems = _statDatabaseManager.GetAll<SystemCollector>(out totalRecords,
                    new QueryFilter { CurrentPage = page.GetValueOrDefault(), ItemsPerPage = rows.GetValueOrDefault(), SortBy = sidx, SortOrder = sord },
                    flexAppHash.IsEmpty() && thinAppHash.IsEmpty() ? null : flexThinAppFilter,
                    null, true);

                var systemsProxies = systems.Select(sys => new SystemCollectorProxy(sys)).ToList();

                message.Tag = WrapGridResults(systemsProxies, rows, page, totalRecords);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        [HttpGet("system/{id}")]
        public WebMessage GetSystemById([FromRoute] string id)
        {
            var message = CreateSuccessMessage();

            try
            {
                var system = _statDatabaseManager.GetById<SystemCollector>(id);

                // Unlike DeleteSystem, a missing id is an error.
                if (system == null) return CreateErrorMessage(Res.WmSystemCollectorNotFoundById, id);
                message.Tag = new SystemCollectorProxy(system);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        [HttpGet("system/report")]
        public FileStreamResult GetSystemReport()
        {
            try
            {
                // No query filter: every system goes into the report.
                var systems = _statDatabaseManager.GetAll<SystemCollector>((IQueryFilter)null);

                var stream = _reportFactory.CreateReport<ICsvReport, SystemCollector>(
                    new List<KeyValuePair<string, string>>
                    {
                            new KeyValuePair<string, string>("Timestamp", "Timestamp"),
                            new KeyValuePair<string, string>("ComputerName", "Computer Name"),
                            new KeyValuePair<string, string>("Domain", "Domain"),
                            new KeyValuePair<string, string>("Username", "Username")
                    },
                        systems).Run();

                var filename = "{0}-{1}{2}".F("SystemOverview", DateTimeExtensions.ToFilename(DateTime.Now), ".csv");
                return File(stream, "application/octet-stream", filename);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Get sys rpt");
            }
            return null;
        }

        [HttpGet("thinapp")]
        public WebMessage GetThinApp([FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var message = CreateSuccessMessage();

            try
            {
                long totalRecords;
                var thinApps =
                    _statDatabaseManager.AggregateQuery<SystemCollector, ThinAppInventoryProxy>(out totalRecords,
                        new QueryFilter { CurrentPage = page.GetValueOrDefault(), ItemsPerPage = rows.GetValueOrDefault(), SortBy = sidx, SortOrder = sord },
                         Queries.Inventory.ThinAppOverview);
                message.Tag = WrapGridResults(thinApps, rows, page, totalRecords);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        [HttpGet("thinapp/report")]
        public FileStreamResult GetThinAppReport()
        {
            try
            {
                // All ThinApp overview rows are included because no paging filter is passed.
                var thinApps = _statDatabaseManager.AggregateQuery<SystemCollector, ThinAppInventoryProxy>(Queries.Inventory.ThinAppOverview);

                var stream = _reportFactory.CreateReport<ICsvReport, ThinAppInventoryProxy>(
                    new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Devices", "Devices"), new KeyValuePair<string, string>("Users", "Users"), new KeyValuePair<string, string>("ThinApp", "ThinApp") },
                    thinApps).Run();

                var filename = "{0}-{1}{2}".F("ThinAppOverview", DateTimeExtensions.ToFilename(DateTime.Now), ".csv");
                return File(stream, "application/octet-stream", filename);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Get thin rpt");
            }
            return null;
        }
    }
}
