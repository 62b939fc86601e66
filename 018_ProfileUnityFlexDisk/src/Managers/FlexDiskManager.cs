/*
 * Controls the local FlexDisk Windows service, builds web API clients for registered FlexDisk
 * servers, and reports a heartbeat by probing the FlexDisk server whose address contains this
 * machine's FQDN. The manager looks up servers through the ProU database manager and takes their
 * credentials from the main database connection string. Each client it builds relays its events
 * back to the manager's own OnFail and OnSuccess events. The per-verb API objects share one base
 * class. That base class opens an authenticated cookie client for each call and wraps each call in
 * SafeExec, which raises events and turns HTTP error bodies into FlexDiskException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using GARRETEC.Public.Extensions;
using ProfileUnity.FlexDisk.Extensions;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Utility.Web;

namespace ProfileUnity.FlexDisk.Managers
{
    public class FlexDiskManager : IFlexDiskManager, IHeartBeat
    {
        private readonly ICommandFactory _commandFactory;
        private readonly IDatabaseProuSettings _databaseProuSettings;
        private readonly ILogManager _logManager;
        private readonly IMongoConnectionStringBuilder _mongoConnectionStringBuilder;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly IWindowsServiceManager _windowsServiceManager;
        private readonly IWebServiceManager _webServiceManager;
        /// <summary>
        /// Last matching, non-disabled server found by Pulse. It is kept between pulses, so a
        /// database outage or query error leaves the previous value in use.
        /// </summary>
        private FlexDiskServer _cachedFlexDiskServer;

        public int WebApiTimeoutInSeconds { get; set; } = 60;

        public FlexDiskManager(
        ILogManager logManager,
        IProuDatabaseManager prouDatabaseManager,
        IDatabaseProuSettings databaseProuSettings,
        IWebServiceManager webServiceManager,
        ICommandFactory commandFactory,
        IMongoConnectionStringBuilder mongoConnectionStringBuilder,
        IWindowsServiceManager windowsServiceManager)
        {
            _logManager = logManager;
            _prouDatabaseManager = prouDatabaseManager;
            _databaseProuSettings = databaseProuSettings;
            _commandFactory = commandFactory;
            _mongoConnectionStringBuilder = mongoConnectionStringBuilder;
            _webServiceManager = webServiceManager;
            _windowsServiceManager = windowsServiceManager;
            // Copied into each FlexDiskWebApi when it is created. Changing it later does not
            // affect clients that already exist.
            TimeoutInSeconds = 240;
        }

        public int TimeoutInSeconds { get; set; }

        public event EventHandler<FlexDiskMethodWebApiArg> OnFail;
        public event EventHandler<FlexDiskMethodWebApiArg> OnSuccess;

        public void RestartFlexDiskNtService()
        {
            _logManager.Info("Restarting FlexDisk Service.");
            // Stop waits until the service reports stopped and throws if it does not. When
            // stopping fails, the start is never attempted.
            StopFlexDiskNtService();
            StartFlexDiskNtService();
        }

        public void StartFlexDiskNtService()
        {
            _logManager.Info("Starting FlexDisk Service.");
            var flexDiskNtService = GetFlexDiskNtService();

            _windowsServiceManager.Start(flexDiskNtService.ServiceName);

            // Blocks for up to about 15 seconds, polling, and throws NtServiceOperationException
            // if the service never reports running.
            ThrowExceptionIfFlexDiskIsDown();
        }

        public void StopFlexDiskNtService()
        {
            _logManager.Info("Stopping FlexDisk Service.");
            var flexDiskNtService = GetFlexDiskNtService();

            _windowsServiceManager.Stop(flexDiskNtService.ServiceName);

            ThrowExceptionIfFlexDiskIsUp();
        }

        public bool GetFlexDiskRunningStatus()
        {
            _logManager.Info("Get FlexDisk Service running status.");
            var flexDiskNtService = GetFlexDiskNtService();
            // A missing service is reported as not running instead of raising an error.
            if (flexDiskNtService == null) return false;
            return flexDiskNtService.IsRunning;
        }

        public bool IsFlexDiskAutoStart()
        {
            var flexDiskNtService = GetFlexDiskNtService();
            if (flexDiskNtService == null) return false;
            return _windowsServiceManager.IsServiceAutoStart(flexDiskNtService.ServiceName);
        }

        //Set FlexDisk Windows service connection string
        public void UpdateFlexDiskServiceSettingsLocally()
        {
            _logManager.Info("Updating FlexDisk connection strings locally.");
            // Derives the FlexDisk connection from the main database connection. It keeps host and
            // credentials, points the database at "flexdisk" and authenticates against "admin".
            var databaseConnectionString = _databaseProuSettings.GetConnectionString();
            var mongoConnectionStringParams = _mongoConnectionStringBuilder.GetConnectionStringParams(databaseConnectionString);
            mongoConnectionStringParams.DatabaseName = "flexdisk";
            mongoConnectionStringParams.AuthenticationSource = "admin";

            // The built string is unescaped before it is handed to the service command.
            var flexDiskConnectionString = _mongoConnectionStringBuilder.BuildConnectionString(mongoConnectionStringParams).UnescapeUriString();

            // The command writes the connection string into the FlexDisk service configuration.
            // ExpectOutput is set before Run.
            _commandFactory
            .CreateFlexDiskServiceCommand()
            .SetDbConnectionString(flexDiskConnectionString)
            .ExpectOutput()
            .Run();
        }

        public IFlexDiskWebApi Web(string flexDiskServerId = null)
        {
            // With no id given, the first stored server is used. An empty server list raises
            // FlexDiskServerNotSetupException.
            if (flexDiskServerId.IsEmpty())
            {
                var flexDiskServer = _prouDatabaseManager.GetAll<FlexDiskServer>();

                if (flexDiskServer.Count < 1)
                {
                    throw new FlexDiskServerNotSetupException();
                }

                flexDiskServerId = flexDiskServer[0].Id;
            }

            var server = GetFlexDiskServer(flexDiskServerId);

            // Yields an HTTPS base address with the server's host, its port and a trailing slash,
            // so relative API paths resolve beneath it.
            var baseAddress = "https://{0}:{1}/".F(server.Address, server.Port);

            // The web API logs in with the same username and password as the main database
            // connection, with no domain.
            var databaseConnectionString = _databaseProuSettings.GetConnectionString();
            var mongoConnectionStringParams = _mongoConnectionStringBuilder.GetConnectionStringParams(databaseConnectionString);

            return Web(
            baseAddress, mongoConnectionStringParams.Username,
            mongoConnectionStringParams.Password.ToSecureString(), null);
        }

        public IFlexDiskWebApi Web(string baseAddress, string username, SecureString password, string domain)
        {
            var webApi = new FlexDiskWebApi
            {
                BaseAddress = baseAddress,
                Username = username,
                Password = password,
                Domain = domain,
                TimeoutInSeconds = TimeoutInSeconds,
                LogManager = _logManager
            };

            // Each verb object's events are wired to relay handlers, so a failure or success in
            // Get, Delete or Post surfaces on this manager's events with the manager as sender.
            webApi.Get.OnFail += GetOnFail;
            webApi.Delete.OnFail += GetOnFail;
            webApi.Post.OnFail += GetOnFail;

            webApi.Get.OnSuccess += GetOnSuccess;
            webApi.Delete.OnSuccess += GetOnSuccess;
            webApi.Post.OnSuccess += GetOnSuccess;

            return webApi;
        }

        public PulseState Pulse()
        {
            try
            {
                // The server list is read only while the database manager is running. Otherwise
                // the cached server from an earlier pulse is probed.
                if (_prouDatabaseManager.State == ManagerState.Running)
                {
                    var flexDiskServers = _prouDatabaseManager.GetAll<FlexDiskServer>();
                    if (flexDiskServers != null)
                    {
                        // Picks the first enabled server whose address contains this machine's
                        // FQDN. If none matches, the cache becomes null and the pulse reports
                        // Inactive.
                        _cachedFlexDiskServer = flexDiskServers.Where(x => x.Address.Contains(EnvironmentUtility.Fqdn) && !x.Disabled).FirstOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                // Lookup errors are only logged at debug level, so the probe below still runs
                // against whatever is cached.
                _logManager.Debug(ex, "Pulse: ");
            }

            if (_cachedFlexDiskServer != null)
            {
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.BaseAddress = $"https://{_cachedFlexDiskServer.Address}:{_cachedFlexDiskServer.Port}/";
                        // Any successful response from api/product counts as healthy. The body is
                        // not inspected.
                        wc.DownloadString("api/product");
                        return PulseState.Ok;
                    }
                }
                catch (Exception ex)
                {
                    //only log if failure is FlexDisk is managed
                    if (!_webServiceManager.MiscellaneousSettings.HideFlexDiskManagement)
                    {
                        _logManager.Debug("Failed to pulse FlexDisk server: {0}", ex.Message);
                        return PulseState.Failed;
                    }
                }
            }

            return PulseState.Inactive;
        }

        public string PulseId
        {
            get { return PulseElements.FlexDisk.GetName(); }
        }

        private INtService GetFlexDiskNtService()
        {
            // Finds the service by matching its executable path against the pattern,
            // case-insensitively, rather than by service name.
            return _windowsServiceManager.FindServiceByExecutablePath(new Regex("flexdiskservice.exe", RegexOptions.IgnoreCase));
        }

        private FlexDiskServer GetFlexDiskServer(string flexDiskServerId)
        {
            var flexDiskServer = _prouDatabaseManager.GetById<FlexDiskServer>(flexDiskServerId);

            if (null == flexDiskServer)
            {
                // Uses a plain Exception carrying the localized not-found message with the
                // requested id.
                throw new Exception(Res.WmFlexDiskServerNotFoundById.F(flexDiskServerId));
            }
            return flexDiskServer;
        }

        private void GetOnFail(object sender, FlexDiskMethodWebApiArg flexDiskMethodWebApiArg)
        {
            // Detaches this relay from the sender, so later failures from that verb object no
            // longer reach this manager's OnFail. The event is then re-raised with the manager as
            // sender.
            var webApiMethods = sender as IFlexDiskMethodWebApi;
            if (webApiMethods != null)
            {
                webApiMethods.OnFail -= GetOnFail;
            }

            //self unsubscribe

            OnFail?.Invoke(this, flexDiskMethodWebApiArg);
        }

        private void GetOnSuccess(object sender, FlexDiskMethodWebApiArg flexDiskMethodWebApiArg)
        {
            // On success the sender's failure relay is detached as well. Its success relay stays
            // attached, so later successes keep being relayed.
            var webApiMethods = sender as IFlexDiskMethodWebApi;
            if (webApiMethods != null)
            {
                webApiMethods.OnFail -= GetOnFail;
            }
            //self unsubscribe
            OnSuccess?.Invoke(this, flexDiskMethodWebApiArg);
        }

        private void ThrowExceptionIfFlexDiskIsDown(int secondsToWait = 15)
        {
            _logManager.Info("Waiting {0} seconds to see if FlexDisk service is running.", secondsToWait);
            // The deadline is checked after each status check and polls run every two seconds.
            // With 15 seconds this gives checks at about 0, 2, …, 16 seconds, and the one past the
            // deadline throws, so roughly nine checks in total.
            DateTime endTime = DateTime.Now.AddSeconds(secondsToWait);
            while (true)
            {
                var nasService = GetFlexDiskNtService();
                if (nasService.IsRunning)
                {
                    _logManager.Info("Verified FlexDisk service is running.", secondsToWait);
                    break;
                }

                if (DateTime.Now > endTime)
                {
                    throw new NtServiceOperationException("FlexDisk failed to startup.  Manual intervention may be needed.");
                }

                Thread.Sleep(TimeSpan.FromSeconds(2));
            }
        }

        private void ThrowExceptionIfFlexDiskIsUp(int secondsToWait = 30)
        {
            _logManager.Info("Waiting {0} seconds to see if FlexDisk service has stopped.", secondsToWait);
            // Same polling scheme as the start check but with a 30-second deadline, giving roughly
            // sixteen checks before NtServiceOperationException.
            DateTime endTime = DateTime.Now.AddSeconds(secondsToWait);
            while (true)
            {
                var flexDiskNtService = GetFlexDiskNtService();
                if (!flexDiskNtService.IsRunning)
                {
                    _logManager.Info("Verified FlexDisk service has stopped.", secondsToWait);
                    break;
                }

                if (DateTime.Now > endTime)
                {
                    throw new NtServiceOperationException("FlexDisk failed to stop.  Manual intervention may be needed.");
                }

                Thread.Sleep(TimeSpan.FromSeconds(2));
            }
        }
    }

    /// <summary>
    /// Shared base for the per-verb FlexDisk API objects. The manager fills in the connection
    /// settings, and MethodType tags every event argument with the HTTP verb.
    /// </summary>
    internal abstract class FlexDiskMethodWebApi : IFlexDiskMethodWebApi
    {
        public event EventHandler<FlexDiskMethodWebApiArg> OnFail;
        public event EventHandler<FlexDiskMethodWebApiArg> OnSuccess;
        public string BaseAddress { get; set; }
        public string Domain { get; set; }
        public ILogManager LogManager { get; set; }
        public SecureString Password { get; set; }
        public int TimeoutInSeconds { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Controls whether SafeExec logs and raises OnFail, and whether it rethrows a body-less
        /// WebException.
        /// </summary>
        public bool HideFlexDiskManagement { get; set; }
        public abstract string MethodType { get; }

        /// <summary>
        /// Each call gets its own client and logs in before returning it, so every API operation
        /// performs a separate authentication.
        /// </summary>
        protected CookieWebClient GetWebClient(bool hideFlexDiskManagement = false)
        {
            var wc = new CookieWebClient
            {
                Timeout = TimeoutInSeconds * 1000,
                BaseAddress = BaseAddress,
                Credentials = new NetworkCredential(Username, Password, Domain)
            };
            // Each client creation resets the hide flag to the argument, which defaults to false.
            HideFlexDiskManagement = hideFlexDiskManagement;
            wc.Authenticate("login");
            return wc;
        }

        /// <summary>
        /// The caller name is filled in by the compiler, so event arguments carry the public
        /// method's name, such as Disk or Certificate. Only WebException is handled here; other
        /// exceptions propagate without raising any event.
        /// </summary>
        protected T SafeExec<T>(Func<T> func, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                var t = func.Invoke();
                OnSuccess?.Invoke(this, new FlexDiskMethodWebApiArg { Name = caller, Type = MethodType, Username = Username });
                return t;
            }
            catch (WebException wex)
            {
                // The failure is logged and OnFail raised before the response body is examined, so
                // listeners see the failure even when FlexDiskException follows.
                if (!HideFlexDiskManagement)
                {
                    LogManager?.Error(wex);
                    OnFail?.Invoke(this, new FlexDiskMethodWebApiArg { Name = caller, Type = MethodType, Username = Username });
                }

                // When the server returned a response, its body text becomes the message of a
                // FlexDiskException. This happens whether or not management is hidden.
                var stream = wex.Response?.GetResponseStream();
                if (stream != null)
                {
                    string responseString;
                    using (var reader = new StreamReader(stream))
                    {
                        responseString = reader.ReadToEnd();
                    }
                    throw new Exceptions.FlexDiskException(Res.FlexDiskException.F(responseString));
                }
                if (!HideFlexDiskManagement)
                {
                    throw;
                }

                // With management hidden and no response, the operation is run a second time and
                // its result is returned. An exception from that second run propagates.
                return func.Invoke();
            }
        }

        /// <summary>
        /// Same handling as the generic overload, except that OnFail is raised before logging. With
        /// management hidden and no response, the exception is swallowed and the call returns
        /// normally.
        /// </summary>
        protected void SafeExec(Action action, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                action.Invoke();
                OnSuccess?.Invoke(this, new FlexDiskMethodWebApiArg { Name = caller, Type = MethodType, Username = Username });
            }
            catch (WebException wex)
            {
                if (!HideFlexDiskManagement)
                {
                    OnFail?.Invoke(this, new FlexDiskMethodWebApiArg { Name = caller, Type = MethodType, Username = Username });
                    LogManager?.Error(wex);
                }
                var stream = wex.Response?.GetResponseStream();
                if (stream != null)
                {
                    string responseString;
                    using (var reader = new StreamReader(stream))
                    {
                        responseString = reader.ReadToEnd();
                    }
                    throw new Exceptions.FlexDiskException(Res.FlexDiskException.F(responseString));
                }
                if (!HideFlexDiskManagement)
                {
                    throw;
                }
            }
        }
    }

    internal class FlexDiskPostWebApi : FlexDiskMethodWebApi, IFlexDiskPostWebApi
    {
        public void Assignment(IAssignment assignment)
        {
            SafeExec(() =>
            {
                using (var wc = GetWebClient())
                {
                    // The assignment is converted to its post proxy shape before being serialized
                    // as JSON.
                    wc.PostAsJson("/api/assignments", assignment.ToPostAssignmentProxy());
                }
            });
        }

        public void CancelTask(string taskId)
        {
            SafeExec(() =>
            {
                using (var wc = GetWebClient())
                {
                    // An empty POST body is enough to create a cancel request for the task.
                    wc.UploadString("/api/tasks/" + taskId + "/cancelrequests", "");
                }
            });
        }

        public IFlexDiskTask Disk(IDisk<IVirtualMachine, IMount, ILink, IDiskMirror> disk)
        {
            return SafeExec(() =>
            {
                using (var wc = GetWebClient())
                {
                    // The server's reply is parsed as a FlexDisk task so the caller can follow the
                    // asynchronous disk operation.
                    return wc.PostAsJson("/api/disks", disk).ParseJson<Proxies.FlexDiskTask>();
                }
            });
        }

        public void DiskBucketSize(string diskId, int bucketSize)
        {
            SafeExec(() =>
            {
                using (var wc = GetWebClient())
                {
                    var valuesBucketSize = new NameValueCollection
                    {
                        {"BucketSize", bucketSize.ToString()}
                    };
                    // The bucket size is sent as a form field in a PUT to the disk's BucketSize
                    // resource.
                    wc.UploadValues("/api/disks/" + diskId + "/BucketSize", "PUT", valuesBucketSize);
                }
            });
        }

        public FlexAppPackage DiskImport(string diskId)
        {
            return SafeExec(() =>
            {
                using (var wc = GetWebClient())
                {
                    LogManager?.Debug("FlexDiskManager->PostDiskImport:webClient.Encoding = Encoding.UTF8");
                    wc.Encoding = Encoding.UTF8;
                    // The filepath query selects the package XML stored inside the disk image.
                    wc.QueryString = new NameValueCollection
                    {
                        { "filepath", @"\flexdisk\flexdisk.package.xml" }
                    };
                    var flexAppPackageXml = wc.DownloadString("/api/disks/{0}".F(diskId)).ParseXml<FlexAppPackageUtility.Package>();
                    LogManager?.Debug("Retrieved package XML from FlexDisk disk.");

                    //Tag disk import used to find connection to file or obtained orphaned file
                    wc.QueryString = null;
                    var values = new NameValueCollection
                    {
                        { "Tag", flexAppPackageXml.Uuid }
                    };
                    // Tags the disk with the package UUID, so the disk can later be matched to its
                    // package.
                    wc.UploadValues("/api/disks/{0}/tag".F(diskId), "PUT", values);
                    LogManager?.Debug("PostDiskImport:old FlexDiskId = " + flexAppPackageXml.FlexDiskId);
                    LogManager?.Debug("PostDiskImport:new FlexDiskId = " + diskId);
                    // The package may name a different disk id. It is replaced with the disk it
                    // was just read from.
                    flexAppPackageXml.FlexDiskId = diskId; // we got the file from a new location
                    return flexAppPackageXml.ToFlexAppPackage();
                }
            });
        }

        public void DiskLockState(string diskId, bool lockState)
        {
            SafeExec(() =>
            {
                using (var wc = GetWebClient())
                {
                    // The bool becomes "True" or "False" in the form field.
                    var values = new NameValueCollection
                    {
                        {"Locked", lockState.ToString()}
                    };
                    wc.UploadValues("/api/disks/" + diskId + "/lockstate", "PUT", values);
                }
            });
        }

        public IFlexDiskTask DiskMirror(string diskId, IList<IDiskMirror> diskMirrors)
        {
            return SafeExec(() =>
            {
                using (var wc = GetWebClient())
                {
                    // Posts the mirror list to the disk's datastores resource and returns the
                    // resulting task.
                    return wc.PostAsJson("/api/disks/" + diskId + "/datastores", diskMirrors).ParseJson<Proxies.FlexDiskTask>();
                }
            });
        }

        public void ReconcileMounts()
        {
            SafeExec(() =>
            {
                using (var wc = GetWebClient())
                {
                    // An empty POST starts a reconcile task on the server.
                    wc.UploadString("/api/reconcile/tasks", "");
                }
            });
        }

        public void RequestSessionAttach()
        {
            SafeExec(() =>
            {
                using (var wc = GetWebClient())
                {
                    wc.UploadString("/api/attachrequests", "");
                }
            });
        }

        public void VirtualCenter(string vcCredentialsId, string host, int port, string vcUsername, string vcPassword)
        {
            SafeExec(() =>
            {
                using (var wc = GetWebClient())
                {
                    var values = new NameValueCollection
                    {
                        {"Host", host},
                        {"Port", port.ToString(CultureInfo.InvariantCulture)},
                        {"User", vcUsername},
                        {"Password", vcPassword}
                    };

                    var requestTarget = "/api/vcs";
                    var method = "POST";
                    // An empty id creates new vCenter credentials with POST to /api/vcs. Otherwise
                    // the id is appended and the existing entry is updated with PUT.
                    if (vcCredentialsId.IsNotEmpty())
                    {
                        requestTarget = requestTarget + "/" + vcCredentialsId;
                        method = "PUT";
                    }
                    // create new -OR- update existing credentials on server
                    wc.UploadValues(requestTarget, method, values);
                }
            });
        }

        public void VirtualCenterHostCredentials(string vcId, IHostCredentials hostCredentials)
        {
            SafeExec(() =>
            {
                using (var wc = GetWebClient())
                {
                    var targetUrl = "/api/vcs/" + vcId + "/hostcredentials";
                    // Sends the host credentials as JSON using PUT to the vCenter's
                    // hostcredentials resource.
                    wc.PostAsJson(targetUrl, "PUT", hostCredentials);
                }
            });
        }

        public void HorizonHostCredentials(IHorizonCredentials horizonCredentials)
        {
            SafeExec(() =>
            {
                using (var wc = GetWebClient())
                {
                    var targetUrl = "/api/viewservers";
                    // Sends the Horizon credentials as JSON with POST to the viewservers resource.
                    wc.PostAsJson(targetUrl, "POST", horizonCredentials);
                }
            });
        }

        public void ViewCredentials(string viewCredentialsId, string host, int port, string viewUsername, string viewPassword)
        {
            SafeExec(() =>
            {
                using (var wc = GetWebClient())
                {
                    var values = new NameValueCollection
                    {
                        {"Host", host},
                        {"Port", port.ToString(CultureInfo.InvariantCulture)},
                        {"User", viewUsername},
                        {"Password", viewPassword}
                    };

                    var requestTarget = "/api/vcs";
                    var method = "POST";
                    // As with VirtualCenter, a non-empty id selects PUT on that id and an empty id
                    // selects POST for creation, both under /api/vcs.
                    if (viewCredentialsId.IsNotEmpty())
                    {
                        requestTarget = requestTarget + "/" + viewCredentialsId;
                        method = "PUT";
                    }
                    // create new -OR- update existing credentials on server
                    wc.UploadValues(requestTarget, method, values);
                }
            });
        }

        public IFlexDiskTask VirtualMachine(IVirtualMachine virtualMachine)
        {
            return SafeExec(() =>
            {
                using (var wc = GetWebClient())
                {
                    // Posts the VM description and parses the reply as a FlexDisk task.
                    return wc.PostAsJson("/api/hostvms", virtualMachine).ParseJson<Proxies.FlexDiskTask>();
                }
            });
        }

        public string Certificate(ICertificate cert)
        {
            return SafeExec(() =>
            {
                using (var wc = GetWebClient())
                {
                    // Returns the raw response text from the certificate upload without parsing
                    // it.
                    return wc.PostAsJson("/api/sslcertificates", cert);
                }
            });
        }

        /// <summary>
        /// Tags every event raised by this class as a POST operation.
        /// </summary>
        public override string MethodType => "POST";
    }
}
