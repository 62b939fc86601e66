/*
 * Serves a Nancy API for FlexDisk server records, vCenter and Horizon credentials, the FlexDisk
 * config and session, and per-server connection strings. The constructor maps each DELETE, GET and
 * POST route to a handler wrapped in RerouteOrRun from the base module. Server records are read
 * and written through the FlexDisk server manager, while vCenter, Horizon, config and session
 * calls go through FlexDiskManager.Web(). Each handler starts from a success message, puts its
 * result in Tag, and on an exception replaces it with an error message, so the client gets a
 * message rather than a thrown exception. Horizon credentials link the two sides: posting stores a
 * comma-separated host list for the cluster site, and reading shortens those lists for display.
 */
namespace ProfileUnity.Web.Modules.Main.Api.FlexDisk
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Web.UI.WebControls;
    using AutoMapper;
    using global::Nancy;
    using global::Nancy.Extensions;
    using global::Nancy.ModelBinding;
    using global::Nancy.Responses;
    using global::Nancy.Security;
    using global::Nancy.Session;
    using Newtonsoft.Json;
    using ProfileUnity.Localization;
    using ProfileUnity.Localization.Properties;
    using ProfileUnity.Mongo.Db;
    using ProfileUnity.Public.Constants;
    using ProfileUnity.Public.Entities;
    using ProfileUnity.Public.Exceptions;
    using ProfileUnity.Public.Extensions;
    using ProfileUnity.Public.Interfaces.Database;
    using ProfileUnity.Public.Interfaces.Entity.Managers;
    using ProfileUnity.Public.Interfaces.FlexDisk;
    using ProfileUnity.Public.Interfaces.License;
    using ProfileUnity.Public.Interfaces.Logger;
    using ProfileUnity.Public.Interfaces.Settings;
    using ProfileUnity.Public.Interfaces.Web;
    using ProfileUnity.Public.Utility;
    using ProfileUnity.Web.FlexDisk.Proxies;
    using ProfileUnity.Web.Modules.Main.Api.Version1.Clusters;
    using ProfileUnity.Web.Prou.Proxies;

    /// <summary>
    /// Adds server-record, vCenter and Horizon routes on top of FlexDiskCoreModule, which supplies
    /// ProuDatabaseManager, FlexDiskManager, WebServiceManager, LogManager, CurrentUserId and the
    /// paging values used below.
    /// </summary>
    public class FlexDiskModule : FlexDiskCoreModule
    {
        /// <summary>
        /// Reads and writes FlexDiskServer records, always passing CurrentUserId along with each
        /// call.
        /// </summary>
        private readonly IFlexDiskServerManager _flexDiskServerManager;
        /// <summary>
        /// Source of the cluster's grouped node addresses, which Horizon reads and writes use to
        /// build and shorten host lists; every access goes through null-conditionals, so a null
        /// value here only sends those paths to their fallbacks.
        /// </summary>
        private readonly IClusterProuSettings _clusterProuSettings;
        private readonly IMongoConnectionStringBuilder _mongoConnectionStringBuilder;


        /// <summary>
        /// Stores the three extra managers and hands the rest to the base constructor before
        /// registering routes, so every handler can rely on the fields being set.
        /// </summary>
        public FlexDiskModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, IFlexDiskServerManager flexDiskServerManager,
            IFlexAppPackageManager flexAppPackageManager, IFlexDiskManager flexDiskManager, IClusterProuSettings clusterProuSettings, IMongoConnectionStringBuilder mongoConnectionStringBuilder, ILicenseManager licenseManager) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, prouMongoDbHelpers, roleManager, flexAppPackageManager, flexDiskManager, licenseManager)
        {
            _flexDiskServerManager = flexDiskServerManager;
            _clusterProuSettings = clusterProuSettings;
            _mongoConnectionStringBuilder = mongoConnectionStringBuilder;

            // Handlers that need route captures take the Nancy parameters object as a dynamic and
            // read flexDiskServerId or id from it; the others take no arguments.
            Delete["{flexDiskServerId}"] = _ => RerouteOrRun(() => DeleteFlexDiskServer(_));
            Delete["{flexDiskServerId}/vc/{id}"] = _ => RerouteOrRun(() => DeleteVc(_));
            Delete["{flexDiskServerId}/vc/{id}/hostcredentials"] = _ => RerouteOrRun(() => DeleteVcHostCredentials(_));
            Delete["{flexDiskServerId}/horizon/{id}"] = _ => RerouteOrRun(() => DeleteHorizonCredentials(_));

            Get[""] = _ => RerouteOrRun(GetFlexDiskServers);
            Get["{flexDiskServerId}"] = _ => RerouteOrRun(() => GetFlexDiskServer(_));
            Get["{flexDiskServerId}/config"] = _ => RerouteOrRun(GetConfig);
            Get["{flexDiskServerId}/vc"] = _ => RerouteOrRun(GetVcs);
            Get["{flexDiskServerId}/vc/{id}/hostcredentials"] = _ => RerouteOrRun(() => GetVcHostCredentials(_));
            Get["{flexDiskServerId}/horizon"] = _ => RerouteOrRun(GetHorizonCredentials);
            Get["{flexDiskServerId}/enable"] = _ => RerouteOrRun(() => GetFlexDiskServeEnable(_));
            Get["{flexDiskServerId}/disable"] = _ => RerouteOrRun(() => GetFlexDiskServeDisable(_));
            // Nancy ranks literal segments above captures, so "session" and
            // "flexdiskconnectionstring" are not read as a flexDiskServerId by the
            // "{flexDiskServerId}" route.
            Get["session"] = _ => RerouteOrRun(GetFlexDiskSession);
            Get["flexdiskconnectionstring"] = _ => RerouteOrRun(GetFlexDiskConnectionString);

            Post[""] = _ => RerouteOrRun(PostFlexDiskServer);
            Post["{flexDiskServerId}/vc"] = _ => RerouteOrRun(PostVc);
            Post["{flexDiskServerId}/vc/{id}/hostcredentials"] = _ => RerouteOrRun(() => PostVcHostCredentials(_));
            Post["{flexDiskServerId}/horizon"] = _ => RerouteOrRun(() => PostHorizonCredentials(_));

        }

        /// <summary>
        /// Builds one https URI per stored FlexDisk server, reusing the user name and password from
        /// the Mongo connection string in the database settings, and returns them after MaskUri.
        /// </summary>
        private object GetFlexDiskConnectionString()
        {
            var response = CreateSuccessMessage();
            try
            {
                var mongoConnectionString = ProuDatabaseManager.Settings.GetConnectionString();
                var mongoConnectionStringBuilder = new MongoDB.Driver.MongoUrlBuilder(mongoConnectionString);
                var mongoUser = mongoConnectionStringBuilder.Username;
                var mongoPass = mongoConnectionStringBuilder.Password;
                var flexDiskServers = ProuDatabaseManager.GetAll<FlexDiskServer>();
                var connectionStrings = flexDiskServers.Select(s => $"https://{WebUtility.UrlEncode(mongoUser)}:{WebUtility.UrlEncode(mongoPass)}@{WebUtility.UrlEncode(s.Address)}:{s.Port}");
                response.Tag = connectionStrings.Select(s => s.MaskUri());

            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }


        /// <summary>
        /// Unlike the route handler of the same name, this overload throws a localized not-found
        /// exception when the lookup returns null, so callers never receive null.
        /// </summary>
        protected FlexDiskServer GetFlexDiskServer(string flexDiskServerId)
        {
            var flexDiskServer = _flexDiskServerManager.GetById(CurrentUserId, flexDiskServerId);
            if (flexDiskServer == null) throw new Exception(Res.WmFlexDiskServerNotFoundById.F(flexDiskServerId));
            return flexDiskServer;
        }

        #region Delete Methods

        private object DeleteFlexDiskServer(dynamic o)
        {
            var response = CreateSuccessMessage();
            try
            {
                // The capture is cast to string before the call, because the dynamic route value
                // is not itself a string.
                var flexDiskServerId = (string)o.flexDiskServerId;
                _flexDiskServerManager.Delete(CurrentUserId, flexDiskServerId);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Only the vc id capture is passed on; flexDiskServerId from the route is not read.
        /// </summary>
        private object DeleteVc(dynamic o)
        {
            var response = CreateSuccessMessage();
            try
            {
                string id = o.id;
                FlexDiskManager.Web().Delete.VirtualCenter(id);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        private object DeleteVcHostCredentials(dynamic o)
        {
            // The success text is set up front and is only replaced if the delete throws.
            var response = CreateSuccessMessage("Host credentials cleared.");
            try
            {
                string id = o.id;
                FlexDiskManager.Web().Delete.VirtualCenterHostCredentials(id);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }


        private object DeleteHorizonCredentials(dynamic o)
        {
            var response = CreateSuccessMessage();
            try
            {
                string id = o.id;
                FlexDiskManager.Web().Delete.HorizonHostCredentials(id);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        #endregion


        #region Get Methods

        /// <summary>
        /// Returns the FlexDisk config in Tag.
        /// </summary>
        private object GetConfig()
        {
            var response = CreateSuccessMessage();
            try
            {
                IFlexDiskConfig results = FlexDiskManager.Web().Get.FlexDiskConfig();
                response.Tag = results;
            }
            catch (Exception ex)
            {
                // When HideFlexDiskManagement is set the exception is swallowed and the client
                // gets the plain success message with no Tag, so a hidden FlexDisk setup does not
                // surface errors in the UI.
                if (!WebServiceManager.Settings.HideFlexDiskManagement)
                    response = CreateErrorMessage($"FlexDiskModule.GetConfig Error: {ex}");
            }
            return response;
        }

        /// <summary>
        /// Disabling is a GET that flips Disabled to true and saves the whole record back with
        /// Update; the enable handler below is the same with false.
        /// </summary>
        private object GetFlexDiskServeDisable(dynamic o)
        {
            var response = CreateSuccessMessage();
            try
            {
                var flexDiskServerId = (string)o.flexDiskServerId;
                // If no server matches, the null result makes the next line throw, and the catch
                // turns that into an error message.
                var flexDiskServer = _flexDiskServerManager.GetById(CurrentUserId, flexDiskServerId);
                LogManager.Info("Disabling FlexDisk Server '{0}'", flexDiskServer.Name);
                flexDiskServer.Disabled = true;
                _flexDiskServerManager.Update(CurrentUserId, flexDiskServer);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }

            return response;
        }

        private object GetFlexDiskServeEnable(dynamic o)
        {
            var response = CreateSuccessMessage();
            try
            {
                var flexDiskServerId = (string)o.flexDiskServerId;
                var flexDiskServer = _flexDiskServerManager.GetById(CurrentUserId, flexDiskServerId);
                LogManager.Info("Enabling FlexDisk Server '{0}'", flexDiskServer.Name);
                flexDiskServer.Disabled = false;
                _flexDiskServerManager.Update(CurrentUserId, flexDiskServer);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }



        private object GetFlexDiskServer(dynamic o)
        {
            var response = CreateSuccessMessage();
            try
            {
                var flexDiskServerId = (string)o.flexDiskServerId;
                response.Tag = _flexDiskServerManager.GetById(CurrentUserId, flexDiskServerId);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Returns one page of servers as grid results and, as a side step, makes sure a record
        /// exists for this machine's FQDN.
        /// </summary>
        private object GetFlexDiskServers()
        {
            var response = CreateSuccessMessage();
            try
            {
                var totalResults = 0L;
                // Page, Rows, sort and search are passed through, so flexDiskServers holds one
                // page of results. The empty and missing-FQDN checks below look at all servers.
                var flexDiskServers = _flexDiskServerManager.GetAll(CurrentUserId, new QueryFilter { CurrentPage = Page, ItemsPerPage = Rows, SortBy = SortBy, SortOrder = SortOrder, SearchTerm = SearchTerm }, out totalResults);
                // The unpaged list is loaded separately so the checks below are not limited by
                // paging or the search term.
                var allFlexDiskServers = ProuDatabaseManager.GetAll<FlexDiskServer>().ToList();

                //We need at least 1 FlexDiskServer in the database at all times.  
                //If the FlexDiskServers collection is empty, add the current server.
                if (allFlexDiskServers.Count == 0)
                {
                    // A new record uses the FQDN as both address and name, with the fixed port
                    // 4443; Update is used to save it.
                    var server = new FlexDiskServer { Address = EnvironmentUtility.Fqdn, Name = EnvironmentUtility.Fqdn, Port = 4443 };
                    _flexDiskServerManager.Update(CurrentUserId, server);
                    flexDiskServers = new List<FlexDiskServer> { server };
                }
                //If the FlexDiskServer collection does NOT contain the current FlexDiskServer, check for localhost and update, else add it.
                else if (!allFlexDiskServers.Any(x => x.Address == EnvironmentUtility.Fqdn))
                {
                    // A record whose address is "localhost" in any case is taken as this machine
                    // and renamed to the FQDN instead of a second record being added. Only the
                    // first such match is changed.
                    var currentServer = allFlexDiskServers.Where(x => x.Address.Equals("localhost", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (currentServer == null)
                    {
                        var server = new FlexDiskServer { Address = EnvironmentUtility.Fqdn, Name = EnvironmentUtility.Fqdn, Port = 4443 };
                        _flexDiskServerManager.Update(CurrentUserId, server);
                    }
                    else
                    {
                        currentServer.Address = EnvironmentUtility.Fqdn;
                        currentServer.Name = EnvironmentUtility.Fqdn;
                        _flexDiskServerManager.Update(CurrentUserId, currentServer);
                    }
                }

                // Each server is wrapped in FlexDiskServerProxy before paging metadata from Page,
                // Rows and totalResults is added.
                response.Tag = WrapGridResults(flexDiskServers.Select(x => new FlexDiskServerProxy(x)).ToList(), Page, Rows, totalResults);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Returns the FlexDisk web session in Tag; errors are hidden the same way as in GetConfig.
        /// </summary>
        private object GetFlexDiskSession()
        {
            var response = CreateSuccessMessage();
            try
            {
                response.Tag = FlexDiskManager.Web().Get.WebSession();
            }
            catch (Exception ex)
            {
                if (!WebServiceManager.Settings.HideFlexDiskManagement)
                    response = CreateErrorMessage($"GetFlexDiskSession Error: {ex}");
            }
            return response;
        }

        private object GetVcHostCredentials(dynamic o)
        {
            var response = CreateSuccessMessage();
            try
            {
                string id = o.id;
                var creds = FlexDiskManager.Web().Get.VirtualCenterHostCredentials(id);
                // The password is cleared on the returned object before it goes into Tag, so the
                // response carries the host user and other fields but no password.
                creds.Password = null;
                response.Tag = creds;
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage($"GetVcHostCredentials Error: {ex}");
            }
            return response;
        }

        private object GetVcs()
        {
            var response = CreateSuccessMessage();
            try
            {
                var results = FlexDiskManager.Web().Get.VirtualCenters();
                response.Tag = results;
            }
            catch (Exception ex)
            {
                // The message is logged at debug level before the error response is built, so the
                // failure also shows up in the server log.
                LogManager.Debug("FlexDisk Module :: GetVcs Exception: " + ex.Message);
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Loads Horizon credentials and, when cluster addresses are known, rewrites each
        /// multi-host AssignedFlexDiskHosts into a shorter list that keeps only the parts where the
        /// hosts differ.
        /// </summary>
        private object GetHorizonCredentials()
        {
            var response = CreateSuccessMessage();
            try
            {
                var results = FlexDiskManager.Web().Get.HorizonCredentials();

                if (results != null)
                {
                    // Without cluster grouping the stored host strings are returned unchanged.
                    var groupedAddresses = _clusterProuSettings?.ClusterConfiguration?.GroupedNodeAddresses;
                    if (groupedAddresses != null)
                    {
                        foreach (var result in results)
                        {
                            // The string is split on commas with no trimming, which matches the
                            // comma-only joining done in PostHorizonCredentials.
                            string[] hosts = result.AssignedFlexDiskHosts.Split(new char[] { ',' });

                            // A single host is left as stored, since stripping shared tokens from
                            // one list would empty it.
                            if (hosts.Count() > 1)
                            {
                                // Each host becomes a token list, and the two loops below strip
                                // the tokens that every list shares at the front and then at the
                                // back.
                                var listsOfTokens = hosts.Select(a => ClusterModule.TokenizeURL(a)).ToList();

                                //Short circuit if nothing in strings 
                                while (listsOfTokens.All(a => a.Any())
                                    && listsOfTokens.All(a => a.First() == listsOfTokens[0].First()))
                                {
                                    // Both loops stop as soon as any list is empty, which keeps
                                    // First and Last from running on an empty list. For example,
                                    // token lists [a, x, c] and [a, y, c] lose a here and c below,
                                    // leaving [x] and [y].
                                    listsOfTokens = listsOfTokens.Select(a => a.Skip(1).ToList()).ToList();
                                }

                                //Roll backwards
                                while (listsOfTokens.All(a => a.Any())
                                    && listsOfTokens.All(a => a.Last() == listsOfTokens[0].Last()))
                                {
                                    listsOfTokens = listsOfTokens.Select(a => a.Take(a.Count() - 1).ToList()).ToList();
                                }
                                // The remaining tokens of each host are rejoined without
                                // separators, and the hosts are joined with ", ", so the example
                                // gives "x, y". If all hosts tokenize the same, every list empties
                                // and only the separators remain.
                                result.AssignedFlexDiskHosts = listsOfTokens.Select(a => a.JoinToString("")).JoinToString(", ");
                            }
                        }
                    }
                }

                response.Tag = results;
            }
            catch (Exception ex)
            {
                // When FlexDisk management is hidden, both the log entry and the error response
                // are skipped.
                if (!WebServiceManager.Settings.HideFlexDiskManagement)
                {
                    LogManager.Debug("FlexDisk Module :: GetHorizonCredentials Exception: " + ex.Message);
                    response = CreateErrorMessage(ex);
                }
            }
            return response;
        }

        #endregion

        #region POST Methods

        /// <summary>
        /// Update is used for both new and existing servers; its return value goes into Tag.
        /// </summary>
        private object PostFlexDiskServer()
        {
            var response = CreateSuccessMessage();
            try
            {
                var flexDiskServer = this.Bind<FlexDiskServer>();
                response.Tag = _flexDiskServerManager.Update(CurrentUserId, flexDiskServer);
            }
            catch (EntityValidationException ex)
            {
                // Validation failures get an invalid-form message with the per-field exceptions in
                // Tag. Any other failure falls through to the general catch.
                response = CreateInvalidFormMessage(ex.Message);
                response.Tag = ex.Exceptions;
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Binds one credentials body and saves it either as view credentials or as a vCenter,
        /// depending on CredentialType.
        /// </summary>
        private object PostVc()
        {
            var response = CreateSuccessMessage("vCenter Credentials have been updated.");
            try
            {
                var creds = this.Bind<FlexDiskVcCredentials>();
                // Per EqualsIc, a CredentialType matching "view" goes to ViewCredentials; any
                // other value, including one left unset, goes to VirtualCenter.
                if (creds.CredentialType.EqualsIc("view"))
                { FlexDiskManager.Web().Post.ViewCredentials(creds.Id, creds.Host, creds.Port, creds.User, creds.Password); }
                else
                { FlexDiskManager.Web().Post.VirtualCenter(creds.Id, creds.Host, creds.Port, creds.User, creds.Password); }

            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// The id comes from the route and the credentials from the body, and both are passed
        /// together.
        /// </summary>
        private object PostVcHostCredentials(dynamic o)
        {
            var response = CreateSuccessMessage("Host Credentials have been updated.");
            try
            {
                string id = o.id;
                var creds = this.Bind<FlexDiskHostCredentials>();
                FlexDiskManager.Web().Post.VirtualCenterHostCredentials(id, creds);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Adds or updates a Horizon credential after rejecting a host already used by a different
        /// entry, then sets which FlexDisk hosts serve it.
        /// </summary>
        private object PostHorizonCredentials(dynamic o)
        {
            var response = CreateSuccessMessage("Horizon Credentials have been added/updated.");
            try
            {
                var creds = this.Bind<FlexDiskHorizonCredentials>();
                // Encrypted is used to choose the wording, as update for true and add for false;
                // the message set earlier is always replaced here.
                if (creds.Encrypted)
                {
                    response = CreateSuccessMessage("Horizon Credentials have been updated.");
                }
                else
                {
                    response = CreateSuccessMessage("Horizon Credentials have been added.");
                }

                // Trimming happens before the duplicate check so that stored and compared hosts
                // match. A null Host, User, Password or Domain throws here, and the catch returns
                // it as an error.
                creds.Host = creds.Host.Trim();
                creds.User = creds.User.Trim();
                creds.Password = creds.Password.Trim();
                creds.Domain = creds.Domain.Trim();



                // Existing entries are loaded to run the duplicate check.
                var results = FlexDiskManager.Web().Get.HorizonCredentials();

                // Hosts are compared after trimming and with case ignored, so " HOST " and "host"
                // count as duplicates. The entry being updated (the same Id) is not counted, so it
                // may keep its host.
                if (results.Any(c => c.Id != creds.Id && c.Host.Equals(creds.Host, StringComparison.InvariantCultureIgnoreCase)))
                {
                    throw new Exception("Duplicate host found: '" + creds.Host + "' is already in the list");
                }
                else
                {
                    // ClusterSite selects the group of node addresses for the credential's site.
                    int assignedSite = creds.ClusterSite;
                    // This is null when there is no cluster configuration, no grouped addresses,
                    // or a null entry for the site, and in each case only this server's FQDN is
                    // assigned.
                    var epAssignedFDS = _clusterProuSettings?.ClusterConfiguration?.GroupedNodeAddresses?[assignedSite];
                    if (epAssignedFDS == null)
                    {
                        LogManager.Debug("FlexDisk Module AssignedFlexDiskHosts, default: " + EnvironmentUtility.Fqdn);
                        creds.AssignedFlexDiskHosts = EnvironmentUtility.Fqdn;
                    }
                    else
                    {
                        // Server names parsed from each node URI are joined with "," and no
                        // spaces, which is the form GetHorizonCredentials splits back apart.
                        var assignedFlexDiskHosts = epAssignedFDS.Select(x => x.ParseServerNameFromUri()).JoinToString(",");
                        LogManager.Debug("FlexDisk Module AssignedFlexDiskHosts, assignedFlexDiskHosts: " + assignedFlexDiskHosts);
                        creds.AssignedFlexDiskHosts = assignedFlexDiskHosts;
                    }  
                }
                // This is only reached when the duplicate check passes, so a rejected host is
                // never saved.
                FlexDiskManager.Web().Post.HorizonHostCredentials(creds);

            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }

            return response;
        }

        #endregion
    }
}
