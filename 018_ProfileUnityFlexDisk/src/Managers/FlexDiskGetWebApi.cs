/*
 * Reads FlexDisk data from a web API, for disks, mounts, events, datastores, hosts, pools, tasks
 * and credentials. Most public methods open their own client from GetWebClient inside a using
 * block and download a path under /api. They parse the JSON into proxy classes and return those as
 * the public interfaces. Each body runs as a lambda passed to SafeExec together with the calling
 * method's name. List methods copy paging and sorting from IResultsFilter into the query string,
 * and several re-sort the page locally with the string form of OrderBy. Methods that must return a
 * count or build a list write into locals captured by the lambda and read them after SafeExec
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.FlexDisk.Proxies;
using ProfileUnity.Public.Interfaces;
using System.Globalization;
using System.Net;
using ProfileUnity.Public.Utility.Web;

namespace ProfileUnity.FlexDisk.Managers
{
    /// <summary>
    /// The GET side of the FlexDisk client. MethodType reports the verb, and the rest of the
    /// request plumbing (GetWebClient, SafeExec) comes from FlexDiskMethodWebApi.
    /// </summary>
    internal class FlexDiskGetWebApi : FlexDiskMethodWebApi, IFlexDiskGetWebApi
    {
        public IList<IAssignee> AllAssignees(IResultsFilter resultsFilter)
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    string uri = "/api/assignees";

                    // Parses into the concrete AssigneeProxy list, then ToList<IAssignee> upcasts
                    // each element into a new list typed by the interface.
                    var assignees = webClient.DownloadString(uri).ParseJson<IList<AssigneeProxy>>();

                    return assignees.ToList<IAssignee>();
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public IList<IDatastore> AllDatastores(string vcId = null)
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    string uri;
                    // Sets the query string before the path is chosen, so the first request always
                    // carries updateDsCache=true, whether or not a vCenter id is given.
                    webClient.QueryString = new NameValueCollection
                    {
                        {"updateDsCache", "true"}
                    };
                    // A null vcId asks for datastores across all vCenters; otherwise the id is
                    // concatenated into the path as given, e.g. vcId "vc1" gives
                    // "/api/vcs/vc1/datastores".
                    if (vcId == null)
                    {
                        uri = "/api/datastores";
                    }
                    else
                    {
                        uri = "/api/vcs/" + vcId + "/datastores";
                    }

                    IList<DatastoreProxy> datastoreProxy = webClient.DownloadString(uri).ParseJson<IList<DatastoreProxy>>();

                    //If we didn't get anything at all, try once more to be safe.  Datastore should never come back empty
                    if (datastoreProxy.Count == 0)
                    {
                        // Clearing the query string makes the retry go out without updateDsCache,
                        // to the same path the first request used.
                        webClient.QueryString.Clear();
                        if (vcId == null)
                        {
                            uri = "/api/datastores";
                        }
                        else
                        {
                            uri = "/api/vcs/" + vcId + "/datastores";
                        }

                        // Only one retry is made; if it also returns an empty list, the caller
                        // gets that empty list.
                        datastoreProxy = webClient.DownloadString(uri).ParseJson<IList<DatastoreProxy>>();
                    }

                    return datastoreProxy.ToList<IDatastore>();
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public IList<IApplicationInUse> Applications(IResultsFilter resultsFilter)
        {
            // Declared outside the lambda because SafeExec's result is not used here; the lambda
            // fills this list, and the method returns it after sorting.
            IList<IApplicationInUse> appsInUse = new List<IApplicationInUse>();

            SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    #region Assignments
                    string assignmentsUri = "/api/assignments";
                    // Assignments are fetched only to test whether any exist; their contents are
                    // not read further.
                    IList<AssignmentProxy> assignmentsProxy = webClient.DownloadString(assignmentsUri).ParseJson<IList<AssignmentProxy>>();

                    //If we have no assignments, bail out
                    if (assignmentsProxy.Count <= 0)
                        return;
                    #endregion

                    #region Mounts
                    var uri = "/api/mounts";
                    // The assignments request went out with the client's query string as it came
                    // from GetWebClient; only the mounts request gets the paging and sort values.
                    webClient.QueryString = new NameValueCollection
                            {
                                {"PageNumber", resultsFilter.PageNumber.ToString(CultureInfo.InvariantCulture)},
                                {"NumPerPage", resultsFilter.NumPerPage.ToString(CultureInfo.InvariantCulture)},
                                {"SortField", resultsFilter.SortField},
                                {"SortOrder", resultsFilter.SortOrder},
                            };
                    IList<MountProxy> mountsProxy = webClient.DownloadString(uri).ParseJson<IList<MountProxy>>();

                    // Each mount becomes one ApplicationInUse. The disk tag is used as the
                    // application id, and the path, user and VM name are copied unchanged.
                    foreach (var mount in mountsProxy)
                    {
                        appsInUse.Add(new ApplicationInUse
                        {
                            ApplicationId = mount.DiskTag,
                            DiskPath = mount.DiskPath,
                            Username = mount.UserName,
                            VmName = mount.VmName
                        });
                    }
                    #endregion
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            // Re-sorts the page in memory with a string expression, e.g. SortField "VmName" and
            // SortOrder "desc" give "VmName desc". SortField must therefore name an
            // ApplicationInUse property.
            return appsInUse.OrderBy(resultsFilter.SortField + " " + resultsFilter.SortOrder).ToList();
        }

        public IList<IAssignee> Assignees(string diskId, IResultsFilter resultsFilter)
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    // The disk id is placed into the path through the F extension. The result list
                    // is not paged even though a filter is passed.
                    string uri = "/api/disks/{0}/assignees".F(diskId);

                    var assignees = webClient.DownloadString(uri).ParseJson<IList<AssigneeProxy>>();

                    return assignees.ToList<IAssignee>();
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public IList<IDatastore> Datastores(string hostId)
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    // Lists the datastores of one host through its vihosts path, whereas
                    // AllDatastores works per vCenter or across all of them.
                    string uri = "/api/vihosts/{0}/datastores".F(hostId);

                    var datastoresProxy = webClient.DownloadString(uri).ParseJson<IList<DatastoreProxy>>();

                    return datastoresProxy.ToList<IDatastore>();
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public IDisk<IVirtualMachine, IMount, ILink, IDiskMirror> Disk(string diskId)
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    // The disk id is appended to the path as given; the single disk is parsed
                    // straight into a DiskProxy and returned through the generic disk interface.
                    string uri = "/api/disks/" + diskId;

                    var disk = webClient.DownloadString(uri).ParseJson<DiskProxy>();

                    return disk;
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public IDiskInfo DiskInfo(string kind = null)
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    var uri = "/api/disks/info";
                    // The HostVm.Kind parameter is added to the client's existing query string
                    // rather than a new collection, and only when a kind is given.
                    if (kind != null)
                    {
                        webClient.QueryString.Add("HostVm.Kind", kind);
                    }
                    var diskInfo = webClient.DownloadString(uri).ParseJson<DiskInfoProxy>();

                    return diskInfo;
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public IList<IDisk<IVirtualMachine, IMount, ILink, IDiskMirror>> Disks(IResultsFilter resultsFilter, string kind = null)
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    var uri = "/api/disks";
                    // Unlike Applications, this request also sends FilterText, so filtering is
                    // done by the server; the returned page is not re-sorted locally.
                    webClient.QueryString = new NameValueCollection
                    {
                        {"PageNumber", resultsFilter.PageNumber.ToString(CultureInfo.InvariantCulture)},
                        {"NumPerPage", resultsFilter.NumPerPage.ToString(CultureInfo.InvariantCulture)},
                        {"SortField", resultsFilter.SortField},
                        {"SortOrder", resultsFilter.SortOrder},
                        {"FilterText", resultsFilter.FilterText},
                    };
                    if (kind != null)
                    {
                        // Added after the collection is built, so a null kind leaves HostVm.Kind
                        // out of the request entirely.
                        webClient.QueryString.Add("HostVm.Kind", kind);
                    }
                    var disks = webClient.DownloadString(uri).ParseJson<List<DiskProxy>>();

                    return disks.Cast<IDisk<IVirtualMachine, IMount, ILink, IDiskMirror>>().ToList();
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public IList<IDisk<IVirtualMachine, IMount, ILink, IDiskMirror>> DiskSearch(IResultsFilter resultsFilter, IList<string> fields, IList<string> values, string kind, out int totalCount)
        {
            var result = SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    // Fields and values are each joined with commas and paired by position. For
                    // example, fields ["Name","Kind"] with values ["a","b"] send
                    // properties=Name,Kind and values=a,b, so both lists need the same order and
                    // length.
                    webClient.QueryString = new NameValueCollection
                    {
                        {"PageNumber", resultsFilter.PageNumber.ToString(CultureInfo.InvariantCulture)},
                        {"NumPerPage", resultsFilter.NumPerPage.ToString(CultureInfo.InvariantCulture)},
                        {"SortField", resultsFilter.SortField},
                        {"SortOrder", resultsFilter.SortOrder},
                        {"properties", String.Join(",",fields)},
                        {"values", String.Join(",",values)},
                    };

                    // An empty kind gives "/api/disks/search"; kind "x" gives
                    // "/api/disks/x/search".
                    string uri = "/api/disks/" + (kind.IsEmpty() ? "" : kind + "/") + "search";

                    var diskStr = webClient.DownloadString(uri);

                    // The search response is an object holding a page of disks and an overall
                    // count, parsed through the private FlexDiskSearchResults class below.
                    FlexDiskSearchResults results = diskStr.ParseJson<FlexDiskSearchResults>();
                    return results;
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            // The count comes from the server's TotalCount, so it covers all matches, not just the
            // disks on this page.
            totalCount = result.TotalCount;
            // The page is sorted again in memory by the same field and order sent to the server,
            // with the same "field order" string form used by the other list methods.
            return result.Disks.Cast<IDisk<IVirtualMachine, IMount, ILink, IDiskMirror>>().ToList().OrderBy(resultsFilter.SortField + " " + resultsFilter.SortOrder).ToList();
        }

        public IList<IEvent> Events(IResultsFilter resultsFilter, DateTime startTime, out int totalCount)
        {
            // Filled inside the lambda and read after SafeExec, because the method returns both
            // the list and the total through its out parameter.
            EventResponseProxy events = null;

            SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    var uri = "/api/events";
                    // StartTime uses the round-trip "O" format, which keeps fractional seconds and
                    // the DateTime kind or offset so the server gets the exact instant.
                    webClient.QueryString = new NameValueCollection
                    {
                        {"StartTime", startTime.ToString("O")},
                        {"PageNumber", resultsFilter.PageNumber.ToString(CultureInfo.InvariantCulture)},
                        {"NumPerPage", resultsFilter.NumPerPage.ToString(CultureInfo.InvariantCulture)},
                        {"SortField", resultsFilter.SortField},
                        {"SortOrder", resultsFilter.SortOrder},
                    };
                    var eventsStr = webClient.DownloadString(uri);
                    events = eventsStr.ParseJson<EventResponseProxy>();
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            // TotalEvents from the response becomes the out count; EventList holds only the
            // requested page.
            totalCount = events.TotalEvents;
            return events.EventList.Cast<IEvent>().ToList().OrderBy(resultsFilter.SortField+" "+ resultsFilter.SortOrder).ToList();
        }

        public IList<IEvent> EventSearch(IResultsFilter resultsFilter, DateTime startTime, IList<string> fields, IList<string> values)
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    var uri = "/api/events/search";
                    // Same pairing rule as DiskSearch: properties and values are comma-joined and
                    // matched by position. This search also carries the StartTime lower bound.
                    webClient.QueryString = new NameValueCollection
                    {
                        {"StartTime", startTime.ToString("O")},
                        {"PageNumber", resultsFilter.PageNumber.ToString(CultureInfo.InvariantCulture)},
                        {"NumPerPage", resultsFilter.NumPerPage.ToString(CultureInfo.InvariantCulture)},
                        {"SortField", resultsFilter.SortField},
                        {"SortOrder", resultsFilter.SortOrder},
                        {"properties", string.Join(",", fields)},
                        {"values", string.Join(",", values)},
                    };
                    var events = webClient.DownloadString(uri).ParseJson<List<EventProxy>>();

                    // The response is a plain list with no total, so callers of EventSearch get no
                    // overall count.
                    return events.Cast<IEvent>().ToList().OrderBy(resultsFilter.SortField + " " + resultsFilter.SortOrder).ToList();
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public IFlexDiskConfig FlexDiskConfig()
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    string uri = "/api/config";

                    // The configuration is returned as the parsed FlexDiskConfigProxy itself,
                    // typed as IFlexDiskConfig.
                    var flexDiskConfig = webClient.DownloadString(uri).ParseJson<FlexDiskConfigProxy>();

                    return flexDiskConfig;
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public IList<IHost> Hosts()
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    string uri = "/api/vihosts";

                    var hosts = webClient.DownloadString(uri).ParseJson<IList<HostProxy>>();

                    return hosts.ToList<IHost>();
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public IList<ILink> Links(string diskId, IResultsFilter resultsFilter)
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {                    
                    // Sends paging and sort values for the disk's links but no FilterText; the
                    // result is not re-sorted locally.
                    webClient.QueryString = new NameValueCollection
                    {
                        {"PageNumber", resultsFilter.PageNumber.ToString(CultureInfo.InvariantCulture)},
                        {"NumPerPage", resultsFilter.NumPerPage.ToString(CultureInfo.InvariantCulture)},
                        {"SortField", resultsFilter.SortField},
                        {"SortOrder", resultsFilter.SortOrder},
                    };
                    string uri = "/api/disks/{0}/links".F(diskId);

                    var links = webClient.DownloadString(uri).ParseJson<List<LinkProxy>>();

                    return links.Cast<ILink>().ToList();
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public ILinkInfo LinksInfo(string diskId)
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    // Fetches the summary for one disk's links, the counterpart of Links for the
                    // same disk id.
                    string uri = "/api/disks/{0}/links/info".F(diskId);

                    var linksInfo = webClient.DownloadString(uri).ParseJson<LinkInfoProxy>();

                    return linksInfo;
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public IMountInfo MountInfo()
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    var uri = "/api/mounts/info";

                    var mountInfo = webClient.DownloadString(uri).ParseJson<MountInfoProxy>();

                    return mountInfo;
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public IList<IMount> Mounts(IResultsFilter resultsFilter, out int totalCount)
        {
            // Both locals are filled inside the lambda so the list and the total can be returned
            // after SafeExec.
            List<MountProxy> mounts = null;
            MountInfoProxy mountInfo = null;
            SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    var uri = "/api/mounts";
                    // FilterText is sent here, so the server filters the mounts before paging.
                    webClient.QueryString = new NameValueCollection
                    {
                        {"PageNumber", resultsFilter.PageNumber.ToString(CultureInfo.InvariantCulture)},
                        {"NumPerPage", resultsFilter.NumPerPage.ToString(CultureInfo.InvariantCulture)},
                        {"SortField", resultsFilter.SortField},
                        {"SortOrder", resultsFilter.SortOrder},
                        {"FilterText", resultsFilter.FilterText},
                    };
                    var mountsStr = webClient.DownloadString(uri);
                    mounts = mountsStr.ParseJson<List<MountProxy>>();


                    // The second request reuses the same client without resetting its query
                    // string. Its TotalCount then supplies the total for the out parameter.
                    var mountInfoStr = webClient.DownloadString("/api/mounts/info");
                    mountInfo = mountInfoStr.ParseJson<MountInfoProxy>();
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            // For example, with NumPerPage 25 the list holds at most one page of 25, while
            // totalCount reports the full number from the info endpoint.
            totalCount = mountInfo.TotalCount;
            return mounts.Cast<IMount>().ToList().OrderBy(resultsFilter.SortField + " " + resultsFilter.SortOrder).ToList();
        }

        public IList<IPool> Pools()
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    string uri = "/api/pools";

                    // Returns every pool in one call, with no paging or sort parameters.
                    var pools = webClient.DownloadString(uri).ParseJson<IList<PoolProxy>>();

                    return pools.ToList<IPool>();
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public IList<IFlexDiskTask> Tasks(IResultsFilter resultsFilter)
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    // The filter's page values are ignored: PageNumber 1 with NumPerPage
                    // Int32.MaxValue asks for every task in one page. Only the sort field and
                    // order are taken from the filter.
                    webClient.QueryString = new NameValueCollection
                    {
                        {"PageNumber", 1.ToString(CultureInfo.InvariantCulture)},
                        {"NumPerPage", Int32.MaxValue.ToString(CultureInfo.InvariantCulture)},
                        {"SortField", resultsFilter.SortField},
                        {"SortOrder", resultsFilter.SortOrder},
                    };
                    string uri = "/api/tasks";

                    // Parsed into FlexDiskTask itself rather than a proxy type, then returned as a
                    // new list typed by the interface.
                    var tasks = webClient.DownloadString(uri).ParseJson<IList<FlexDiskTask>>();

                    return tasks.ToList<IFlexDiskTask>();
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public IViewCredentials ViewCredentials()
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    string uri = "/api/viewservers";

                    var viewServers = webClient.DownloadString(uri).ParseJson<IList<ViewProxy>>();

                    // Only the first configured view server is returned. An empty list yields a
                    // new ViewProxy instead of null, so callers always receive an object.
                    return viewServers.Count > 0 ? viewServers[0] : new ViewProxy();
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        public IHostCredentials VirtualCenterHostCredentials(string vcId)
        {
            // Captured by the lambda and returned after SafeExec, so the method returns whatever
            // the lambda assigned.
            IHostCredentials hostCredentials = null;
            SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    // The vCenter id is concatenated into the path as given; for vcId "vc1" this
                    // is "/api/vcs/vc1/hostcredentials".
                    string uri = "/api/vcs/" + vcId + "/hostcredentials";

                    var hostCreds = webClient.DownloadString(uri);

                    hostCredentials = hostCreds.ParseJson<HostCredentialsProxy>();

                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            return hostCredentials;
        }

        public IList<IVcCredentials> VirtualCenters(bool hideFlexDiskManagement)
        {
            // Starts as an empty list and is filled by AddRange inside the lambda, so the caller
            // gets an empty list unless the lambda adds to it.
            List<VcCredentialsProxy> vcs = new List<VcCredentialsProxy>();
            SafeExec(() =>
            {
                // Passes the flag through to GetWebClient; this method does not read it itself.
                using (var webClient = GetWebClient(hideFlexDiskManagement))
                {
                    string uri = "/api/vcs";

                    var virtualCenters = webClient.DownloadString(uri).ParseJson<IList<VcCredentialsProxy>>();
                    vcs.AddRange(virtualCenters);
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            return vcs.Cast<IVcCredentials>().ToList();
        }

        public IList<IHorizonCredentials> HorizonCredentials(bool hideFlexDiskManagement)
        {
            List<HorizonCredentialsProxy> horizon = new List<HorizonCredentialsProxy>();
            SafeExec(() =>
            {
                using (var webClient = GetWebClient(hideFlexDiskManagement))
                {
                    // Same endpoint as ViewCredentials, but all view servers are returned and
                    // parsed into HorizonCredentialsProxy instead of only the first.
                    string uri = "/api/viewservers";

                    var horizonServers = webClient.DownloadString(uri).ParseJson<IList<HorizonCredentialsProxy>>();
                    horizon.AddRange(horizonServers);
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            return horizon.Cast<IHorizonCredentials>().ToList();
        }

        public IList<IVirtualMachine> Vms()
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    // Requests the existing host VMs path and returns each parsed VM through
                    // IVirtualMachine.
                    string uri = "/api/hostvms/existing";

                    var virtualMachines = webClient.DownloadString(uri).ParseJson<IList<VirtualMachineProxy>>();

                    return virtualMachines.ToList<IVirtualMachine>();
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Nothing is downloaded here: a client is created and the cookie it reports through
        /// GetCookie is returned before the client is disposed.
        /// </summary>
        public global::System.Net.Cookie WebSession()
        {
            return SafeExec(() =>
            {
                using (var webClient = GetWebClient())
                {
                    return webClient.GetCookie();
                }
            }, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Overridden to report "GET" for every request made by this class.
        /// </summary>
        public override string MethodType
        {
            get
            {
                return "GET";
            }
        }


        /// <summary>
        /// Private shape of the disk search response, used only by DiskSearch to read the page of
        /// disks and the overall match count.
        /// </summary>
        private class FlexDiskSearchResults
        {
            public IList<DiskProxy> Disks { get; set; }
            public int TotalCount { get; set; }
        }
    }
}
