/*
 * Exposes a Nancy API for inventory data collected from client systems: system records, FlexApp
 * and ThinApp packages, and folder redirections. Each route is wrapped in RerouteOrRun and handled
 * by a private method. Grid handlers return a web message whose Tag holds a paged result. Report
 * handlers stream a CSV download. The grid handlers build a QueryFilter from the base module's
 * Page, Rows, SortBy and SortOrder, and pass the total record count to WrapGridResults. All writes
 * and most reads use the stat database; only GetFlexAppDia reads the main database through
 * ProuDatabaseManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Nancy;
using Nancy.ModelBinding;
using ProfileUnity.Collector.Package;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Mongo.Queries;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Collectors;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Web.Collector.Proxies;
using ProfileUnity.Web.Db.Queries;
using ProfileUnity.Web.Modules.Base;
using ProfileUnity.Web.Utilities;
using ProfileUnity.Web.Proxies;
using System.IO;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public;
using ProfileUnity.Public.Interfaces.Entity;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Web.Helper;
using ProfileUnity.Public.Interfaces.Web.Renderer;
using ProfileUnity.Public.Interfaces.Web.Validator;

namespace ProfileUnity.Web.Modules.Main.Api.Collector
{
    public class CollectorModule : AuthenticatedApiModule
    {
        /// <summary>
        /// Builds the CSV streams for the four report routes: flexapp, thinapp, redirection and
        /// system.
        /// </summary>
        private readonly IReportFactory _reportFactory;
        /// <summary>
        /// Holds the SystemCollector records. Every handler except GetFlexAppDia reads or writes
        /// through it.
        /// </summary>
        private readonly IStatDatabaseManager _statDatabaseManager;

        public CollectorModule(ILogManager logManager, 
            IWebMessageFactory webMessageFactory, 
            IWebServiceManager webServiceManager, 
            ISessionManager sessionManager,
            IProuDatabaseManager prouDatabaseManager,
            IRoleManager roleManager, 
            IStatDatabaseManager statDatabaseManager,
            IReportFactory reportFactory,
            IProuMongoDbHelpers prouMongoDbHelpers,
            ILicenseManager licenseManager)
            : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "collector")
        {
            _statDatabaseManager = statDatabaseManager;
            _reportFactory = reportFactory;
            
            // These handlers need the route parameter from the dynamic `_`, so they are wrapped in
            // a lambda. Parameterless handlers below are passed as method groups.
            Delete["system/{id}"] = _ => RerouteOrRun(() => DeleteSystem(_));
            Delete["flexapp/{hash}"] = _ => RerouteOrRun(() => DeleteFlexApp(_));
            Delete["thinapp/{hash}"] = _ => RerouteOrRun(() => DeleteThinApp(_));

            // There are two FlexApp views. The DIA view aggregates Configuration documents in the
            // main database. The UIA view aggregates SystemCollector records, and flexapp/report
            // exports that same UIA aggregation.
            Get["flexappdia"] = _ => RerouteOrRun(GetFlexAppDia);
            Get["flexappuia"] = _ => RerouteOrRun(GetFlexAppUia);
            Get["flexapp/report"] = _ => RerouteOrRun(GetFlexAppReport);

            Get["thinapp"] = _ => RerouteOrRun(GetThinApp);
            Get["thinapp/report"] = _ => RerouteOrRun(GetThinAppReport);
            Get["redirection"] = _ => RerouteOrRun(GetRedirection);
            Get["redirection/report"] = _ => RerouteOrRun(GetRedirectionReport);
            
            Get["system"] = _ => RerouteOrRun(GetSystem);
            Get["system/report"] = _ => RerouteOrRun(GetSystemReport);
            // Nancy ranks literal segments above captures, so "system/report" reaches the report
            // handler instead of being read as an id here.
            Get["system/{id}"] = _ => RerouteOrRun(() => GetSystemById(_));           
        }

        /// <summary>
        /// Removes the FlexApp with the given hash from every system record that lists it and saves
        /// each record under the current user; the system records themselves are kept. If no system
        /// matches, nothing is saved and success is still returned. Each record is saved on its
        /// own, so an exception partway through leaves the earlier saves in place.
        /// </summary>
        private object DeleteFlexApp(dynamic o)
        {
            var oMessage = CreateSuccessMessage();

            try
            {
                string hash = o.hash;
                // The query selects only systems that contain the hash, so systems without it are
                // never rewritten.
                var packagesWithFlexApp = _statDatabaseManager.GetAll<SystemCollector>(p => p.FlexApps.Any(fa => fa.Hash.Equals(hash)));
                foreach (var package in packagesWithFlexApp)
                {
                    package.FlexApps =
                        package.FlexApps.Where(fa => !fa.Hash.Equals(hash)).ToList();

                    // The whole record is saved with its filtered FlexApps list, which replaces
                    // the stored list.
                    _statDatabaseManager.Save(package, CurrentUserId);
                }
            }
            catch (Exception e)
            {
                oMessage = CreateErrorMessage(e);
            }

            return oMessage;
        }

        /// <summary>
        /// An unknown id gives an alert message rather than an error message. Compare
        /// GetSystemById, which returns an error for the same case.
        /// </summary>
        private object DeleteSystem(dynamic o)
        {
            var oMessage = CreateSuccessMessage();

            try
            {
                string id = o.id;
                var oSystem = _statDatabaseManager.GetById<SystemCollector>(id);

                if (oSystem == null) oMessage = CreateAlertMessage(Res.WmSystemCollectorNotFoundById, id);
                else
                {
                    // The log line comes after the delete, so it is written only if the delete did
                    // not throw.
                    _statDatabaseManager.Delete<SystemCollector>(oSystem.Id);

                    LogManager.Info("Deleting SystemCollector '{0}'.", oSystem.Id);
                }
            }
            catch (Exception e)
            {
                oMessage = CreateErrorMessage(e);
            }

            return oMessage;
        }

        /// <summary>
        /// Works the same way as DeleteFlexApp but on the ThinApps list. The != test is the same
        /// ordinal string comparison as Equals.
        /// </summary>
        private object DeleteThinApp(dynamic o)
        {
            var oMessage = CreateSuccessMessage();

            try
            {
                string hash = o.hash;
                var packagesWithThinApp = _statDatabaseManager.GetAll<SystemCollector>(p => p.ThinApps.Any(ta => ta.Hash.Equals(hash)));
                packagesWithThinApp.ForEach(p =>
                {
                    p.ThinApps =
                        p.ThinApps.Where(ta => ta.Hash != hash).ToList();

                    _statDatabaseManager.Save(p, CurrentUserId);
                });
            }
            catch (Exception e)
            {
                oMessage = CreateErrorMessage(e);
            }

            return oMessage;
        }

        /// <summary>
        /// Runs the paged DiaOverview aggregation over configurations, then fills in each row's
        /// Name by loading its FlexAppPackage. That costs one lookup per row on the current page,
        /// not per row overall. A row whose package id no longer resolves gets the name "Unknown".
        /// </summary>
        private object GetFlexAppDia()
        {
            var oMessage = CreateSuccessMessage();
            try
            {
                long totalRecords;
                var installs =
                    ProuDatabaseManager.AggregateQuery<ProfileUnity.Public.Entities.Configuration, FlexAppDiaInventoryProxy>(out totalRecords,
                        new QueryFilter { CurrentPage = this.Page, ItemsPerPage = this.Rows, SortBy = this.SortBy, SortOrder = this.SortOrder },
                        Inventory.DiaOverview);

                installs.ForEach((install) =>
                {
                    var fap = ProuDatabaseManager.GetById<FlexAppPackage>(install.FlexAppPackageId);
                    install.Name = fap != null ? fap.Name : "Unknown";                  
                });

                // totalRecords comes from the aggregation rather than the page's row count, so the
                // grid's pager covers all matching rows.
                oMessage.Tag = this.WrapGridResults<FlexAppDiaInventoryProxy>(installs, Page, Rows, totalRecords);
            }
            catch (Exception e)
            {
                oMessage = CreateErrorMessage(e);
            }

            return oMessage;
        }

        /// <summary>
        /// Exports the UIA aggregation without paging as a CSV with three columns, in the order
        /// listed. On failure it logs and returns null instead of a web message.
        /// </summary>
        private object GetFlexAppReport()
        {
            try
            {
                var installs = _statDatabaseManager.AggregateQuery<SystemCollector, FlexAppUiaInventoryProxy>(Inventory.UiaOverview);

                var stream = this._reportFactory.CreateReport<ICsvReport, FlexAppUiaInventoryProxy>(
                    new List<KeyValuePair<string, string>> {new KeyValuePair<string, string>("Installs", "Installs"), new KeyValuePair<string, string>("ApplicationName", "ApplicationName"), new KeyValuePair<string, string>("InstallerName", "InstallerName")},
                    installs).Run();

                // The file name is the report name, a dash, the current local time formatted by
                // ToFilename, and ".csv". For example: "FlexAppUiaOverview-" + ToFilename(now) +
                // ".csv".
                var filename = "{0}-{1}{2}".F("FlexAppUiaOverview", DateTimeExtensions.ToFilename(DateTime.Now), ".csv");
                return Response
                    .AsStream(stream, "application/octet-stream")
                    .AsDownload(filename);
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Get flex rpt");
            }
            // Reached only after an exception, because the try block returns on success.
            return null;
        }

        /// <summary>
        /// Runs the same UiaOverview aggregation as the FlexApp report, but limited to the
        /// requested page and sort.
        /// </summary>
        private object GetFlexAppUia()
        {
            var oMessage = CreateSuccessMessage();
            try
            {
                long totalRecords;
                var flexApps = _statDatabaseManager.AggregateQuery<SystemCollector, FlexAppUiaInventoryProxy>(out totalRecords,
                    new QueryFilter { CurrentPage = this.Page, ItemsPerPage = this.Rows, SortBy = this.SortBy, SortOrder = this.SortOrder },
                    Inventory.UiaOverview);

                oMessage.Tag = this.WrapGridResults<FlexAppUiaInventoryProxy>(flexApps, Page, Rows, totalRecords);
            }
            catch (Exception e)
            {
                oMessage = CreateErrorMessage(e);
            }

            return oMessage;
        }

        /// <summary>
        /// Runs the paged RedirectionOverview aggregation and wraps each row in
        /// RedirectionInventoryProxy2 before returning it. The CSV report uses the unwrapped
        /// RedirectionInventoryProxy rows instead.
        /// </summary>
        private object GetRedirection()
        {
            var oMessage = CreateSuccessMessage();
            try
            {
                long totalRecords;
                var redirections =
                   _statDatabaseManager.AggregateQuery<SystemCollector, RedirectionInventoryProxy>(out totalRecords,
                       new QueryFilter { CurrentPage = this.Page, ItemsPerPage = this.Rows, SortBy = this.SortBy, SortOrder = this.SortOrder },
                       Inventory.RedirectionOverview);

                // Rows are converted in order, so the list keeps the page's sort order, and its
                // length equals the number of rows on the page.
                List<RedirectionInventoryProxy2> redirectionInventoryProxies2 = new List<RedirectionInventoryProxy2>() ;
              
                foreach (var rip in redirections)
                    redirectionInventoryProxies2.Add(new RedirectionInventoryProxy2(rip));
                
                oMessage.Tag = this.WrapGridResults<RedirectionInventoryProxy2>(redirectionInventoryProxies2, Page, Rows, totalRecords);
            }
            catch (Exception e)
            {
                oMessage = CreateErrorMessage(e);
            }

            return oMessage;
        }

        
        /// <summary>
        /// Exports every redirection row without paging, with eight columns. Each key is the field
        /// name and its value is the spaced label, for example ComputerName and "Computer Name".
        /// </summary>
        private object GetRedirectionReport()
        {
            try
            {
                var redirections =
                    _statDatabaseManager.AggregateQuery<SystemCollector, RedirectionInventoryProxy>(
                        Inventory.RedirectionOverview);

                var stream = this._reportFactory.CreateReport<ICsvReport, RedirectionInventoryProxy>(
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
                return Response
                    .AsStream(stream, "application/octet-stream")
                    .AsDownload(filename);
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Get redir rpt");
            }
            return null;
        }

        /// <summary>
        /// Returns a page of systems, optionally narrowed by the flexAppHash and thinAppHash query
        /// values. Each system is wrapped in a SystemCollectorProxy.
        /// </summary>
        private object GetSystem()
        {
            var oMessage = CreateSuccessMessage();

            try
            {
                string flexAppHash = Request.Query.flexAppHash;
                string thinAppHash = Request.Query.thinAppHash;

                // A system matches if it has a ThinApp with thinAppHash or a FlexApp with
                // flexAppHash. A missing hash is compared as "". For example, with only
                // flexAppHash=abc, the ThinApps test looks for the hash "" and the FlexApps test
                // looks for "abc".
                Expression<Func<SystemCollector, bool>> flexThinAppFilter = (x =>
                    x.ThinApps.Any(ta => ta.Hash == (thinAppHash ?? "")) ||
                    x.FlexApps.Any(ta => ta.Hash == (flexAppHash ?? "")));

                long totalRecords;
                // When both hashes are empty, no filter is passed and every system is paged. The
                // predicate is used only when at least one hash is given.
                var systems = _statDatabaseManager.GetAll<SystemCollector>(out totalRecords,
                    new QueryFilter { CurrentPage = this.Page, ItemsPerPage = this.Rows, SortBy = this.SortBy, SortOrder = this.SortOrder },
                    flexAppHash.IsEmpty() && thinAppHash.IsEmpty() ? null : flexThinAppFilter,
                    null, true);
                
                var systemsProxies = new List<SystemCollectorProxy>();
                foreach (var sys in systems)
                    systemsProxies.Add(new SystemCollectorProxy(sys));
                
                oMessage.Tag = this.WrapGridResults<SystemCollectorProxy>(systemsProxies, Page, Rows, totalRecords);
            }
            catch (Exception e)
            {
                oMessage = CreateErrorMessage(e);
            }

            return oMessage;
        }

        /// <summary>
        /// Loads one system by route id and returns it as a SystemCollectorProxy in Tag. An unknown
        /// id returns an error message directly, without going through the catch block.
        /// </summary>
        private object GetSystemById(dynamic o)
        {
            var oMessage = CreateSuccessMessage();

            try
            {
                string id = o.id;
                var oSystem = _statDatabaseManager.GetById<SystemCollector>(id);

                if (oSystem == null) return CreateErrorMessage(Res.WmSystemCollectorNotFoundById, id);
                oMessage.Tag = new SystemCollectorProxy(oSystem);
            }
            catch (Exception e)
            {
                oMessage = CreateErrorMessage(e);
            }

            return oMessage;
        }

        /// <summary>
        /// Exports every system record as a CSV with four columns: Timestamp, Computer Name, Domain
        /// and Username. On failure it logs and returns null.
        /// </summary>
        private object GetSystemReport()
        {
            try
            {
                // The cast makes the null literal pick the IQueryFilter overload of GetAll instead
                // of the expression-predicate overload used by the delete handlers. Passing null
                // here means no paging or sorting is applied.
                var systems = _statDatabaseManager.GetAll<SystemCollector>((IQueryFilter)null);

                var stream = this._reportFactory.CreateReport<ICsvReport, SystemCollector>(
                    new List<KeyValuePair<string, string>>
                    {
                            new KeyValuePair<string, string>("Timestamp", "Timestamp"),
                            new KeyValuePair<string, string>("ComputerName", "Computer Name"),
                            new KeyValuePair<string, string>("Domain", "Domain"),
                            new KeyValuePair<string, string>("Username", "Username")
                    },
                        systems).Run();

                var filename = "{0}-{1}{2}".F("SystemOverview", DateTimeExtensions.ToFilename(DateTime.Now), ".csv");
                return Response
                    .AsStream(stream, "application/octet-stream")
                    .AsDownload(filename);
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Get sys rpt");
            }
            return null;
        }

        /// <summary>
        /// Returns a page of ThinAppOverview aggregation rows, with the total count taken from the
        /// aggregation.
        /// </summary>
        private object GetThinApp()
        {
            var oMessage = CreateSuccessMessage();

            try
            {
                long totalRecords;
                var thinApps =
                    _statDatabaseManager.AggregateQuery<SystemCollector, ThinAppInventoryProxy>(out totalRecords,
                        new QueryFilter { CurrentPage = this.Page, ItemsPerPage = this.Rows, SortBy = this.SortBy, SortOrder = this.SortOrder },
                         Inventory.ThinAppOverview);
                oMessage.Tag = this.WrapGridResults<ThinAppInventoryProxy>(thinApps, Page, Rows, totalRecords);
            }
            catch (Exception e)
            {
                oMessage = CreateErrorMessage(e);
            }

            return oMessage;
        }

        /// <summary>
        /// Exports the full ThinAppOverview aggregation with three columns: Devices, Users and
        /// ThinApp.
        /// </summary>
        private object GetThinAppReport()
        {
            try
            {
                var thinApps = _statDatabaseManager.AggregateQuery<SystemCollector, ThinAppInventoryProxy>(Inventory.ThinAppOverview);

                var stream = this._reportFactory.CreateReport<ICsvReport, ThinAppInventoryProxy>(
                    new List<KeyValuePair<string, string>> {new KeyValuePair<string, string>("Devices", "Devices"), new KeyValuePair<string, string>("Users", "Users"), new KeyValuePair<string, string>("ThinApp", "ThinApp")},
                    thinApps).Run();

                var filename = "{0}-{1}{2}".F("ThinAppOverview", DateTimeExtensions.ToFilename(DateTime.Now), ".csv");
                return Response
                    .AsStream(stream, "application/octet-stream")
                    .AsDownload(filename);
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Get thin rpt");
            }
            return null;
        }
    }
}
