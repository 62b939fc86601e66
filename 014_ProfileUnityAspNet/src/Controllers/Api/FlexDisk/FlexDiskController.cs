/*
 * Exposes an ASP.NET Core API for FlexDisk server records and for the vCenter, host and Horizon
 * credentials held by the FlexDisk module, each action returning its result or error inside a
 * WebMessage. Server records are read and written through the FlexDisk server manager under the
 * calling user's id, while config, session and credential calls go through the FlexDisk manager's
 * Web(null) accessor and its Get, Post and Delete groups. Every action starts from a success
 * message and swaps in an error message when an exception is caught, except that three reads keep
 * the success message while HideFlexDiskManagement is set. Listing servers can also store a record
 * for this machine, and the Horizon actions use the cluster configuration to fill or shorten each
 * entry's assigned host list.
 */
using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Model;
using ProfileUnity.AspNet.Model.FlexDisk.FlexDisk;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ProfileUnity.AspNet.Controllers.Api.FlexDisk
{
    /// <summary>
    /// The controller token takes the class name without its Controller suffix, so every route
    /// below sits under api/flexdisk.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class FlexDiskController : ApiControllerBase
    {
        /// <summary>
        /// Cluster settings are read only in the two Horizon actions, and each read goes through
        /// null-conditional access, so an absent cluster configuration falls back to single-host
        /// behaviour instead of throwing.
        /// </summary>
        private readonly IClusterProuSettings _clusterProuSettings;
        private readonly IFlexDiskManager _flexDiskManager;
        private readonly IFlexDiskServerManager _flexDiskServerManager;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly IHostProuSettings _hostProuSettings;
        private readonly IWebServiceManager _webServiceManager;
        
        /// <summary>
        /// The log, role, session and message-factory services are handed to the base class only;
        /// the remaining services are kept in fields for the actions.
        /// </summary>
        public FlexDiskController(
            IClusterProuSettings clusterProuSettings,
            IFlexDiskManager flexDiskManager, 
            IFlexDiskServerManager flexDiskServerManager, 
            ILogManager logManager,
            IProuDatabaseManager prouDatabaseManager,
            IRoleManager roleManager, 
            ISessionManager sessionManager, 
            IHostProuSettings hostProuSettings,
            IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _clusterProuSettings = clusterProuSettings;
            _flexDiskManager = flexDiskManager;
            _flexDiskServerManager = flexDiskServerManager;
            _prouDatabaseManager = prouDatabaseManager;
            _hostProuSettings = hostProuSettings;
            _webServiceManager = webServiceManager;
        }        

        /// <summary>
        /// Gets the database user name and password, and generates a list of masked connection strings for all FlexDisk server addresses
        /// </summary>
        [HttpGet("flexdiskconnectionstring")]
        public WebMessage GetFlexDiskConnectionString()
        {
            WebMessage message = CreateSuccessMessage();
            try
            {
                // The credentials come from the stored database connection string, not from the
                // FlexDisk server records; MongoUrlBuilder parses the user name and password out
                // of it.
                string connectionString = _prouDatabaseManager.Settings.GetConnectionString();

                var mongoUrlBuilder = new MongoUrlBuilder(connectionString);
                string mongoUser = mongoUrlBuilder.Username;
                string mongoPass = mongoUrlBuilder.Password;
                IList<FlexDiskServer> flexDiskServers = _prouDatabaseManager.GetAll<FlexDiskServer>(null);
                IEnumerable<string> connectionStrings = flexDiskServers.Select(s => $"https://{WebUtility.UrlEncode(mongoUser)}:{WebUtility.UrlEncode(mongoPass)}@{WebUtility.UrlEncode(s.Address)}:{s.Port}");

                // Each built string goes through MaskUri with the placeholder text before it
                // reaches the Tag; both Select calls are deferred LINQ, so the strings are built
                // and masked when the Tag is enumerated for the response.
                message.Tag = connectionStrings.Select(s => s.MaskUri("<masked_pwd>"));
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Delete FlexDiskServer
        /// </summary>
        [HttpDelete("{flexDiskServerId}")]
        public WebMessage DeleteFlexDiskServer([FromRoute] string flexDiskServerId)
        {
            WebMessage message = CreateSuccessMessage();
            try
            {
                // The server manager performs the delete under the caller's id; any exception it
                // throws is returned as an error WebMessage.
                _flexDiskServerManager.Delete(CurrentUserId(), flexDiskServerId);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }


        /// <summary>
        /// Deletes the specified settings from a FlexDisk Server
        /// </summary>
        [HttpDelete("{flexDiskServerId}/vc/{id}")]
        public WebMessage DeleteVc([FromRoute] string flexDiskServerId, [FromRoute] string id)
        {
            WebMessage message = CreateSuccessMessage();
            try
            {
                // The virtual center entry is removed by its id through the Delete group of the
                // Web(null) accessor.
                _flexDiskManager.Web(null).Delete.VirtualCenter(id);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Deletes the Host Credentials from the FlexDisk Server
        /// </summary>
        [HttpDelete("{flexDiskServerId}/vc/{id}/hostcredentials")]
        public WebMessage DeleteVcHostCredentials([FromRoute] string flexDiskServerId, [FromRoute] string id)
        {
            // The custom success text is set up front and only survives if the delete call returns
            // without throwing.
            WebMessage message = CreateSuccessMessage("Host credentials cleared.");
            try
            {
                _flexDiskManager.Web(null).Delete.VirtualCenterHostCredentials(id);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Deletes the specified settings from a FlexDisk Server
        /// </summary>
        [HttpDelete("{flexDiskServerId}/horizon/{id}")]
        public WebMessage DeleteHorizonCredentials([FromRoute] string flexDiskServerId, [FromRoute] string id)
        {
            WebMessage message = CreateSuccessMessage();
            try
            {
                // Removes the Horizon host credentials stored under this id in the FlexDisk
                // module.
                _flexDiskManager.Web(null).Delete.HorizonHostCredentials(id);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }


        /// <summary>
        /// Retrieve prouAdmin config from FlexDisk module
        /// </summary>
        [HttpGet("{flexDiskServerId}/config")]
        public WebMessage GetConfig([FromRoute] string flexDiskServerId)
        {
            WebMessage message = CreateSuccessMessage();
            try
            {
                IFlexDiskConfig config = _flexDiskManager.Web(null).Get.FlexDiskConfig();
                message.Tag = config;
            }
            catch (Exception ex)
            {
                // While HideFlexDiskManagement is set, a failure is swallowed and the caller gets
                // the success message with no Tag; otherwise String.Format puts the exception's
                // full ToString text, stack trace included, into the error message.
                if(!_hostProuSettings.Miscellaneous.HideFlexDiskManagement)
                {
                    message = CreateErrorMessage(String.Format("FlexDiskModule.GetConfig Error: {0}", ex));
                }                
            }
            return message;
        }

        /// <summary>
        /// Disabling FlexDisk Server
        /// </summary>
        [HttpGet("{flexDiskServerId}/disable")]
        public WebMessage GetFlexDiskServeDisable([FromRoute] string flexDiskServerId)
        {
            WebMessage message = CreateSuccessMessage();
            try
            {
                // This is a read-modify-write: the record is loaded, its Disabled flag set, and
                // the whole record saved back through Update, so a GetById failure stops the
                // action before anything is written.
                var flexDiskServer = _flexDiskServerManager.GetById(CurrentUserId(), flexDiskServerId);
                Logger.Info("Disabling FlexDisk Server '{0}'", flexDiskServer.Name);
                flexDiskServer.Disabled = true;
                _flexDiskServerManager.Update(CurrentUserId(), flexDiskServer);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Enabling FlexDisk Server
        /// </summary>
        [HttpGet("{flexDiskServerId}/enable")]
        public WebMessage GetFlexDiskServeEnable([FromRoute] string flexDiskServerId)
        {
            WebMessage message = CreateSuccessMessage();
            try
            {
                // Mirrors the disable action with Disabled cleared; calling it on a server that is
                // already enabled still rewrites the record.
                var flexDiskServer = _flexDiskServerManager.GetById(CurrentUserId(), flexDiskServerId);
                Logger.Info("Enabling FlexDisk Server '{0}'", flexDiskServer.Name);
                flexDiskServer.Disabled = false;
                _flexDiskServerManager.Update(CurrentUserId(), flexDiskServer);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Get Flex Disk Server nested in the WebMessage's tag
        /// </summary>
        [HttpGet("{flexDiskServerId}")]
        public WebMessage GetFlexDiskServer([FromRoute] string flexDiskServerId)        
        {
            WebMessage message = CreateSuccessMessage();
            try
            {
                // The server entity is returned as is, not wrapped in the FlexDiskServerProxy used
                // by the list action.
                message.Tag = _flexDiskServerManager.GetById(CurrentUserId(), flexDiskServerId);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;            
        }

        /// <summary>
        /// Get all FlexDisk Servers
        /// </summary>
        [HttpGet("")]
        public WebMessage GetFlexDiskServers([FromQuery] string searchTerm, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord) //rows, page, sidx, and sord
        {
            WebMessage message = CreateSuccessMessage();
            try
            {
                long pageCount;
                // Missing paging values become 0 through default(int); the manager reports
                // pageCount, which is later passed to WrapGridResults along with the raw nullable
                // rows and page.
                IList<FlexDiskServer> flexDiskServerList = _flexDiskServerManager.GetAll(CurrentUserId(), new QueryFilter{ CurrentPage = page ?? default(int), ItemsPerPage = rows ?? default(int), SortBy = sidx, SortOrder = sord, SearchTerm = searchTerm }, out pageCount);

                // Listing servers has a side effect: when no servers are stored at all, a default
                // server for this machine's FQDN on port 4443 is saved and returned in its place.
                IList<FlexDiskServer> allFlexDiskServers = _prouDatabaseManager.GetAll<FlexDiskServer>(null);
                if (allFlexDiskServers.Count == 0)
                {
                    // no FlexDisk server - so add the default for the local fqdn
                    FlexDiskServer defaultFlexDisk = new FlexDiskServer() { Address = EnvironmentUtility.Fqdn, Name = EnvironmentUtility.Fqdn, Port = 4443 };
                    // Update is used to insert the new record as well as to save changes; the
                    // returned list is replaced so the caller sees the default even though the
                    // paged query ran before it existed.
                    _flexDiskServerManager.Update(CurrentUserId(), defaultFlexDisk);
                    flexDiskServerList = new List<FlexDiskServer> { defaultFlexDisk };
                }
                else if (!allFlexDiskServers.Any(x => x.Address == EnvironmentUtility.Fqdn))
                {
                    // we have a list of servers - but if local fqdn is not present within the list - need to add it.

                    FlexDiskServer localhostServer = allFlexDiskServers.Where(x => x.Address.Equals("localhost", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    // Only the first server whose address equals "localhost" in any casing is
                    // taken. For example, with stored servers "LocalHost" and "srv2" and no FQDN
                    // entry, the "LocalHost" record is renamed to the FQDN and keeps its port.
                    if (localhostServer == null)
                    {
                        FlexDiskServer defaultFlexDisk = new FlexDiskServer() { Address = EnvironmentUtility.Fqdn, Name = EnvironmentUtility.Fqdn, Port = 4443 };
                        // With no localhost entry, a new FQDN record on port 4443 is added next to
                        // the existing servers.
                        _flexDiskServerManager.Update(CurrentUserId(), defaultFlexDisk);
                    }
                    else
                    {
                        localhostServer.Address = EnvironmentUtility.Fqdn;
                        localhostServer.Name = EnvironmentUtility.Fqdn;
                        // flexDiskServerList is not refreshed in this branch, so this response
                        // still shows the page fetched before the add or rename; the change
                        // appears on the next listing.
                        _flexDiskServerManager.Update(CurrentUserId(), localhostServer);
                    }
                }

                // wrap the servers in FlexDisk proxies for the grid
                message.Tag = WrapGridResults(flexDiskServerList.Select(x => new FlexDiskServerProxy(x)).ToList(), rows, page, pageCount);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Get FlexDisk session info
        /// </summary>
        [HttpGet("session")]
        public WebMessage GetFlexDiskSession() 
        {
            WebMessage message = CreateSuccessMessage();
            try
            {
                message.Tag = _flexDiskManager.Web(null).Get.WebSession();
            }
            catch (Exception ex)
            {
                // As in GetConfig, a failure reading the session is hidden while
                // HideFlexDiskManagement is set, and the success message goes back without a Tag.
                if(!_hostProuSettings.Miscellaneous.HideFlexDiskManagement)
                {
                    message = CreateErrorMessage(String.Format("GetFlexDiskSession Error: {0}", ex));
                }                
            }
            return message;
        }

        /// <summary>
        /// Retrieve if the Host Credentials are present on the FlexDisk Server
        /// </summary>
        /// <param name="flexDiskServerId"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("{flexDiskServerId}/vc/{id}/hostcredentials")]
        public WebMessage GetVcHostCredentials([FromRoute] string flexDiskServerId, [FromRoute] string id)
        {
            WebMessage message = CreateSuccessMessage();
            try
            {
                // The credentials object returned by the module is changed in place; clearing
                // Password before it goes into the Tag keeps the password value out of the
                // response while the other fields are still shown.
                IHostCredentials virtualCenters = _flexDiskManager.Web(null).Get.VirtualCenterHostCredentials(id);
                virtualCenters.Password = null;
                message.Tag = virtualCenters;
            }
            catch (Exception ex)
            {
                // The error text is the exception's full ToString output prefixed with the action
                // name.
                message = CreateErrorMessage(String.Format("GetVcHostCredentials Error: {0}", ex));
            }

            return message;
        }

        /// <summary>
        /// Retrieve Virtual Centers from FlexDisk Server
        /// </summary>
        /// <param name="flexDiskServerId"></param>
        /// <returns></returns>
        [HttpGet("{flexDiskServerId}/vc")]
        public WebMessage GetVcs([FromRoute] string flexDiskServerId)
        {
            // The stopwatch spans the module call and the Tag assignment; the first reading is
            // taken right after VirtualCenters returns, so the log line can split the module call
            // from the total.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            WebMessage message = CreateSuccessMessage();
            try
            {
                // HideFlexDiskManagement is passed into the module call, but errors here are
                // reported whatever that flag says, unlike the Horizon read.
                var virtualCenters = _flexDiskManager.Web(null).Get.VirtualCenters(_hostProuSettings.Miscellaneous.HideFlexDiskManagement);
                var virtualCentersTime = stopwatch.ElapsedMilliseconds;
                
                message.Tag = virtualCenters;
                
                stopwatch.Stop();
                Logger.Debug($"[PERF] FlexDiskController.GetVcs - Total: {stopwatch.ElapsedMilliseconds}ms | VirtualCentersCall: {virtualCentersTime}ms");
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // Only the exception message is logged, at debug level, before the usual error
                // message is built.
                Logger.Debug($"[PERF] FlexDiskController.GetVcs - Total: {stopwatch.ElapsedMilliseconds}ms | Error: {ex.Message}");
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        /// <summary>
        /// Returns the Horizon credential list from the FlexDisk module and, when a cluster
        /// configuration exists, shortens each entry's AssignedFlexDiskHosts by stripping the
        /// tokens that all of its hosts share, so only the parts that differ remain.
        /// </summary>
        [HttpGet("{flexDiskServerId}/horizon")]
        public WebMessage GetHorizonCredentials([FromRoute] string flexDiskServerId)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            WebMessage message = CreateSuccessMessage();
            try
            {
                var horizonCredentials = _flexDiskManager.Web(null).Get.HorizonCredentials(_hostProuSettings.Miscellaneous.HideFlexDiskManagement);
                var horizonCredentialsTime = stopwatch.ElapsedMilliseconds;
                
                if (horizonCredentials != null)
                {
                    // GroupedNodeAddresses is only tested for null here; its contents are not
                    // read, it only gates the shortening below.
                    var groupedNodeAddresses = _clusterProuSettings?.ClusterConfiguration?.GroupedNodeAddresses;
                    if (groupedNodeAddresses != null)
                    {
                        foreach (var horizon in horizonCredentials)
                        {
                            // AssignedFlexDiskHosts is split on commas, the separator
                            // PostHorizonCredentials writes; an entry with a single host is left
                            // as it is.
                            var clusterHosts = horizon.AssignedFlexDiskHosts.Split(',');

                            if (clusterHosts.Count() > 1)
                            {
                                // Each host is turned into a token list by
                                // ClusterController.TokenizeURL, and the loops below compare these
                                // lists position by position.
                                var listsOfTokens = clusterHosts.Select(a => ClusterController.TokenizeURL(a)).ToList();

                                // Leading tokens are dropped while every list still has tokens and
                                // all lists start with the same one; the All(a.Any()) check stops
                                // the loop before First() could run on an empty list.
                                while (listsOfTokens.All(a => a.Any()) && listsOfTokens.All(a => a.First() == listsOfTokens[0].First()))
                                {
                                    listsOfTokens = listsOfTokens.Select(a => a.Skip(1).ToList()).ToList();
                                }

                                // Same trimming from the end. Example: lists [A,B,C] and [D,B,C]
                                // have differing first tokens, so nothing is stripped from the
                                // front, and B then C are dropped from the end, leaving [A] and
                                // [D]. If all hosts tokenize identically, the first loop empties
                                // every list and the result holds only separators.
                                while (listsOfTokens.All(a => a.Any()) && listsOfTokens.All(a => a.Last() == listsOfTokens[0].Last()))
                                {
                                    listsOfTokens = listsOfTokens.Select(a => a.Take(a.Count() - 1).ToList()).ToList();
                                }
                                // Tokens are rejoined with no separator and hosts with ", ", so
                                // the stored comma list comes back as a shorter display string;
                                // only the returned objects change, and this action does not write
                                // them back.
                                horizon.AssignedFlexDiskHosts = listsOfTokens.Select(a => a.JoinToString("")).JoinToString(", ");
                            }
                        }
                    }
                }
                // Cluster processing time is the elapsed total minus the module call time, read
                // before the Tag is set.
                var clusterProcessingTime = stopwatch.ElapsedMilliseconds - horizonCredentialsTime;
                
                message.Tag = horizonCredentials;
                
                stopwatch.Stop();
                Logger.Debug($"[PERF] FlexDiskController.GetHorizonCredentials - Total: {stopwatch.ElapsedMilliseconds}ms | HorizonCall: {horizonCredentialsTime}ms | ClusterProcessing: {clusterProcessingTime}ms");
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                Logger.Debug($"[PERF] FlexDiskController.GetHorizonCredentials - Total: {stopwatch.ElapsedMilliseconds}ms | Error: {ex.Message}");
                
                // As in GetConfig, while HideFlexDiskManagement is set a failure returns the
                // success message with no Tag.
                if (!_hostProuSettings.Miscellaneous.HideFlexDiskManagement)
                {
                    message = CreateErrorMessage(ex);
                }
            }

            return message;
        }
                

        /// <summary>
        /// Post FlexDisk Server
        /// </summary>
        [HttpPost("")]
        public WebMessage PostFlexDiskServer([FromBody] FlexDiskServer flexDiskServer)
        {
            WebMessage message = CreateSuccessMessage();
            try
            {
                // Update both creates and saves records, and whatever it returns is sent back in
                // the Tag.
                message.Tag = _flexDiskServerManager.Update(CurrentUserId(), flexDiskServer);
            }
            catch (EntityValidationException ex)
            {
                // Validation failures get an invalid-form message whose Tag holds the individual
                // validation exceptions; this catch must come before the general one, since C#
                // rejects a specific catch placed after catch(Exception).
                message = CreateInvalidFormMessage(ex.Message);
                message.Tag = ex.Exceptions;
            }
            catch(Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        ///     Set the Authentication method and the vCenter credentials based on the parameters
        /// </summary>
        /// <param name="flexDiskServerId">Id of the FlexDisk Server</param>
        /// <param name="flexDiskVcCredentials">Parameter container for passing in the settings</param>
        /// <returns></returns>
        [HttpPost("{flexDiskServerId}/vc")]
        public WebMessage PostVc([FromRoute] string flexDiskServerId, [FromBody] FlexDiskVcCredentials flexDiskVcCredentials)
        {
            WebMessage message = CreateSuccessMessage("vCenter Credentials have been updated.");
            try
            {
                // Only a CredentialType that matches "view" through EqualsIc goes to
                // ViewCredentials; every other value, unknown ones included, is saved as virtual
                // center credentials with the same five fields.
                if (flexDiskVcCredentials.CredentialType.EqualsIc("view"))
                {
                    _flexDiskManager.Web(null).Post.ViewCredentials(flexDiskVcCredentials.Id, flexDiskVcCredentials.Host, flexDiskVcCredentials.Port, flexDiskVcCredentials.User, flexDiskVcCredentials.Password);
                }
                else
                {
                    _flexDiskManager.Web(null).Post.VirtualCenter(flexDiskVcCredentials.Id, flexDiskVcCredentials.Host, flexDiskVcCredentials.Port, flexDiskVcCredentials.User, flexDiskVcCredentials.Password);
                }
            }
            catch(Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Updates the Host Credentials
        /// </summary>
        [HttpPost("{flexDiskServerId}/vc/{id}/hostcredentials")]
        public WebMessage PostVcHostCredentials([FromRoute] string flexDiskServerId, [FromRoute] string id, [FromBody] FlexDiskHostCredentials flexDiskHostCredentials)
        {
            WebMessage message = CreateSuccessMessage("Host Credentials have been updated.");
            try
            {
                // The whole posted body is handed on unchanged, keyed by the route id.
                _flexDiskManager.Web(null).Post.VirtualCenterHostCredentials(id, flexDiskHostCredentials);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Adds or updates a Horizon entry: the text fields are trimmed, the host is checked
        /// against the stored entries, and AssignedFlexDiskHosts is filled from the cluster site
        /// before the entry is posted to the module.
        /// </summary>
        [HttpPost("{flexDiskServerId}/horizon")]
        public WebMessage PostHorizonCredentials([FromRoute] string flexDiskServerId, [FromBody] FlexDiskHorizonCredentials flexDiskHorizonCredentials)
        {
            WebMessage message = CreateSuccessMessage("Horizon Credentials have been added/updated.");
            try
            {
                // Encrypted picks the wording, true giving "updated" and false "added"; the
                // message created above is always replaced before any work is done.
                if (flexDiskHorizonCredentials.Encrypted)
                {
                    message = CreateSuccessMessage("Horizon Credentials have been updated.");
                }
                else
                {
                    message = CreateSuccessMessage("Horizon Credentials have been added.");
                }              

                // Trimming happens before the duplicate check, so " host1 " and "HOST1" both match
                // a stored "host1"; a null in any of these four fields throws here and comes back
                // as an error message.
                flexDiskHorizonCredentials.Host = flexDiskHorizonCredentials.Host.Trim();
                flexDiskHorizonCredentials.User = flexDiskHorizonCredentials.User.Trim();
                flexDiskHorizonCredentials.Password = flexDiskHorizonCredentials.Password.Trim();
                flexDiskHorizonCredentials.Domain = flexDiskHorizonCredentials.Domain.Trim();

                // one last check on the host - for duplicates
                var horizonList = _flexDiskManager.Web(null).Get.HorizonCredentials(false);
                // Hosts are compared case-insensitively against all stored brokers, including
                // hidden ones, since false is passed for the hide flag. The broker being updated
                // (the same Id) is not counted, so it may keep its host.
                if (horizonList.Any(c => c.Id != flexDiskHorizonCredentials.Id && c.Host.Equals(flexDiskHorizonCredentials.Host, StringComparison.InvariantCultureIgnoreCase)))
                {
                    throw new Exception("Duplicate host found: '" + flexDiskHorizonCredentials.Host + "' is already in the list");
                }

                var clusterSite = flexDiskHorizonCredentials.ClusterSite;
                // Looks up the posted ClusterSite in the grouped node addresses; a null result,
                // whether from missing cluster settings, a missing configuration or a null entry,
                // leaves the local FQDN as the only assigned host.
                var clusterServers = _clusterProuSettings?.ClusterConfiguration?.GroupedNodeAddresses?[clusterSite];

                if (clusterServers == null)
                {
                    Logger.Debug("FlexDisk Module AssignedFlexDiskHosts, default: " + EnvironmentUtility.Fqdn);
                    flexDiskHorizonCredentials.AssignedFlexDiskHosts = EnvironmentUtility.Fqdn;
                }
                else
                {
                    // Each cluster address is reduced by ParseServerNameFromUri and the results
                    // are joined with "," and no spaces, which is the list GetHorizonCredentials
                    // later splits and shortens.
                    string assignedFlexDiskHosts = clusterServers.Select(x => x.ParseServerNameFromUri()).JoinToString(",");
                    Logger.Debug("FlexDisk Module AssignedFlexDiskHosts, assignedFlexDiskHosts: " + assignedFlexDiskHosts);
                    flexDiskHorizonCredentials.AssignedFlexDiskHosts = assignedFlexDiskHosts;
                }

                // The entry is posted with its trimmed fields and its computed host list; a
                // duplicate host never reaches this call because of the throw above.
                _flexDiskManager.Web(null).Post.HorizonHostCredentials(flexDiskHorizonCredentials);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }
    }
}
